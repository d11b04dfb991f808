/*
 * Turns room ids into audio keys and picks each room's sound settings: its zone, ambient bed, door
 * type and door clips, a rolled intensity with its gap range and file suffix, and PA clip paths.
 * RoomKey is the normaliser shared by the lookups, so parsed map entries match keys built from
 * room ids.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bars.Gameplay
{
    public static class RoomAudioRules
    {
        public const string RoomAudioDir = "room-audio", PunctuationDir = "room-punctuation",
            DoorDir = "door-audio", SoundtrackDir = "soundtrack";
        public const string RoomMap = "room-map", PunctuationMap = "punctuation-map",
            Homescreen = "homescreen";
        public enum DoorKind { Slider, Swing }
        public const DoorKind DrawnDoorKind = DoorKind.Slider;
        public const int DoorPassMillis = 2500;
        public enum Intensity { Quiet, Ordinary, Loud }
        public const int QuietChance = 25;
        public const int LoudChance = 25;

        /// <summary>
        /// Lowercases the id, turns each character outside a-z, 0-9 and '-' into '-', collapses
        /// runs, trims end hyphens and caps the result at 96 characters. A null id gives "", and
        /// "North Housing_Intake!" becomes "north-housing-intake".
        /// </summary>
        public static string RoomKey(string roomId)
        {
            string key = Regex.Replace((roomId ?? "").ToLowerInvariant(), "[^a-z0-9-]", "-");
            key = Regex.Replace(key, "-+", "-").Trim('-');
            return key.Length > 96 ? key.Substring(0, 96) : key;
        }

        /// <summary>Zone of a room, longest matching prefix wins.
        /// "" when nothing matches.</summary>
        public static string ZoneOf(IEnumerable<string> knownZones, string roomId)
        {
            // A zone must be followed by '-' in the key, so a key equal to a zone gets none; with
            // zones north and north-housing, north-housing-intake gets north-housing.
            string key = RoomKey(roomId);
            return knownZones.Where(z => key.StartsWith(z + "-", System.StringComparison.Ordinal))
                .OrderByDescending(z => z.Length).FirstOrDefault() ?? "";
        }

        /// <summary>Parse the string map stored under one object
        /// key. A missing key yields an empty map.</summary>
        public static Dictionary<string, string> ParseStringMap(string text, string objectKey)
        {
            var result = new Dictionary<string, string>(System.StringComparer.Ordinal);
            if (text == null) text = "";
            // Reads from the first '{' after the first quoted key up to the next '}', so a nested
            // object ends the body early. Only pairs with non-empty string values count, both
            // sides pass through RoomKey, and later duplicates win.
            int at = text.IndexOf("\"" + objectKey + "\"", System.StringComparison.Ordinal);
            if (at < 0) return result;
            int open = text.IndexOf('{', at);
            if (open < 0) return result;
            int close = text.IndexOf('}', open);
            string body = close < 0 ? text.Substring(open + 1) : text.Substring(open + 1, close - open - 1);
            foreach (Match m in Regex.Matches(body, "[\"]([^\"]+)[\"]\\s*:\\s*[\"]([^\"]+)[\"]"))
                result[RoomKey(m.Groups[1].Value)] = RoomKey(m.Groups[2].Value);
            return result;
        }

        /// <summary>Bed a room plays. Any room without its own
        /// entry falls back to its own key.</summary>
        public static string BedFor(IReadOnlyDictionary<string, string> bedByRoom, string roomId)
        {
            // A null map or a blank bed also falls back to the key.
            string key = RoomKey(roomId);
            return bedByRoom != null && bedByRoom.TryGetValue(key, out string bed) &&
                !string.IsNullOrWhiteSpace(bed) ? bed : key;
        }

        /// <summary>
        /// Hashes the trimmed seed in 32 bits; an even hash gives Slider and an odd hash gives
        /// Swing.
        /// </summary>
        public static DoorKind DoorKindFor(string worldSeed)
        {
            string source = (worldSeed ?? "").Trim();
            if (source.Length == 0) return DoorKind.Slider;
            uint hash = 2166136261;
            foreach (char ch in source) unchecked { hash = (hash ^ ch) * 16777619; }
            return hash % 2 == 0 ? DoorKind.Slider : DoorKind.Swing;
        }

        public static string DoorName(DoorKind kind) =>
            kind == DoorKind.Slider ? "slider" : "swing";

        public static string[] DoorCycle(DoorKind kind) =>
            kind == DoorKind.Slider ? new[] { "slider-open", "slider-close" } : new[] { "swing" };

        public static bool StreamsAsDoor(string key) => key == "door_cycle" || key == "segregation_door";

        /// <summary>
        /// A roll below 25 is Quiet, 25 to 49 is Loud and the rest are Ordinary, so a roll in 0..99
        /// gives each extreme 25 in 100, matching QuietChance and LoudChance.
        /// </summary>
        public static Intensity IntensityFor(int roll) =>
            roll < 25 ? Intensity.Quiet : roll < 50 ? Intensity.Loud : Intensity.Ordinary;

        /// <summary>
        /// Gives the minimum and maximum gap for each intensity: quiet waits longest and loud
        /// shortest.
        /// </summary>
        public static System.ValueTuple<int, int> GapMillis(Intensity i) => i switch
        {
            Intensity.Quiet => (9000, 26000),
            Intensity.Loud => (1200, 5000),
            _ => (4000, 13000)
        };

        public static string Suffix(Intensity i) => i switch
        {
            Intensity.Quiet => ".quiet",
            Intensity.Loud => ".loud",
            _ => ""
        };

        public const string PaDir = "pa-audio";
        public const float MusicVolume = 0.55f;
        public const float BedVolume = 0.53f;

        /// <summary>
        /// For example, PaPath("count", "near", 2) gives pa-audio/count-near-2.ogg.
        /// </summary>
        public static string PaPath(string call, string distance, int take) =>
            PaDir + "/" + call + "-" + distance + "-" + take + ".ogg";
        public const float PunctuationLevel = 0.8f;
        public const float DoorLevel = 1.03f;
        public const float PaLevel = 1.84f;

        /// <summary>
        /// Cycles 1, 2, 3, 1; any value outside 1..3 restarts at 1.
        /// </summary>
        public static int NextTake(int last) => last >= 1 && last <= 2 ? last + 1 : 1;
    }
}
