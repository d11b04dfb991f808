/*
 * Picks a programme and a playback offset for each television in a room by hashing the room id and
 * screen index with 32-bit FNV-1a, so the same screen gets the same result on every run. It also
 * maps programme names to audio files read from a text map. Given a shared clock, every caller
 * computes the same position, so screens agree without stored state.
 */
using System;
using System.Collections.Generic;

namespace Bars.Gameplay
{
    /// <summary>Which programme a room's television is showing, where in it the sound is, and
    ///   which file plays it.</summary>
    public static class TelevisionSoundRules
    {
        public const string Directory = "tv-audio";
        public const string MapName = "tv-map";

        public const string News = "news";
        public const string Sports = "sports";
        public const string Film = "film";

        public const bool Aloud = true;
        public const float NearMetres = 2f;
        public const float HearingMetres = 12f;
        public const float Level = 1.36f;

        public static readonly string[] Programmes = { News, Sports, Film };

        /// <summary>Reads the programme-to-file map; anything unreadable gives an empty map.</summary>
        public static Map Parse(string text)
        {
            var map = new Map();
            try
            {
                // Only the programmes object is read; if it is missing the map stays empty, and
                // any parse failure is caught below.
                string body = FightContactRules.ObjectBody(text, "programmes");
                if (body == null)
                {
                    return map;
                }
                foreach (var (programme, file) in FightContactRules.Members(body))
                {
                    // A later duplicate key overwrites an earlier one; whitespace and surrounding
                    // quotes are stripped from the file value.
                    map.programmes[programme] = file.Trim().Trim('"');
                }
                return map;
            }
            catch (Exception)
            {
                return new Map();
            }
        }

        /// <summary>A file path as a resource name: no "assets/" prefix and no ".ogg".</summary>
        public static string ResourceFor(string file)
        {
            // Example: assets/tv/news.ogg becomes tv/news; a path without the prefix or suffix
            // passes through unchanged.
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }
            string path = file.StartsWith("assets/", StringComparison.Ordinal)
                ? file.Substring("assets/".Length)
                : file;
            if (!path.EndsWith(".ogg", StringComparison.Ordinal))
            {
                return path;
            }
            return path.Substring(0, path.Length - ".ogg".Length);
        }

        /// <summary>
        /// The # separator differs from StartFraction's @, so the two hashes for the same room and
        /// index are taken over different strings.
        /// </summary>
        public static string ProgrammeFor(string roomId, int index)
            => Programmes[(int)(Fnv(roomId + "#" + index.ToString()) % (uint)Programmes.Length)];

        /// <summary>
        /// The hash mod 1000 gives a fraction from 0 to 0.999 in steps of 0.001.
        /// </summary>
        public static float StartFraction(string roomId, int index)
            => (Fnv(roomId + "@" + index.ToString()) % 1000u) / 1000f;

        public static float PositionAt(string roomId, int index, float length, double clock)
        {
            if (length <= 0f)
            {
                return 0f;
            }
            // Example: length 60, fraction 0.25 and clock 100 give (100 + 15) % 60 = 55.
            return (float)((clock + StartFraction(roomId, index) * length) % length);
        }

        private static uint Fnv(string text)
        {
            // FNV-1a 32-bit offset basis and prime: each UTF-16 char is xored in, then the hash is
            // multiplied.
            uint hash = 2166136261u;
            foreach (char ch in text)
            {
                hash ^= ch;
                hash *= 16777619u;
            }
            return hash;
        }

        public sealed class Map
        {
            public Dictionary<string, string> programmes =
                new Dictionary<string, string>(StringComparer.Ordinal);

            /// <summary>
            /// A null programme is looked up as an empty string; an unknown name gives null.
            /// </summary>
            public string FileFor(string programme)
                => programmes.TryGetValue(programme ?? "", out var file) ? file : null;
        }
    }
}
