/*
 * Turns the server's JSON for cell write-ups into a BarsCellWriteUps and builds a compact
 * signature of the result. WriteUps reads the "open" and "recent" arrays. It skips items that are
 * not objects, fills absent keys with defaults, and drops any entry whose id is empty. Both lists
 * share Fixtures for damage and Response for nullable text. Signature folds ids, answers,
 * remaining windows and the recent count into one string, so two reads that agree on these give
 * equal strings.
 */
using System;
using System.Linq;

namespace Bars.Online
{
    public static class BarsCellWriteUpReader
    {
        /// <summary>
        /// The three response values exchanged with the server. BarsCellWriteUpText switches on
        /// these same constants for labels, explanations and the snitch check.
        /// </summary>
        public const string OwnUp = "own-up";
        public const string Snitch = "snitch";
        public const string Silent = "silent";

        /// <summary>
        /// When OptArray returns null the result is an empty array. Non-object items are skipped,
        /// and negative damage is clamped to 0, e.g. -2 becomes 0.
        /// </summary>
        private static BarsCellWriteUpFixture[] Fixtures(BarsJsonValue json)
        {
            BarsJsonValue array = json.OptArray("fixtures");
            return array?.Items.Where(item => item.kind == BarsJsonKind.Object)
                .Select(item => new BarsCellWriteUpFixture
                {
                    label = item.OptString("label", ""),
                    damage = Math.Max(0, item.OptInt("damage", 0)),
                    broken = item.OptBoolean("broken", false),
                }).ToArray() ?? Array.Empty<BarsCellWriteUpFixture>();
        }

        /// <summary>
        /// An explicit JSON null and an empty string both become null, so "no answer" or "nobody"
        /// has a single form that Standing and Outcome can test.
        /// </summary>
        private static string Response(BarsJsonValue json, string key)
        {
            return json.IsNullMember(key) || json.OptString(key, "").Length == 0 ? null : json.OptString(key, "");
        }

        public static BarsCellWriteUps WriteUps(BarsJsonValue json)
        {
            // A null document yields two empty lists rather than an exception.
            if (json == null) return new BarsCellWriteUps();
            BarsJsonValue openArray = json.OptArray("open");
            // momentsLeft is clamped at 0, and responses keeps only string items. Entries are
            // mapped first and then dropped when their id is empty, because Refused later finds
            // open write-ups by id.
            BarsCellWriteUp[] open = openArray?.Items.Where(item => item.kind == BarsJsonKind.Object)
                .Select(item => new BarsCellWriteUp
                {
                    id = item.OptString("id", ""),
                    kind = item.OptString("kind", ""),
                    day = item.OptInt("day", 0),
                    momentsLeft = Math.Max(0, item.OptInt("momentsLeft", 0)),
                    serious = item.OptBoolean("serious", false),
                    canSnitch = item.OptBoolean("canSnitch", false),
                    yourResponse = Response(item, "yourResponse"),
                    responses = item.OptArray("responses")?.Items.Where(response => response.kind == BarsJsonKind.String).Select(response => response.AsString()).ToArray() ?? Array.Empty<string>(),
                    fixtures = Fixtures(item),
                })
                .Where(writeUp => writeUp.id.Length > 0).ToArray() ?? Array.Empty<BarsCellWriteUp>();
            BarsJsonValue recentArray = json.OptArray("recent");
            // Outcomes follow the same rules as open entries: object items only, shared fixture
            // parsing, and no entry without an id.
            BarsCellWriteUpOutcome[] recent = recentArray?.Items.Where(item => item.kind == BarsJsonKind.Object)
                .Select(item => new BarsCellWriteUpOutcome
                {
                    id = item.OptString("id", ""),
                    kind = item.OptString("kind", ""),
                    day = item.OptInt("day", 0),
                    fixtures = Fixtures(item),
                    ownedUpBy = Response(item, "ownedUpBy"),
                    youWereCharged = item.OptBoolean("youWereCharged", false),
                    youWereGivenUp = item.OptBoolean("youWereGivenUp", false),
                    gaveUp = item.OptBoolean("gaveUp", false),
                })
                .Where(outcome => outcome.id.Length > 0).ToArray() ?? Array.Empty<BarsCellWriteUpOutcome>();
            return new BarsCellWriteUps { open = open, recent = recent };
        }

        /// <summary>
        /// Example: open write-up "a" answered "silent" with 2 windows left and "b" unanswered with
        /// 1 left, plus three recent outcomes ending in "r9", give "a:silent:2,b::1/3:r9". An
        /// unanswered write-up leaves its middle field empty, and an empty recent list gives just
        /// "/0".
        /// </summary>
        public static string Signature(BarsCellWriteUps writeUps)
        {
            if (writeUps == null) return "";
            BarsCellWriteUp[] open = writeUps.open ?? Array.Empty<BarsCellWriteUp>();
            BarsCellWriteUpOutcome[] recent = writeUps.recent ?? Array.Empty<BarsCellWriteUpOutcome>();
            return string.Join(",", open.Select(w => w.id + ":" + w.yourResponse + ":" + w.momentsLeft)) +
                "/" + recent.Length + (recent.Length == 0 ? "" : ":" + recent[recent.Length - 1].id);
        }
    }
}
