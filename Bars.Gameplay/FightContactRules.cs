/*
 * Turns a decision map's JSON-like text into sound families per move, then decides which family
 * each fight move or extraction step sounds as, which side hears it, and when. Parse reads the
 * text with hand-rolled scanners: ObjectBody finds a keyed object, Matching finds its closing
 * bracket, and Members splits it into top-level pairs. FootstepRules.Parse reuses these scanners.
 * ContactFor, Reaction and Rise each pick a family for one move. Sequence places those picks on a
 * fixed per-move clock, and OnTimeline and OnTeamTimeline place them on timeline segments. Take
 * picks a take number that avoids a repeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bars.Gameplay
{
    // Which sounds a resolved fight's moves make, on whose side they are heard, and when.
    public static class FightContactRules
    {
        /// <summary>The sound folder, and the name of its decision map.</summary>
        public const string Directory = "fight";
        public const string MapName = "fight-map";

        /// <summary>
        /// Move id that Rise looks up; its family is the sound of rising after a fall.
        /// </summary>
        public const string GetUp = "get-up";

        // How long one move takes on the fixed sequence.
        public const long MoveMillis = 1200L;
        // How far into a move its stagger, or its fall, is heard.
        public const long StumbleMillis = 150L;
        public const long FallLandsMillis = 667L;
        public const float Level = 0.96f;

        /// <summary>
        /// family is the move's usual sound. ContactFor uses bodyFamily instead for a landed torso
        /// hit, and the extraction arm and leg steps prefer it. Either one is null when the field
        /// is absent, null or empty.
        /// </summary>
        public sealed class Contact
        {
            public string family;
            public string bodyFamily;
        }

        public sealed class Map
        {
            /// <summary>
            /// Keys compare ordinally, so case matters. A key that appears twice keeps its last
            /// value, because Parse assigns through the indexer.
            /// </summary>
            public Dictionary<string, string[]> families = new(StringComparer.Ordinal);
            public Dictionary<string, Contact> moves = new(StringComparer.Ordinal);

            /// <summary>
            /// Both of Parse's failure paths leave both dictionaries empty.
            /// </summary>
            public bool Empty => families.Count == 0 || moves.Count == 0;
        }

        // A text with no families or no moves object, or one that cannot be read, gives an empty map.
        public static Map Parse(string text)
        {
            Map map = new();
            try
            {
                // A null text reads as empty, so both bodies come back null and the map is empty.
                string families = ObjectBody(text ?? "", "families");
                string moves = ObjectBody(text ?? "", "moves");
                if (families is null || moves is null)
                    return new Map();
                // Each family holds every quoted string in its value, whatever its nesting.
                foreach ((string family, string body) in Members(families))
                    map.families[family] = Regex.Matches(body, "\"([^\"]*)\"")
                        .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                foreach ((string id, string body) in Members(moves))
                    map.moves[id] = new Contact { family = Field(body, "family"), bodyFamily = Field(body, "bodyFamily") };
                return map;
            }
            catch (Exception)
            {
                // Entries added before the exception are dropped with the discarded map.
                return new Map();
            }
        }

        // The text between the braces of the first `"key": { ... }`, found by matching one depth at a
        // time and skipping strings.
        internal static string ObjectBody(string text, string key)
        {
            // Takes the first occurrence of the quoted key anywhere in the text, nested or not.
            int at = (text ?? "").IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (at < 0)
                return null;
            // Takes the first brace after the key. With none, open is -1, Matching gives -1, and
            // the result is null.
            int open = text.IndexOf('{', at);
            int close = Matching(text, open);
            // Example: for `{"moves": {"a": 1}}` and key moves, the result is `"a": 1`.
            return open >= 0 && close >= 0 ? text.Substring(open + 1, close - open - 1) : null;
        }

        /// <summary>
        /// Braces and brackets share one depth counter, so their kinds are not paired. Returns -1
        /// when open is negative or depth never comes back to zero.
        /// </summary>
        internal static int Matching(string text, int open)
        {
            if (open < 0)
                return -1;
            int depth = 0;
            bool inString = false;
            for (int i = open; i < text.Length; i++)
            {
                char c = text[i];
                if (inString)
                {
                    // Skipping the escaped character keeps a \" from ending the string.
                    if (c == '\\') i++;
                    else if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') inString = true;
                else if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']')
                {
                    depth--;
                    // The first return to depth zero closes the bracket at open.
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        // Each `"key": value` at braces-depth one, the value's own text whole.
        internal static IEnumerable<(string key, string value)> Members(string body)
        {
            // Scanning restarts after each whole value, so quotes inside a nested value are never
            // taken for keys. Example: `"a": 1, "b": {"c": 2}` yields ("a", "1") and ("b", `{"c":
            // 2}`).
            int i = 0;
            while (i < body.Length)
            {
                // Searching for the next quote skips the comma and whitespace between members.
                int q1 = body.IndexOf('"', i), q2 = q1 < 0 ? -1 : body.IndexOf('"', q1 + 1);
                if (q2 < 0)
                    yield break;
                string key = body.Substring(q1 + 1, q2 - q1 - 1);
                int colon = body.IndexOf(':', q2);
                if (colon < 0)
                    yield break;
                int start = colon + 1;
                while (start < body.Length && char.IsWhiteSpace(body[start]))
                    start++;
                if (start >= body.Length)
                    yield break;
                int end;
                if (body[start] == '{' || body[start] == '[')
                    end = Matching(body, start) + 1;
                else if (body[start] == '"')
                {
                    end = start + 1;
                    while (end < body.Length && body[end] != '"')
                    {
                        if (body[end] == '\\')
                            end++;
                        end++;
                    }
                    // Steps past the closing quote. An unterminated string ends one past the body,
                    // and the Substring below then throws, which Parse catches.
                    end++;
                }
                else
                {
                    end = start;
                    while (end < body.Length && body[end] != ',' && body[end] != '}')
                        end++;
                }
                // Stops on an empty bare value such as `"a": ,`, or on a bracket with no match.
                if (end <= start)
                    yield break;
                yield return (key, body.Substring(start, end - start));
                i = end;
            }
        }

        // A move's string field, absent, null and empty alike giving no contact of that arm.
        private static string Field(string objectText, string name)
        {
            // Only a quoted string or null matches. A number, or the name absent, gives null.
            Match value = Regex.Match(objectText, "\"" + name + "\"\\s*:\\s*(?:\"([^\"]*)\"|null)");
            // Group 1 does not take part when the value is the null literal.
            return value.Success && value.Groups[1].Success && value.Groups[1].Value.Length > 0
                ? value.Groups[1].Value : null;
        }

        /// <summary>
        /// Target values on which a landed move uses its bodyFamily.
        /// </summary>
        public static readonly string[] Torso = { "torso-front", "abdomen", "flank", "back" };

        /// <summary>
        /// Reaction names map to the move id whose family sounds. Fall and knockout both sound as
        /// "knockout".
        /// </summary>
        public static readonly Dictionary<string, string> ReactionSound = new(StringComparer.Ordinal)
        {
            ["stagger"] = "stagger", ["knockout"] = "knockout", ["fall"] = "knockout",
        };

        /// <summary>
        /// side is the side opposite the move's actor.
        /// </summary>
        public sealed class Timed
        {
            public long atMillis;
            public string family;
            public string side;
        }

        // A missed move sounds as its answer; a landed one as its move, with the body family when it
        // lands on the torso and the move has one.
        public static string ContactFor(Map map, ExchangeMove move)
        {
            // A missed move sounds as its answer's family, never a bodyFamily. For example, answer
            // "block" gives the family of move "block".
            if (map is null || move is null)
                return null;
            if (!move.landed)
                return map.moves.TryGetValue(move.answer ?? "", out Contact answered) ? answered.family : null;
            if (!map.moves.TryGetValue(move.moveId ?? "", out Contact landed))
                return null;
            // Example: target "abdomen" with bodyFamily set gives bodyFamily. Target "head" gives
            // family.
            return landed.bodyFamily is not null && Torso.Contains(move.target ?? "")
                ? landed.bodyFamily : landed.family;
        }

        /// <summary>
        /// Gives nothing when the reaction's family equals the move's contact family, so one move
        /// does not play the same family twice.
        /// </summary>
        public static string Reaction(Map map, ExchangeMove move)
        {
            if (map is null || move is null || !move.landed)
                return null;
            return ReactionSound.TryGetValue(move.reaction ?? "", out string reaction)
                && map.moves.TryGetValue(reaction, out Contact heard) && heard.family is not null
                && heard.family != ContactFor(map, move) ? heard.family : null;
        }

        // The answering side's rise after a fall, when the map has one.
        public static string Rise(Map map, ExchangeMove move)
        {
            // Only "fall" rises. A "knockout" reaction gives no rise.
            return map is not null && move is not null && move.landed && move.reaction == "fall"
                && map.moves.TryGetValue(GetUp, out Contact up) ? up.family : null;
        }

        /// <summary>
        /// Example: a first move landing with a fall gives its contact at 0, knockout at 667,
        /// get-up at 1200, and the next move at 2400. A knockout reaction also takes the 667
        /// offset.
        /// </summary>
        public static Timed[] Sequence(Map map, CombatExchange exchange)
        {
            var timed = new List<Timed>();
            long at = 0;
            foreach (ExchangeMove move in exchange?.moves ?? Array.Empty<ExchangeMove>())
            {
                // Any actor other than "attacker" puts the sound on the attacker's side.
                string side = move.actor == "attacker" ? "defender" : "attacker";
                if (ContactFor(map, move) is { } contact)
                    timed.Add(new Timed { atMillis = at, family = contact, side = side });
                if (Reaction(map, move) is { } reaction)
                    timed.Add(new Timed
                    {
                        atMillis = at + (move.reaction == "stagger" ? StumbleMillis : FallLandsMillis),
                        family = reaction, side = side,
                    });
                at += MoveMillis;
                if (Rise(map, move) is { } rise)
                {
                    timed.Add(new Timed { atMillis = at, family = rise, side = side });
                    at += MoveMillis;
                }
            }
            // OrderBy is stable, so sounds at equal times keep the order they were added.
            return timed.OrderBy(t => t.atMillis).ToArray();
        }

        // The same answer on the combat viewer's own timeline: each contact when its move's clip
        // reaches its contact, the reaction from the start of the reaction segment, the rise when the
        // up segment starts.
        public sealed class Heard
        {
            /// <summary>
            /// move is the exchange move's or segment's index. kind is "contact", "reaction" or
            /// "up", or an extraction step's kind.
            /// </summary>
            public float seconds;
            public string family;
            public string side;
            public int move;
            public string kind;
        }

        public static Heard[] OnTimeline(Map map, CombatMoveCatalog catalog, CombatExchange exchange,
            TimelineSegment[] timeline)
        {
            var heard = new List<Heard>();
            // A missing input gives an empty array, not null.
            if (map is null || catalog is null || exchange?.moves is null || timeline is null)
                return heard.ToArray();
            foreach (ExchangeMove move in exchange.moves)
            {
                // A move with no "move" segment gets no sound at all, not even a reaction or rise.
                TimelineSegment segment = timeline.FirstOrDefault(s => s.move == move.index && s.kind == "move");
                if (segment == null)
                    continue;
                var played = catalog.Move(move.moveId);
                // A projectile move sounds 0.15 s later than its clip's take point.
                float at = segment.start + ExchangeTimelineRules.TakeSeconds(catalog, segment.clip, segment.seconds)
                    + (played is not null && played.projectile ? 0.15f : 0f);
                string side = move.actor == "attacker" ? "defender" : "attacker";
                if (ContactFor(map, move) is { } contact)
                    heard.Add(new Heard { seconds = at, family = contact, side = side, move = move.index, kind = "contact" });
                // The offsets in seconds are 0.15 for stagger and 0.667 otherwise, counted from
                // the reaction segment's start. With no such segment, no reaction sounds.
                if (Reaction(map, move) is { } reaction
                    && timeline.FirstOrDefault(s => s.move == move.index && s.kind == "reaction") is { } body)
                    heard.Add(new Heard { seconds = body.start + (move.reaction == "stagger" ? StumbleMillis : FallLandsMillis) / 1000f,
                        family = reaction, side = side, move = move.index, kind = "reaction" });
                // The rise sounds at the start of the "up" segment, if one exists.
                if (Rise(map, move) is { } rise
                    && timeline.FirstOrDefault(s => s.move == move.index && s.kind == "up") is { } up)
                    heard.Add(new Heard { seconds = up.start, family = rise, side = side, move = move.index, kind = "up" });
            }
            return heard.OrderBy(h => h.seconds).ToArray();
        }

        // A team extraction's steps, each on the family its kind names: the arm and leg takes prefer
        // the extraction's body family.
        public static string ExtractionStep(Map map, string kind) => map is null ? null : kind switch
        {
            "pin" => map.moves.TryGetValue("shield-push", out Contact shield) ? shield.family : null,
            "take-arm" or "take-leg" => map.moves.TryGetValue("extraction", out Contact control)
                ? control.bodyFamily ?? control.family : null,
            "cuff" => map.moves.TryGetValue("handcuff", out Contact cuff) ? cuff.family : null,
            "leg-restraint" => map.moves.TryGetValue("leg-restraint", out Contact legs) ? legs.family : null,
            _ => null,
        };

        /// <summary>
        /// Each "move" segment is matched to the extraction step with the same index. side is
        /// always "subject".
        /// </summary>
        public static Heard[] OnTeamTimeline(Map map, CombatMoveCatalog catalog, Extraction extraction,
            TimelineSegment[] timeline, Func<string, float> clipSeconds)
        {
            var heard = new List<Heard>();
            if (map is null || catalog is null || extraction?.steps is null || timeline is null || clipSeconds is null)
                return heard.ToArray();
            foreach (TimelineSegment segment in timeline.Where(s => s.kind == "move"))
            {
                // Steps whose kind has no family, and segments with no step, make no sound.
                ExtractionStep step = extraction.steps.FirstOrDefault(s => s.index == segment.move);
                string family = step is null ? null : ExtractionStep(map, step.kind);
                if (family is null) continue;
                // Clip length is held to at least 0.1 s, so a clip reporting 0 counts as 0.1.
                float at = ExchangeTimelineRules.TakeSeconds(catalog, segment.clip, Math.Max(0.1f, clipSeconds(segment.clip)));
                heard.Add(new Heard { seconds = segment.start + at, family = family, side = "subject", move = segment.move, kind = step.kind });
            }
            return heard.OrderBy(h => h.seconds).ToArray();
        }

        // A take from 1 to takes, never the one played last unless it is the only one.
        public static int Take(int last, int roll, int takes)
        {
            // The double modulo keeps a negative roll in range. Example: last 2, takes 3 gives
            // eligible [1, 3], and roll -1 picks 3. When takes is zero or less, or is 1 with last
            // 1, the result is 1.
            int[] eligible = Enumerable.Range(1, Math.Max(0, takes)).Where(t => t != last).ToArray();
            return eligible.Length == 0 ? 1 : eligible[(roll % eligible.Length + eligible.Length) % eligible.Length];
        }
    }
}
