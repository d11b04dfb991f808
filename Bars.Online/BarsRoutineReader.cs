/*
 * Converts parsed JSON into routine choices, per-moment default actions and a health summary,
 * treating blank strings as missing. Blank relies on the KotlinWhitespace predicate, and because
 * All is true for an empty sequence, an empty string also counts as blank. Defaults builds each
 * action's routine and choices arrays through Choices, which supplies labels, kinds and groups
 * when the JSON leaves them blank.
 */
using System;
using System.Linq;

namespace Bars.Online
{
    public sealed class BarsRoutineChoice
    {
        public string key;
        public string label;
        public string kind;
        public string group;
    }

    public sealed class BarsDefaultAction
    {
        public int momentIndex;
        /// <summary>
        /// Both arrays start empty rather than null, and the reader fills them through Choices,
        /// which returns an empty array for a missing list.
        /// </summary>
        public BarsRoutineChoice[] routine = Array.Empty<BarsRoutineChoice>();
        public BarsRoutineChoice[] choices = Array.Empty<BarsRoutineChoice>();
        public int depth;
        public string prompt;
        public string actionKey;
        public string actionLabel;
    }

    public sealed class BarsHealthSummary
    {
        public bool shortage;
        public bool sickCallAvailable;
        public bool sickCallFiledToday;
        /// <summary>
        /// These defaults match what Health assigns when clinic data is missing: demand 5 and an
        /// empty rule.
        /// </summary>
        public int medicalDemand = 5;
        public string lastSickCallSummary;
        public string clinicRule = "";
    }

    public static class BarsRoutineReader
    {
        private static bool Blank(string value) => value.All(BarsOnlineContract.KotlinWhitespace);

        private static BarsRoutineChoice[] Choices(BarsJsonValue array)
        {
            if (array == null) return Array.Empty<BarsRoutineChoice>();
            // Entries that are not objects or whose key is blank are dropped. A blank kind becomes
            // situation, a blank label reuses the key, and a blank group is derived from the kind.
            // For example, kind hustle with no group lands in Side hustles, while an unrecognised
            // kind lands in This moment.
            return array.Items.Where(entry => entry.kind == BarsJsonKind.Object && !Blank(entry.OptString("key")))
                .Select(entry =>
                {
                    string key = entry.OptString("key");
                    string kind = Blank(entry.OptString("kind")) ? "situation" : entry.OptString("kind");
                    return new BarsRoutineChoice
                    {
                        key = key,
                        label = Blank(entry.OptString("label")) ? key : entry.OptString("label"),
                        kind = kind,
                        group = !Blank(entry.OptString("group")) ? entry.OptString("group") :
                            kind == "development" ? "Development"
                            : kind == "hustle" ? "Side hustles"
                            : "This moment",
                    };
                }).ToArray();
        }

        public static BarsDefaultAction[] Defaults(BarsJsonValue array)
        {
            // A null array yields no defaults. Action key and label turn null when the action
            // object is missing or the text is blank, and depth defaults to 4.
            if (array == null) return Array.Empty<BarsDefaultAction>();
            return array.Items.Select(value =>
            {
                BarsJsonValue action = value.OptObject("action");
                return new BarsDefaultAction
                {
                    momentIndex = value.Int("momentIndex"),
                    prompt = value.String("prompt"),
                    actionKey = action == null || Blank(action.OptString("key")) ? null : action.OptString("key"),
                    actionLabel = action == null || Blank(action.OptString("label")) ? null : action.OptString("label"),
                    routine = Choices(value.OptArray("routine")),
                    choices = Choices(value.OptArray("choices")),
                    depth = value.OptInt("depth", 4),
                };
            }).ToArray();
        }

        public static BarsHealthSummary Health(BarsJsonValue value)
        {
            // Null input gives a null summary. Missing clinic or sickCall objects produce the same
            // values as the class field defaults, and a blank last outcome is stored as null.
            if (value == null) return null;
            BarsJsonValue clinic = value.OptObject("clinic");
            BarsJsonValue sickCall = value.OptObject("sickCall");
            string last = sickCall?.OptString("lastOutcome");
            return new BarsHealthSummary
            {
                medicalDemand = clinic?.OptInt("medicalDemand", 5) ?? 5,
                shortage = clinic?.OptBoolean("shortage") ?? false,
                sickCallAvailable = sickCall?.OptBoolean("available") ?? false,
                sickCallFiledToday = sickCall?.OptBoolean("filedToday") ?? false,
                lastSickCallSummary = last == null || Blank(last) ? null : last,
                clinicRule = clinic?.OptString("rule") ?? "",
            };
        }
    }
}
