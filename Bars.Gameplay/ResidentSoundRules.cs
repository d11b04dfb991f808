/*
 * Decides which incidental sounds resident animations make and when. Each heard clip maps to a
 * sound family, PhaseFor gives the fraction of the clip where its sound lands, and Crossed tells a
 * caller whether playback passed that point between two time samples. Parse reads family takes and
 * loop names from text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bars.Gameplay
{
    public static class ResidentSoundRules
    {
        public const string Directory = "residents", MapName = "residents-map";
        public const string CardSlap = "card-slap", CardRiffle = "card-riffle",
            CardDeal = "card-deal", PullUp = "pullup", Lighter = "lighter",
            Spoon = "spoon", Page = "page", PushUp = "pushup";
        public static readonly string[] Families =
            { CardSlap, CardRiffle, CardDeal, PullUp, Lighter, Spoon, Page, PushUp };
        public static readonly string[] HeardClips =
        { "PushUps", "PullUps", "Eat", "ReadBook", "Smoke", "SmokeJoint" };
        public const int Fps = 30, RepFrames = 90, EatFrames = 180, EatTrayFrame = 147;
        public const int PageGapMin = 58000, PageGapMax = 81000;
        public const int LighterFirstMin = 500, LighterFirstMax = 4000;
        public const int LighterGapMin = 149000, LighterGapMax = 514000;
        public const float HearingMetres = 10f, NearMetres = 1f;
        public const int MaxVoices = 8;
        public const float Level = 0.22f;

        public sealed class Map
        {
            public Dictionary<string, string[]> families =
                new Dictionary<string, string[]>(StringComparer.Ordinal);
            public string[] loops = Array.Empty<string>();
            /// <summary>
            /// A null family is looked up as an empty name, and a missing family yields an empty
            /// array rather than null.
            /// </summary>
            public string[] Takes(string family)
            {
                string[] take;
                return families.TryGetValue(family ?? "", out take) ? take : Array.Empty<string>();
            }
        }

        public static Map Parse(string text)
        {
            Map map = new Map();
            // Any exception discards partial results and returns an empty map, and a missing
            // families object also skips reading loops.
            try
            {
                string body = FightContactRules.ObjectBody(text, "families");
                if (body == null) return map;
                foreach (System.ValueTuple<string, string> m in FightContactRules.Members(body))
                    map.families[m.Item1] = Quoted(m.Item2);
                // Loops are the quoted strings between the first '[' after the first "loops" key
                // and the next ']'.
                int i = (text ?? "").IndexOf("\"loops\"", StringComparison.Ordinal);
                if (i >= 0)
                {
                    int o = text.IndexOf('[', i), c = o < 0 ? -1 : text.IndexOf(']', o);
                    if (o >= 0 && c > o) map.loops = Quoted(text.Substring(o, c - o + 1));
                }
                return map;
            }
            catch (Exception) { return new Map(); }
        }

        /// <summary>
        /// Returns the contents of each double-quoted run in order, so ["a","b"] gives a and b.
        /// </summary>
        private static string[] Quoted(string text)
        {
            return Regex.Matches(text, "\"([^\"]*)\"").Cast<Match>()
                .Select(m => m.Groups[1].Value).ToArray();
        }

        public static string FamilyFor(string clip)
        {
            switch (clip)
            {
                case "PushUps": return PushUp;
                case "PullUps": return PullUp;
                case "Eat": return Spoon;
                case "ReadBook": return Page;
                case "Smoke": return Lighter;
                case "SmokeJoint": return Lighter;
                default: return null;
            }
        }

        public static string[] Unplayed
        {
            // Families that no heard clip maps to; with the current tables these are the three
            // card families, in Families order.
            get { return Families.Where(f => !HeardClips.Any(c => FamilyFor(c) == f)).ToArray(); }
        }

        /// <summary>
        /// Gives the landing point as a fraction of clip length. Push-ups and pull-ups land at the
        /// start and eating lands at the tray frame (147 of 180); other clips return null.
        /// </summary>
        public static float? PhaseFor(string clip)
        {
            switch (clip)
            {
                case "PushUps": return 0f;
                case "PullUps": return 0f;
                case "Eat": return 147f / 180f;
                default: return null;
            }
        }

        /// <summary>
        /// Fires when phase*length lies in (before, now]. If now is behind before, playback
        /// wrapped, and the window runs from before to the end and from the start to now. With
        /// length 6 and phase 0, before 5.9 and now 0.1 give true.
        /// </summary>
        public static bool Crossed(float phase, float length, float before, float now)
        {
            if (length <= 0f || now == before) return false;
            float at = phase * length;
            return now > before ? before < at && at <= now : at > before || at <= now;
        }

        public static int Take(int last, int roll, int takes)
        {
            return FightContactRules.Take(last, roll, takes);
        }
    }
}
