/*
 * Holds the serialized event catalog and builds a prison situation from it without any randomness
 * beyond hashing. A situation is one combination of event type, turn and stake: ByIndex reaches
 * one by number, and For reaches one from a hash of career seed, day and moment, with an emergency
 * roll and a fit to the location narrowing the types. Compose then fills a PrisonEvent with its
 * scene text, scope, pressure axis and risk band. EventCatalog.Validate checks the catalog's
 * shape, its scopes and the six responses each type needs, while ByIndex, For and Compose index
 * the arrays with no checks of their own.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class PrisonEventType
    {
        public string key;
        public string title;
        public string domainLabel;
        public string scope;
        public string scopeLabel;
        public string affectedAudience;
        public string scopeConsequence;
        public string favoredAxis;
        public string lead;
        public int risk;
        public string emergencyRarity;
    }

    [Serializable]
    public sealed class EventTurn
    {
        public string key;
        public string title;
        public string text;
        public int risk;
    }

    [Serializable]
    public sealed class EventStake
    {
        public string key;
        public string text;
        public string pressureAxis;
    }

    [Serializable]
    public sealed class EventScope
    {
        public string id;
        public string label;
        public string audience;
        public string[] consequences;
    }

    [Serializable]
    public sealed class EmergencyProfile
    {
        public string eventType;
        public string title;
        public string rarity;
        public string movementMode;
        public bool relocateAll;
        public string[] closedRoomTypes;
        public string[] closedRoomIds;
        public string[] relocateFromRoomTypes;
        public string[] relocateFromRoomIds;
        public bool emergencyMealDelivery;
        public string inmateImpact;
        public string officerDuty;
        public int durationTurns;
        public string[] affectedServices;
        public bool transferRequired;
    }

    [Serializable]
    public sealed class EventResponse : ShiftDelta
    {
        public string contextKey;
        public string role;
        public string label;
        public string description;
        public string headline;
        public string narrative;
        public string risk;
        public int index;
    }

    [Serializable]
    public sealed class EventCatalog
    {
        public int schemaVersion;
        public string sourceVersion;
        public string contentDigest;
        public SourceDigest[] sources;
        public PrisonEventType[] types;
        public EventTurn[] turns;
        public EventStake[] stakes;
        public EventScope[] scopes;
        public EmergencyProfile[] emergencies;
        public EventResponse[] responses;

        public void Validate()
        {
            // The counts are fixed: 240 types, 10 turns, 10 stakes and 12 scopes, giving 24,000
            // situations; the digest must be 64 characters long. Each failed check throws
            // ArgumentException at once.
            if (schemaVersion != 1 || contentDigest?.Length != 64 || types?.Length != 240 || turns?.Length != 10 || stakes?.Length != 10 || scopes?.Length != 12 || emergencies == null || responses == null)
            {
                throw new ArgumentException("Unsupported event catalog");
            }

            if (types.Select(t => t.key).Distinct().Count() != types.Length || scopes.Select(s => s.id).Distinct().Count() != scopes.Length)
            {
                throw new ArgumentException("Duplicate event identity");
            }

            foreach (var scope in scopes)
            {
                // A null list or any blank line rejects the scope before the distinct-line check
                // runs.
                if (scope.consequences == null || scope.consequences.Any(string.IsNullOrWhiteSpace))
                {
                    throw new ArgumentException("Event scope is missing its closing lines");
                }

                // One repeated line is catalogued as a bug rather than a draw.
                if (scope.consequences.Distinct().Count() < 2)
                {
                    throw new ArgumentException("Event scope " + scope.id + " ends every situation the same way");
                }
            }

            foreach (var type in types)
            {
                // Each type's scope must match a scope id, and its consequence must be one of that
                // scope's lines.
                var scope = scopes.FirstOrDefault(s => s.id == type.scope);
                if (scope == null)
                {
                    throw new ArgumentException("Unknown event scope");
                }

                if (!scope.consequences.Contains(type.scopeConsequence))
                {
                    throw new ArgumentException("Event type " + type.key + " ends on a line its scope does not offer");
                }

                // Response ends in Single, so a response missing or duplicated for either role at
                // index 0, 1 or 2 throws InvalidOperationException here rather than
                // ArgumentException.
                foreach (var role in new[] { "Inmate", "Officer" })
                {
                    for (var index = 0; index < 3; index++)
                    {
                        Response(type.key, type.domainLabel, role, index);
                    }
                }
            }
        }

        // An emergency type is filed under its own key.
        public EventResponse Response(string eventType, string domainLabel, string role, int index)
        {
            // Every non-emergency type that shares a domain label shares the responses filed under
            // "domain:" plus that label.
            var key = emergencies.Any(e => e.eventType == eventType) ? eventType : "domain:" + domainLabel;
            return responses.Single(r => r.contextKey == key && r.role == role && r.index == index);
        }
    }

    [Serializable]
    public sealed class PrisonEvent
    {
        public string id;
        public string eventType;
        public string title;
        public string summary;
        public string sceneSummary;
        public string developmentTitle;
        public string developmentSummary;
        public string scopeConsequence;
        public string stakesSummary;
        public string environmentSummary;
        public string domainLabel;
        public string scope;
        public string scopeLabel;
        public string affectedAudience;
        public string favoredAxis;
        public string pressureAxis;
        public string risk;
        public string emergencyRarity;
        public int catalogNumber;
        public int eventTypeCount;
        public int situationCount;
    }

    public static class EventRules
    {
        public static uint StableHash(string value)
        {
            // FNV-1a over the string's UTF-16 chars: the offset basis is XORed with each whole
            // char, then multiplied by the 32-bit prime. The multiplication wraps in uint.
            var h = 2166136261u;
            foreach (var c in value) h = (h ^ c) * 16777619u;
            return h;
        }

        /// <summary>
        /// The situation count is the product of the three lists, 240 × 10 × 10 = 24,000 for a
        /// catalog that passed Validate.
        /// </summary>
        private static int Count(EventCatalog c) => c.types.Length * c.turns.Length * c.stakes.Length;
        /// <summary>
        /// Wraps any index into 0..Count-1, negatives included: with 24,000 situations, -1 becomes
        /// 23,999 and 24,000 becomes 0.
        /// </summary>
        private static int NormalizeIndex(EventCatalog c, int index) => ((index % Count(c)) + Count(c)) % Count(c);

        public static PrisonEvent ByIndex(EventCatalog c, int index, string locationName)
        {
            var normalized = NormalizeIndex(c, index);
            // Reads the index as mixed-radix digits: the type is the low digit, then the turn,
            // then the stake. Example with 240 types and 10 turns: 2645 picks type 2645 % 240 = 5,
            // turn (2645 / 240) % 10 = 1 and stake (2645 / 2400) % 10 = 1, with catalog number
            // 2646.
            return Compose(c, normalized, locationName, c.types[normalized % c.types.Length], c.turns[(normalized / c.types.Length) % c.turns.Length], c.stakes[(normalized / (c.types.Length * c.turns.Length)) % c.stakes.Length]);
        }

        public static PrisonEvent For(EventCatalog c, int day, int moment, string locationName, string careerSeed, string locationType = "", string shortName = null, string activeEmergencyEventType = "", string environmentLead = "")
        {
            // Day and moment are clamped before hashing, so day 0 and day 1 give the same
            // situation.
            day = Math.Max(1, day);
            moment = Math.Max(0, moment);
            // The same seed, day and moment always give the same start, which then chooses the
            // type, turn and stake below.
            var start = (int)(StableHash(careerSeed + "|" + day + "|" + moment) % Count(c));
            // An active emergency is honoured only when its key names a type that has a rarity;
            // the default "" and ordinary types fall through to the roll.
            var active = c.types.FirstOrDefault(t => t.key == activeEmergencyEventType && !string.IsNullOrEmpty(t.emergencyRarity));
            PrisonEvent result;
            if (active != null)
            {
                // The active type replaces the drawn one, but turn and stake still come from
                // start's digits, so one emergency reads differently from moment to moment.
                result = Compose(c, start, locationName, active, c.turns[(start / c.types.Length) % c.turns.Length], c.stakes[(start / (c.types.Length * c.turns.Length)) % c.stakes.Length]);
            }
            else
            {
                // A second hash with its own suffix keeps this roll apart from start. Of the
                // 10,000 roll values, 0–9 give CRITICAL, 10–99 MAJOR and 100–599 OPERATIONAL; the
                // remaining 9,400 leave rarity null for a routine draw.
                var emergencyRoll = StableHash(careerSeed + "|" + day + "|" + moment + "|emergency-gate") % 10000u;
                var rarity = emergencyRoll < 10 ? "CRITICAL" : emergencyRoll < 100 ? "MAJOR" : emergencyRoll < 600 ? "OPERATIONAL" : null;
                // On a null rarity, only types with no rarity are kept; otherwise only types of
                // exactly the rolled rarity.
                var routine = c.types.Where(t => t.emergencyRarity == rarity || (rarity == null && string.IsNullOrEmpty(t.emergencyRarity))).ToArray();
                // Without a given short name, the text after the last " - " in the location name
                // is used, or the whole name when none occurs. Example: "Block A - Laundry" gives
                // "Laundry".
                shortName = shortName ?? (locationName.LastIndexOf(" - ", StringComparison.Ordinal) < 0 ? locationName : locationName.Substring(locationName.LastIndexOf(" - ", StringComparison.Ordinal) + 3));
                // The location filter applies only to routine draws with a location type;
                // emergencies ignore the place.
                var placeFitting = rarity == null && !string.IsNullOrWhiteSpace(locationType) ? routine.Where(t => Fits(t, locationType, shortName)).ToArray() : routine;
                // When no type fits the place, the draw falls back to every routine type rather
                // than failing.
                var eligible = placeFitting.Length == 0 ? routine : placeFitting;
                // Here the digits of start are read in base eligible.Length, not the catalog's
                // type count. Example with 30 eligible types: 1234 picks type 4, turn (1234 / 30)
                // % 10 = 1 and stake (1234 / 300) % 10 = 4.
                result = Compose(c, start, locationName, eligible[start % eligible.Length], c.turns[(start / eligible.Length) % c.turns.Length], c.stakes[(start / (eligible.Length * c.turns.Length)) % c.stakes.Length]);
            }
            if (!string.IsNullOrWhiteSpace(environmentLead))
            {
                // The trimmed lead is prefixed to the summary, while sceneSummary keeps the plain
                // scene.
                result.environmentSummary = environmentLead.Trim();
                result.summary = result.environmentSummary + " " + result.summary;
            }
            return result;
        }

        private static bool Fits(PrisonEventType t, string type, string shortName)
        {
            // All matching is done on lower-cased domain label, key and short place name; the
            // location type itself is compared case-sensitively below.
            var domain = t.domainLabel.ToLowerInvariant();
            var key = t.key.ToLowerInvariant();
            var place = shortName.ToLowerInvariant();
            // A janitor's or sanitation workspace never draws an education or program situation.
            var cleaning = place.Contains("janitor") || place.Contains("sanitation");
            // The cleaning ban runs before the theme lists, and a cleaning place then uses its own
            // theme list whatever the location type says.
            if (cleaning && new[] { "education", "program", "earned time", "classroom", "school" }.Any(domain.Contains)) return false;
            var themes = cleaning ? "work,labor,tool,contraband,property,hygiene,health,medical,inspection,staff,officer,institution" :
                type == "housing" ? "cell,housing,gang,violence,victim,contraband,drug,arrival,racial,staff" :
                type == "program" ? "education,program,earned time,faith,reentry,legal,court,mail" :
                type == "work" ? "work,industries,labor,tool,contraband,property,staff,institution" :
                type == "medical" ? "health,medical,mental,violence,victim,grievance,accountability" :
                type == "official" ? "legal,court,sentence,classification,officer,command,investigation,grievance,accountability,reentry,transfer" :
                type == "social" ? "family,visitor,mail,phone,outside,relationship,legal" :
                type == "recreation" ? "violence,victim,gang,racial,contraband,drug,recreation" :
                type == "service" ? "food,commissary,faith,mail,property,work,labor,contraband,health,institution,staff" :
                type == "movement" ? "arrival,transfer,release,transport,court,institution,violence,officer,command" : "";
            // A theme word matches anywhere inside the domain label or key. An unknown location
            // type leaves the list as "", whose single empty word matches every type, so nothing
            // is filtered.
            return themes.Split(',').Any(w => domain.Contains(w) || key.Contains(w));
        }

        private static PrisonEvent Compose(EventCatalog c, int index, string locationName, PrisonEventType type, EventTurn turn, EventStake stake)
        {
            // Single throws if the type's scope is missing or repeated; Validate rules out both.
            var scope = c.scopes.Single(s => s.id == type.scope);
            // Scopes at the level of self, cellmate, cell, room, gang or unit name the actual
            // location; wider scopes use the scope's label instead.
            var scene = (new[] { "SELF", "CELLMATE", "CELL", "ROOM", "GANG", "UNIT" }.Contains(type.scope) ? locationName : scope.label) + ": " + type.lead;
            // The pressure axis is the stake's axis unless it equals the favored one, in which
            // case it rotates from trust to integrity, integrity to resolve, and anything else to
            // trust. Example: a type favoring trust with a trust stake gets integrity.
            var counterpoint = stake.pressureAxis != type.favoredAxis ? stake.pressureAxis : type.favoredAxis == "trust" ? "integrity" : type.favoredAxis == "integrity" ? "resolve" : "trust";
            var common = Math.Max(type.risk, turn.risk);
            // The higher of type and turn risk sets the band: 3 or more is HIGH, 2 is WATCH, and
            // anything lower is LOW. Example: type risk 1 with turn risk 3 gives HIGH.
            var risk = common >= 3 ? "HIGH" : common >= 2 ? "WATCH" : "LOW";
            return new PrisonEvent
            {
                id = "sit_" + type.key + "_" + turn.key + "_" + stake.key,
                catalogNumber = index + 1,
                eventTypeCount = c.types.Length,
                situationCount = Count(c),
                eventType = type.key,
                title = type.title,
                summary = scene + " " + turn.title + ": " + turn.text + " " + type.scopeConsequence + " " + stake.text,
                sceneSummary = scene,
                developmentTitle = turn.title,
                developmentSummary = turn.text,
                scopeConsequence = type.scopeConsequence,
                stakesSummary = stake.text,
                domainLabel = type.domainLabel,
                scope = type.scope,
                scopeLabel = scope.label,
                affectedAudience = scope.audience,
                favoredAxis = type.favoredAxis,
                pressureAxis = counterpoint,
                risk = risk,
                emergencyRarity = type.emergencyRarity
            };
        }

        /// <summary>
        /// The placeholder becomes the title up to its first colon, or the whole title when it has
        /// no colon.
        /// </summary>
        public static string Render(string template, PrisonEvent context) => template.Replace("__BARS_TITLE__", context.title.Split(':')[0]);
    }
}
