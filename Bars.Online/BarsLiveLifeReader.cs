/*
 * Turns a game summary into one typed snapshot of the player's state. Read is the entry point: it
 * sends each section of the summary's raw JSON (vitals, investigation, segregation, longHorizon,
 * combatHistory and the development data) to its own reader, and copies day, career, location,
 * decision-window and write-up data straight from the parsed summary. Each reader takes a JSON
 * node that may be null. Most return null for a null node, while Fights and GoalsAndFamily return
 * empty results instead. The helpers share no state and differ in strictness: Number and Text
 * accept only their own JSON kind, while OrgInt, OrgString and OrgBoolean convert between kinds
 * and fall back to a default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bars.Online
{
    // The player's own simulation state, read out of online/games.

    /// Health, stamina, the core's discipline score, and the role's standing doctrines.
    public sealed class BarsLiveVitals
    {
        public int health;
        public int stamina;
        public int discipline;
        public string condition;
        public string role;
        /// <summary>
        /// Vitals fills this with one string per JSON entry. Entries that are not strings, numbers
        /// or booleans become empty strings, so the length matches the JSON array.
        /// </summary>
        public string[] restrictions;
    }

    /// <summary>
    /// Filled by Investigation. When a key is absent, stage and evidenceBand read "NONE", role
    /// reads "Inmate", the texts read empty and the count reads 0.
    /// </summary>
    public sealed class BarsLiveInvestigation
    {
        public string role;
        public string stage;
        public string evidenceBand;
        public int reportedIncidentCount;
        public bool adjudicated;
        public string latestNotice;
        public string rule;
    }

    /// <summary>
    /// Filled by Segregation. A missing or unparsable morale reads 100, and the other fields read
    /// zero or false.
    /// </summary>
    public sealed class BarsLiveSegregation
    {
        public bool active;
        public int turnsRemaining;
        public int morale;
        public int visits;
    }

    /// <summary>
    /// One combat-history entry of type room-fight or jump that has a yourConsequence object for
    /// the player.
    /// </summary>
    public sealed class BarsLiveFight
    {
        public string operationId = "";
        public string operationType = "";
        /// <summary>
        /// Null rather than empty when the source name is blank.
        /// </summary>
        public string locationName;
        public string outcome = "";
        /// <summary>
        /// Null only when IsNullMember reports the member as null. Any other member goes through
        /// OrgInt, so one that is missing or unparsable reads 0.
        /// </summary>
        public int? disciplineDelta;
        public int? heatDelta;
    }

    public sealed class BarsLiveLegalRelease
    {
        public int legalKnowledge;
        public int casePreparation;
        public int conduct;
        public int outsideSupport;
        public int filings;
        public int hearings;
        public string lastOutcome = "";
    }

    /// <summary>
    /// Escape-track counters. Every count that is missing or unparsable reads 0.
    /// </summary>
    public sealed class BarsLiveEscape
    {
        public int readiness;
        public int opportunity;
        public int secrecy;
        public int attempts;
        public string lastOutcome = "";
    }

    public sealed class BarsLiveRetirement
    {
        public int serviceCredits;
        public int pensionStanding;
        public int financialReserve;
        public int cleanRecord;
        public int retirementFilings;
        public string lastOutcome = "";
    }

    /// <summary>
    /// LongHorizon sets every field, so these initializers matter only for instances built
    /// elsewhere. The three track objects stay null when their JSON sub-objects are absent.
    /// </summary>
    public sealed class BarsLiveLongHorizon
    {
        public string role = "Inmate";
        public string careerStatus = "ACTIVE";
        public int progress;
        public int legalReleaseProgress;
        public int escapeProgress;
        public string rule = "";
        public BarsLiveLegalRelease legalRelease;
        public BarsLiveEscape escape;
        public BarsLiveRetirement retirement;
    }

    /// <summary>
    /// Built only from development actions whose preview has a non-blank goal and that have a
    /// usable key or action name.
    /// </summary>
    public sealed class BarsLiveGoalAction
    {
        public string key = "";
        public string label = "";
        public string description = "";
        public string goal = "";
        public string risk = "";
        public string chanceBand = "";
        public bool enabled;
        public string disabledReason = "";
        public int staminaCost;
        /// <summary>
        /// These stay null when the preview lacks the value or holds it as a non-number, because
        /// they are read with the strict Number.
        /// </summary>
        public int? excavation;
        public int? excavationComplete;
        public int? discoveryChancePercent;
    }

    /// <summary>
    /// Built from development actions whose key field exactly matches an entry of FamilyActionKeys.
    /// No preview is required, and a missing preview gives zero gains and chances.
    /// </summary>
    public sealed class BarsLiveFamilyAction
    {
        public string key = "";
        public string label = "";
        public string description = "";
        public bool enabled;
        public string disabledReason = "";
        public int staminaCost;
        public string contactLabel;
        public int relationshipGain;
        public int supportChancePercent;
        public int possibleSupportCredits;
    }

    /// <summary>
    /// A contact without an id is dropped. The label falls back to the id when blank, and the
    /// rounds stay null when absent or not numeric.
    /// </summary>
    public sealed class BarsLiveFamilyContact
    {
        public string id = "";
        public string label = "";
        public int relationship;
        public int? lastCallRound;
        public int? lastSupportRound;
    }

    /// <summary>
    /// GoalsAndFamily either sets legalRelease and escape together or sets retirement alone. When
    /// no requirements object exists, all three stay null.
    /// </summary>
    public sealed class BarsLiveGoalRequirements
    {
        public Dictionary<string, int> legalRelease;
        public Dictionary<string, int> escape;
        public Dictionary<string, int> retirement;
    }

    public sealed class BarsLiveGoalsAndFamily
    {
        public BarsLiveGoalAction[] goalActions = Array.Empty<BarsLiveGoalAction>();
        public BarsLiveFamilyAction[] familyActions = Array.Empty<BarsLiveFamilyAction>();
        public BarsLiveFamilyContact[] familyContacts = Array.Empty<BarsLiveFamilyContact>();
        public int familySupportCredits;
        public BarsLiveGoalRequirements requirements = new BarsLiveGoalRequirements();
    }

    public sealed class BarsLiveLife
    {
        public BarsLiveVitals vitals;
        public BarsLiveInvestigation investigation;
        public BarsLiveSegregation segregation;
        public BarsLiveLongHorizon longHorizon;
        public BarsLiveFight[] fights = Array.Empty<BarsLiveFight>();
        public BarsLiveGoalsAndFamily goalsAndFamily = new BarsLiveGoalsAndFamily();
        public BarsCellWriteUps cellWriteUps = new BarsCellWriteUps();
        public string mealOwed;
        public bool actedThisWindow;
        public int day;

        // `mealOwed` is `label` while a meal is owed and null otherwise.
        public string careerRole;
        public string classificationLabel;
        public int? classificationLevel;
        public int corruption;
        public string locationShortName;

        /// <summary>
        /// Takes the career role first, then the vitals role, then "Inmate". For example, with no
        /// career and a vitals role of "Officer" it gives "Officer".
        /// </summary>
        public string RecordRole => careerRole ?? vitals?.role ?? "Inmate";

        /// <summary>
        /// Checks the long-horizon role and uses careerRole only when longHorizon is null.
        /// LongHorizon defaults role to "Inmate", so careerRole is never reached once that section
        /// exists. The vitals role plays no part here, unlike in RecordRole.
        /// </summary>
        public bool Officer => (longHorizon?.role ?? careerRole) == "Officer";
    }

    public static partial class BarsLiveLifeReader
    {
        /// <summary>
        /// Keys are compared exactly and case-sensitively. An action with one of these keys also
        /// lands in goalActions if its preview carries a goal.
        /// </summary>
        public static readonly string[] FamilyActionKeys = { "family-call", "family-visit" };

        /// <summary>
        /// Every field has a default. A missing health reads 100, and a string health of "85.9"
        /// reads 85 through OrgInt.
        /// </summary>
        public static BarsLiveVitals Vitals(BarsJsonValue json) => json == null ? null : new BarsLiveVitals
        {
            health = OrgInt(json, "health", 100),
            stamina = OrgInt(json, "stamina", 100),
            discipline = OrgInt(json, "discipline", 0),
            condition = OrgString(json, "condition", "Ready"),
            role = OrgString(json, "role", "Inmate"),
            restrictions = json.OptArray("restrictions")?.Items.Select(item => item.kind == BarsJsonKind.String ? item.AsString()
                : item.kind == BarsJsonKind.Number ? item.NumberText
                : item.kind == BarsJsonKind.Boolean ? (item.AsBoolean() == true ? "true" : "false") : "").ToArray()
                ?? Array.Empty<string>(),
        };

        /// <summary>
        /// Adjudicated accepts a JSON boolean or the text true or false in any letter case.
        /// </summary>
        public static BarsLiveInvestigation Investigation(BarsJsonValue json) => json == null ? null : new BarsLiveInvestigation
        {
            role = OrgString(json, "role", "Inmate"),
            stage = OrgString(json, "stage", "NONE"),
            evidenceBand = OrgString(json, "evidenceBand", "NONE"),
            reportedIncidentCount = OrgInt(json, "reportedIncidentCount", 0),
            adjudicated = OrgBoolean(json, "adjudicated", false),
            latestNotice = OrgString(json, "latestNotice", ""),
            rule = OrgString(json, "rule", ""),
        };

        public static BarsLiveSegregation Segregation(BarsJsonValue json) => json == null ? null : new BarsLiveSegregation
        {
            active = OrgBoolean(json, "active", false),
            turnsRemaining = OrgInt(json, "turnsRemaining", 0),
            morale = OrgInt(json, "morale", 100),
            visits = OrgInt(json, "visits", 0),
        };

        /// <summary>
        /// Only a JSON number gives a value, so strings, booleans and missing keys give null. When
        /// AsLong yields a value, it is clamped to int range, so 3000000000 becomes int.MaxValue.
        /// Otherwise AsDouble is truncated toward zero and then clamped, so -2.7 becomes -2.
        /// </summary>
        static int? Number(BarsJsonValue json, string key)
        {
            if (json == null || !json.TryGet(key, out var value) || value.kind != BarsJsonKind.Number) return null;
            long? integer = value.AsLong();
            if (integer.HasValue) return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, integer.Value));
            double? fraction = value.AsDouble();
            return fraction.HasValue ? (int?)(int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Truncate(fraction.Value))) : null;
        }

        /// <summary>
        /// Numbers go through Number. Strings are trimmed and parsed with the invariant culture, so
        /// " 12.9 " gives 12 and "1e3" gives 1000. NaN, infinity, unparsable text, booleans,
        /// objects and arrays all give the fallback. A large value is clamped to int range before
        /// the cast.
        /// </summary>
        static int OrgInt(BarsJsonValue json, string key, int fallback = 0)
        {
            if (json == null || !json.TryGet(key, out var value)) return fallback;
            if (value.kind == BarsJsonKind.Number) return Number(json, key) ?? fallback;
            double number;
            return value.kind == BarsJsonKind.String
                && double.TryParse(value.AsString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                && !double.IsNaN(number) && !double.IsInfinity(number)
                    ? (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Truncate(number))) : fallback;
        }

        /// <summary>
        /// Strings come back as they are, numbers as their NumberText, and booleans as lowercase
        /// "true" or "false". Null values, arrays and objects give the fallback.
        /// </summary>
        static string OrgString(BarsJsonValue json, string key, string fallback = "")
        {
            if (json == null || !json.TryGet(key, out var value)) return fallback;
            if (value.kind == BarsJsonKind.String) return value.AsString();
            if (value.kind == BarsJsonKind.Number) return value.NumberText;
            if (value.kind == BarsJsonKind.Boolean) return value.AsBoolean() == true ? "true" : "false";
            return fallback;
        }

        /// <summary>
        /// A JSON boolean is used directly, and strings count only when they equal true or false
        /// ignoring case. Text such as "1" or "yes" gives the fallback.
        /// </summary>
        static bool OrgBoolean(BarsJsonValue json, string key, bool fallback = false)
        {
            if (json == null || !json.TryGet(key, out var value)) return fallback;
            if (value.kind == BarsJsonKind.Boolean) return value.AsBoolean() == true;
            if (value.kind == BarsJsonKind.String)
            {
                var text = value.AsString();
                if (text.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                if (text.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            }
            return fallback;
        }

        /// <summary>
        /// Strict string reader that gives "" for a null node, a missing key or any non-string
        /// value. Numbers are never turned into text here.
        /// </summary>
        static string Text(BarsJsonValue json, string key) =>
            json != null && json.TryGet(key, out var value) && value.kind == BarsJsonKind.String ? value.AsString() : "";

        /// <summary>
        /// A null array gives an empty sequence, and items that are not objects are dropped.
        /// </summary>
        static IEnumerable<BarsJsonValue> Objects(BarsJsonValue array) =>
            (array?.Items ?? Enumerable.Empty<BarsJsonValue>()).Where(item => item.kind == BarsJsonKind.Object);

        /// <summary>
        /// Never returns null. Keys whose values are not JSON numbers are skipped, so
        /// {"filings":3,"note":"x"} gives only filings=3.
        /// </summary>
        static Dictionary<string, int> IntMap(BarsJsonValue json)
        {
            var map = new Dictionary<string, int>();
            if (json == null) return map;
            foreach (var key in json.Keys)
            {
                var number = Number(json, key);
                if (number.HasValue) map[key] = number.Value;
            }
            return map;
        }

        public static BarsLiveGoalsAndFamily GoalsAndFamily(BarsJsonValue game)
        {
            if (game == null) return new BarsLiveGoalsAndFamily();
            var development = game.OptObject("development");
            // A top-level developmentActions array is preferred. development.availableActions is
            // used only when OptArray gives null for it, and non-object items are dropped.
            var developmentActions = (game.OptArray("developmentActions") ?? development?.OptArray("availableActions"))?
                .Items.Where(item => item.kind == BarsJsonKind.Object).ToArray() ?? Array.Empty<BarsJsonValue>();
            var goals = new List<BarsLiveGoalAction>();
            foreach (var item in developmentActions)
            {
                var preview = item.OptObject("preview");
                // An action without a preview, or whose preview goal is blank, is not a goal
                // action.
                if (preview == null) continue;
                var goal = Text(preview, "goal");
                if (BarsCareerReader.Blank(goal)) continue;
                var key = Text(item, "key");
                // A blank key falls back to the action field. The entry is skipped when both are
                // blank.
                if (BarsCareerReader.Blank(key)) key = Text(item, "action");
                if (BarsCareerReader.Blank(key)) continue;
                goals.Add(new BarsLiveGoalAction
                {
                    key = key,
                    label = Text(item, "label"),
                    description = Text(item, "description"),
                    goal = goal,
                    risk = Text(preview, "risk"),
                    chanceBand = Text(preview, "chanceBand"),
                    enabled = OrgBoolean(item, "enabled", false),
                    disabledReason = Text(item, "disabledReason"),
                    staminaCost = Number(item, "staminaCost") ?? 0,
                    excavation = Number(preview, "excavation"),
                    excavationComplete = Number(preview, "excavationComplete"),
                    discoveryChancePercent = Number(preview, "discoveryChancePercent"),
                });
            }

            // Matching uses the key field only, without the action fallback used for goals, so an
            // action named only through "action" never counts as a family action.
            var familyActions = developmentActions.Where(action => Array.IndexOf(FamilyActionKeys, Text(action, "key")) >= 0)
                .Select(action =>
                {
                    var preview = action.OptObject("preview");
                    // Text on a null preview or contact gives "", which leaves contactLabel null.
                    var contactLabel = Text(preview?.OptObject("contact"), "label");
                    return new BarsLiveFamilyAction
                    {
                        key = Text(action, "key"),
                        label = Text(action, "label"),
                        description = Text(action, "description"),
                        enabled = OrgBoolean(action, "enabled", false),
                        disabledReason = Text(action, "disabledReason"),
                        staminaCost = Number(action, "staminaCost") ?? 0,
                        contactLabel = BarsCareerReader.Blank(contactLabel) ? null : contactLabel,
                        relationshipGain = Number(preview, "relationship") ?? 0,
                        supportChancePercent = Number(preview, "supportChancePercent") ?? 0,
                        possibleSupportCredits = Number(preview, "possibleSupportCredits") ?? 0,
                    };
                }).ToArray();

            var family = development?.OptObject("family");
            var contactsArray = development?.OptArray("familyContacts");
            IEnumerable<BarsJsonValue> contacts;
            // The development.familyContacts array is preferred. Without it, contacts come from
            // the values of the family.contacts object, and keys whose OptObject is null are
            // skipped.
            if (contactsArray != null) contacts = Objects(contactsArray);
            else
            {
                var contactObject = family?.OptObject("contacts");
                contacts = contactObject == null ? Enumerable.Empty<BarsJsonValue>()
                    : contactObject.Keys.Select(key => contactObject.OptObject(key)).Where(contact => contact != null);
            }
            var familyContacts = contacts.Select(contact =>
            {
                var id = Text(contact, "id");
                // Returning null here and filtering afterwards drops contacts that have no id.
                if (BarsCareerReader.Blank(id)) return null;
                var label = Text(contact, "label");
                return new BarsLiveFamilyContact
                {
                    id = id,
                    label = BarsCareerReader.Blank(label) ? id : label,
                    relationship = Number(contact, "relationship") ?? 0,
                    lastCallRound = Number(contact, "lastCallRound"),
                    lastSupportRound = Number(contact, "lastSupportRound"),
                };
            }).Where(contact => contact != null).ToArray();

            // Requirements come from longHorizon.requirements in the raw game, which is a separate
            // path from the longHorizon node that LongHorizon reads.
            var longHorizon = game.OptObject("longHorizon")?.OptObject("requirements");
            var requirements = new BarsLiveGoalRequirements();
            if (longHorizon != null)
            {
                // If either a legalRelease or an escape sub-object exists, both maps are built,
                // and a missing one becomes an empty map. Otherwise the whole object is read as
                // the retirement map, so {"serviceCredits":10} gives
                // retirement["serviceCredits"]=10.
                if (longHorizon.OptObject("legalRelease") != null || longHorizon.OptObject("escape") != null)
                {
                    requirements.legalRelease = IntMap(longHorizon.OptObject("legalRelease"));
                    requirements.escape = IntMap(longHorizon.OptObject("escape"));
                }
                else requirements.retirement = IntMap(longHorizon);
            }

            // familySupportCredits reads development.family.totalSupportCredits and is 0 when the
            // family object is missing.
            return new BarsLiveGoalsAndFamily
            {
                goalActions = goals.ToArray(),
                familyActions = familyActions,
                familyContacts = familyContacts,
                familySupportCredits = Number(family, "totalSupportCredits") ?? 0,
                requirements = requirements,
            };
        }

        /// <summary>
        /// Keeps entries with a non-blank operationId, an operationType of exactly room-fight or
        /// jump, and a yourConsequence object. A null history gives an empty array.
        /// </summary>
        public static BarsLiveFight[] Fights(BarsJsonValue history) =>
            (from entry in Objects(history)
             let operationId = OrgString(entry, "operationId", "")
             let operationType = OrgString(entry, "operationType", "")
             let yours = entry.OptObject("yourConsequence")
             where !BarsCareerReader.Blank(operationId)
                && (operationType == "room-fight" || operationType == "jump")
                && yours != null
             let locationName = OrgString(entry, "locationName", "")
             select new BarsLiveFight
             {
                 operationId = operationId,
                 operationType = operationType,
                 locationName = BarsCareerReader.Blank(locationName) ? null : locationName,
                 outcome = OrgString(yours, "outcome", ""),
                 disciplineDelta = yours.IsNullMember("disciplineDelta") ? null : (int?)OrgInt(yours, "disciplineDelta"),
                 heatDelta = yours.IsNullMember("heatDelta") ? null : (int?)OrgInt(yours, "heatDelta"),
             }).ToArray();

        /// <summary>
        /// Each track object is built only when its sub-object exists. The same JSON node can hold
        /// legalRelease, escape and retirement at once.
        /// </summary>
        public static BarsLiveLongHorizon LongHorizon(BarsJsonValue json)
        {
            if (json == null) return null;
            var release = json.OptObject("legalRelease");
            var escape = json.OptObject("escape");
            var retirement = json.OptObject("retirement");
            return new BarsLiveLongHorizon
            {
                role = OrgString(json, "role", "Inmate"),
                careerStatus = OrgString(json, "careerStatus", "ACTIVE"),
                progress = OrgInt(json, "progress", 0),
                legalReleaseProgress = OrgInt(json, "legalReleaseProgress", 0),
                escapeProgress = OrgInt(json, "escapeProgress", 0),
                rule = OrgString(json, "rule", ""),
                legalRelease = release == null ? null : new BarsLiveLegalRelease
                {
                    legalKnowledge = OrgInt(release, "legalKnowledge", 0),
                    casePreparation = OrgInt(release, "casePreparation", 0),
                    conduct = OrgInt(release, "conduct", 0),
                    outsideSupport = OrgInt(release, "outsideSupport", 0),
                    filings = OrgInt(release, "filings", 0),
                    hearings = OrgInt(release, "hearings", 0),
                    lastOutcome = OrgString(release, "lastOutcome", ""),
                },
                escape = escape == null ? null : new BarsLiveEscape
                {
                    readiness = OrgInt(escape, "readiness", 0),
                    opportunity = OrgInt(escape, "opportunity", 0),
                    secrecy = OrgInt(escape, "secrecy", 0),
                    attempts = OrgInt(escape, "attempts", 0),
                    lastOutcome = OrgString(escape, "lastOutcome", ""),
                },
                retirement = retirement == null ? null : new BarsLiveRetirement
                {
                    serviceCredits = OrgInt(retirement, "serviceCredits", 0),
                    pensionStanding = OrgInt(retirement, "pensionStanding", 0),
                    financialReserve = OrgInt(retirement, "financialReserve", 0),
                    cleanRecord = OrgInt(retirement, "cleanRecord", 0),
                    retirementFilings = OrgInt(retirement, "retirementFilings", 0),
                    lastOutcome = OrgString(retirement, "lastOutcome", ""),
                }
            };
        }

        public static BarsLiveLife Read(BarsLiveGameSummary game)
        {
            // A null summary gives a life whose sections are null, while fights, goalsAndFamily
            // and cellWriteUps still hold empty defaults.
            if (game == null) return new BarsLiveLife();
            var raw = game.raw;
            // mealOwed is null only when mealRequirement is absent. A requirement without a usable
            // label gives "", which is still non-null.
            var meal = raw?.OptObject("mealRequirement");
            // A null raw makes every section reader receive null, while day, career, location,
            // decision-window and write-up values still come from the summary itself.
            return new BarsLiveLife
            {
                vitals = Vitals(raw?.OptObject("vitals")),
                investigation = Investigation(raw?.OptObject("investigation")),
                segregation = Segregation(raw?.OptObject("segregation")),
                longHorizon = LongHorizon(raw?.OptObject("longHorizon")),
                fights = Fights(raw?.OptArray("combatHistory")),
                goalsAndFamily = GoalsAndFamily(raw),
                mealOwed = meal == null ? null : OrgString(meal, "label", ""),
                actedThisWindow = game.decisionWindow?.actedThisWindow ?? false,
                day = game.day,
                careerRole = game.career?.role,
                classificationLabel = game.career?.classificationLabel,
                classificationLevel = game.career?.classificationLevel,
                corruption = game.career?.corruption ?? 0,
                locationShortName = game.yourLocation?.shortName,
                cellWriteUps = game.cellWriteUps ?? new BarsCellWriteUps(),
            };
        }
    }
}
