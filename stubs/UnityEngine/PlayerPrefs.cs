// Stands in for Unity's PlayerPrefs: whole-number preferences kept in a file, so a saved value survives a restart.
// The file sits where Unity keeps it on Linux: the user's config folder, unity3d/<company>/<product>/prefs.
namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, int> held;

        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                               "unity3d", "Bars", "Bars", "prefs");

        public static int GetInt(string key, int defaultValue) => Held().TryGetValue(key, out var value) ? value : defaultValue;

        public static void SetInt(string key, int value) => Held()[key] = value;

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, Held().Select(pair => pair.Key + "\t" + pair.Value));
        }

        static Dictionary<string, int> Held()
        {
            if (held != null) return held;
            held = new Dictionary<string, int>();
            if (File.Exists(FilePath))
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var cut = line.LastIndexOf('\t');
                    if (cut > 0 && int.TryParse(line.Substring(cut + 1), out var value)) held[line.Substring(0, cut)] = value;
                }
            return held;
        }
    }
}
