/*
 * Turns JSON describing an operation outcome into plain typed objects, and builds the JSON body
 * used to request an operation. Result is the entry point. It reads the top-level fields and calls
 * Resolution for combat-only detail, Evidence and Consequence for the fight numbers and the
 * actor's outcome, and Exchange for the move-by-move log. Resolution reuses Evidence and
 * Consequence, so one consequence parser serves both the top-level actor and each listed
 * participant. The readers keep no state, and the classes above them only hold fields, with
 * defaults only where an initializer is written.
 */
using System;

namespace Bars.Online
{
    /// <summary>
    /// Numbers behind a fight's outcome, as filled by BarsOperationReader.Evidence; the nullable
    /// members are null only when the JSON member is an explicit null.
    /// </summary>
    public sealed class BarsCombatEvidence
    {
        public int? attackerPower;
        public int? defenderPower;
        public int? attackerGearAdvantage;
        public int? defenderGearAdvantage;
        /// <summary>
        /// Null for an explicit JSON null and NaN when the member is missing or not a parseable
        /// number, so a reader must test both cases before treating it as a percentage.
        /// </summary>
        public double? attackerWinPercent;
        public double? resolutionRollPercent;
        /// <summary>
        /// Evidence stores null rather than empty text when the JSON value is blank; gearRule is
        /// handled the same way.
        /// </summary>
        public string winnerSide;
        public string gearRule;
        /// <summary>
        /// Evidence clamps both counts to at least 1, so a JSON value of 0 or -3 reads as 1.
        /// </summary>
        public int attackerCount;
        public int defenderCount;
    }

    /// <summary>
    /// Vitals after a fight; created only when the consequence JSON has a finalVitals object, and
    /// Consequence passes Ready as the default condition.
    /// </summary>
    public sealed class BarsCombatFinalVitals
    {
        public int health;
        public int stamina;
        public int discipline;
        public string condition;
    }

    /// <summary>
    /// Where a participant is sent for treatment; Consequence clamps treatmentTurns here to zero or
    /// more, unlike the unclamped nullable treatmentTurns on the consequence itself.
    /// </summary>
    public sealed class BarsCombatMedicalDestination
    {
        public string locationId;
        public string locationName;
        public string treatmentArea;
        public bool mobileMedical;
        public int treatmentTurns;
    }

    /// <summary>
    /// One participant's outcome from a fight. The int? members keep an explicit JSON null as null,
    /// while the plain int, bool and string members are always given a value through the defaults
    /// Consequence passes.
    /// </summary>
    public sealed class BarsCombatConsequence
    {
        /// <summary>
        /// Consequence passes participant-N, built from the entry's array position, as the default
        /// for this reference.
        /// </summary>
        public string participantRef;
        public string side;
        public string outcome;
        /// <summary>
        /// Read from the JSON key isActor, and target from isTarget.
        /// </summary>
        public bool actor;
        public bool target;
        public string impact;
        public bool hospitalized;
        public bool segregated;
        public int segregationTurns;
        public int fightTechniqueDelta;
        /// <summary>
        /// When this is true on the result's actorConsequence, FightReceipt appends
        /// HandFractureLine to the summary.
        /// </summary>
        public bool handFracture;
        public int? healthDelta;
        public int? staminaDelta;
        public int? disciplineDelta;
        public int? heatDelta;
        public int? treatmentTurns;
        public int? healthAfterImpact;
        public int? staminaAfterImpact;
        public int? disciplineAfterImpact;
        public int? heatAfterImpact;
        public BarsCombatFinalVitals finalVitals;
        public int? finalHeat;
        public BarsCombatMedicalDestination medicalDestination;
        public int? fightTechniqueAfter;
    }

    /// <summary>
    /// Combat-specific view of a result, produced only for operation types listed in
    /// CombatOperationTypes.
    /// </summary>
    public sealed class BarsCombatResolution
    {
        public string operationType;
        public bool success;
        /// <summary>
        /// Kept as read, so blank text stays an empty string here, while
        /// BarsOperationResult.winnerSide and BarsCombatEvidence.winnerSide become null.
        /// </summary>
        public string winnerSide;
        public int attackerCount;
        public int defenderCount;
        public BarsCombatEvidence evidence;
        /// <summary>
        /// Holds only the object entries of the JSON consequences array, in their original order.
        /// </summary>
        public BarsCombatConsequence[] consequences;
        public string summary;
        public BarsCombatConsequence actorConsequence;
    }

    public sealed class BarsExchangeMove
    {
        /// <summary>
        /// Taken from the move's own index key, not from its position in the moves array.
        /// </summary>
        public int index;
        public string actor;
        public string moveId;
        public string target;
        public bool landed;
        public string answer;
        public string reaction;
        /// <summary>
        /// Starts as an empty array so a move built by hand never has null effects; Exchange keeps
        /// only the string entries.
        /// </summary>
        public string[] effects = Array.Empty<string>();
    }

    public sealed class BarsExchange
    {
        /// <summary>
        /// A string seed is kept as is and a numeric seed keeps its exact number text, so a large
        /// integer is not rounded through a double; any other form, or no seed, gives an empty
        /// string.
        /// </summary>
        public string seedText;
        public string winner;
        public string loser;
        public string fracturedHand;
        public string summary;
        public int damageToWinner;
        public int damageToLoser;
        public bool knockout;
        public BarsExchangeMove[] moves = Array.Empty<BarsExchangeMove>();
    }

    public sealed class BarsOperationResult
    {
        public string id;
        public bool success;
        public string summary;
        public string winnerPlayerId;
        public string lootItemId;
        public string locationName;
        public int creditsMoved;
        public string winnerSide;
        /// <summary>
        /// Unlike the counts in Evidence and Resolution, these are not clamped, so a JSON 0 stays
        /// 0.
        /// </summary>
        public int attackerCount;
        public int defenderCount;
        public BarsCombatEvidence combatEvidence;
        /// <summary>
        /// Read from the result's actorConsequence object as a separate instance from
        /// combatResolution.actorConsequence, although both are parsed from the same JSON object.
        /// </summary>
        public BarsCombatConsequence actorConsequence;
        /// <summary>
        /// Never null after Result, because a missing resolution is replaced by an empty array.
        /// </summary>
        public BarsCombatConsequence[] consequences = Array.Empty<BarsCombatConsequence>();
        public BarsCombatResolution combatResolution;
        public string consequenceSummary;
        public BarsExchange exchange;
    }

    public sealed class BarsOperationResolution
    {
        public BarsOperationResult result;
        public BarsLiveGameSummary game;
    }

    /// <summary>
    /// Stateless readers that map JSON values onto the classes above, plus the builder for
    /// operation request bodies.
    /// </summary>
    public static class BarsOperationReader
    {
        public const string HandFractureLine = "A bare-knuckle punch to the head cost you a hand.";

        /// <summary>
        /// Returns an empty string for a null result; otherwise it returns the summary, followed by
        /// a space and HandFractureLine when the actor's consequence reports a hand fracture. For
        /// example, "You won." becomes "You won. A bare-knuckle punch to the head cost you a hand."
        /// </summary>
        public static string FightReceipt(BarsOperationResult result)
        {
            if (result == null) return "";
            bool fracture = result.actorConsequence != null && result.actorConsequence.handFracture;
            return result.summary + (fracture ? " " + HandFractureLine : "");
        }

        /// <summary>
        /// True when every character passes KotlinWhitespace; an empty string also counts as blank,
        /// because All over no elements is true.
        /// </summary>
        static bool Blank(string value) => System.Linq.Enumerable.All(value, BarsOnlineContract.KotlinWhitespace);
        /// <summary>
        /// Turns blank text into null, so callers can test for a value with a single null check.
        /// </summary>
        internal static string BlankToNull(string value) => Blank(value) ? null : value;

        /// <summary>
        /// Resolution returns null for any operationType outside this list, which is how combat
        /// results are told apart from the rest.
        /// </summary>
        public static readonly string[] CombatOperationTypes = { "room-fight", "jump" };

        /// <summary>
        /// An explicit JSON null becomes null; anything else goes through OptInt with 0 as the
        /// default, so this method alone does not turn a missing key into null.
        /// </summary>
        static int? OptionalInt(BarsJsonValue json, string key)
        {
            return json.IsNullMember(key) ? (int?)null : json.OptInt(key, 0);
        }

        /// <summary>
        /// Three outcomes. An explicit JSON null gives null. A number member is parsed from its raw
        /// text with the invariant culture, so 62.5 reads the same under any locale. A missing,
        /// non-number or unparseable member gives NaN.
        /// </summary>
        static double? OptionalDouble(BarsJsonValue json, string key)
        {
            if (json.IsNullMember(key)) return null;
            BarsJsonValue member;
            double parsed;
            return json.TryGet(key, out member)
                && member.kind == BarsJsonKind.Number
                && double.TryParse(member.NumberText, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed)
                    ? parsed : double.NaN;
        }

        /// <summary>
        /// Builds the JSON request body for an operation. The type is always written, as an empty
        /// string when null, and the target key depends on the type; unlisted types carry no
        /// target. For example, rob with target p1, window " w7 " and round 3 adds type,
        /// targetPlayerId p1, actionWindowId w7 and expectedInstitutionRound 3.
        /// </summary>
        public static string Payload(
            string type,
            string targetPlayerId,
            string secondTargetPlayerId,
            string targetOrganizationId,
            string actionWindowId,
            int? expectedInstitutionRound)
        {
            var body = new BarsJsonObjectWriter().Add("type", type ?? "");
            switch (type)
            {
                case "extort":
                case "rob":
                case "cell-shakedown":
                case "room-fight":
                case "jump":
                    if (targetPlayerId != null) body.Add("targetPlayerId", targetPlayerId);
                    break;
                // A yard bout names two targets, so the first one goes under firstTargetPlayerId
                // rather than targetPlayerId.
                case "yard-bout":
                    if (targetPlayerId != null) body.Add("firstTargetPlayerId", targetPlayerId);
                    if (secondTargetPlayerId != null) body.Add("secondTargetPlayerId", secondTargetPlayerId);
                    break;
                case "gang-clash":
                    if (targetOrganizationId != null) body.Add("targetOrganizationId", targetOrganizationId);
                    break;
            }
            // Trimming first means a whitespace-only window is treated like a missing one and is
            // not sent.
            var window = actionWindowId == null ? null : BarsOnlineContract.KotlinTrim(actionWindowId);
            if (!string.IsNullOrEmpty(window)) body.Add("actionWindowId", window);
            // Zero and negative rounds are left out, so only a positive round is sent.
            if (expectedInstitutionRound != null && expectedInstitutionRound.Value > 0)
                body.Add("expectedInstitutionRound", expectedInstitutionRound.Value);
            return body.ToString();
        }

        /// <summary>
        /// Returns null for null input, so an absent combatEvidence object yields no evidence at
        /// all.
        /// </summary>
        public static BarsCombatEvidence Evidence(BarsJsonValue json)
        {
            if (json == null) return null;
            return new BarsCombatEvidence
            {
                attackerPower = OptionalInt(json, "attackerPower"),
                defenderPower = OptionalInt(json, "defenderPower"),
                attackerGearAdvantage = OptionalInt(json, "attackerGearAdvantage"),
                defenderGearAdvantage = OptionalInt(json, "defenderGearAdvantage"),
                attackerWinPercent = OptionalDouble(json, "attackerWinPercent"),
                resolutionRollPercent = OptionalDouble(json, "resolutionRollPercent"),
                winnerSide = BlankToNull(json.OptString("winnerSide", "")),
                attackerCount = Math.Max(1, json.OptInt("attackerCount", 1)),
                defenderCount = Math.Max(1, json.OptInt("defenderCount", 1)),
                gearRule = BlankToNull(json.OptString("gearRule", "")),
            };
        }

        /// <summary>
        /// Parses one participant's consequence. fallbackIndex is the zero-based array position and
        /// is used only to build the default participantRef, so index 0 gives participant-1.
        /// </summary>
        public static BarsCombatConsequence Consequence(
            BarsJsonValue json,
            int fallbackIndex = 0)
        {
            if (json == null) return null;
            // Nested objects become nested classes only when present; otherwise finalVitals and
            // medicalDestination stay null.
            var finalVitalsJson = json.OptObject("finalVitals");
            var medicalJson = json.OptObject("medicalDestination");
            return new BarsCombatConsequence
            {
                participantRef = json.OptString("participantRef", "participant-" + (fallbackIndex + 1)),
                side = json.OptString("side", ""),
                outcome = json.OptString("outcome", ""),
                actor = json.OptBoolean("isActor", false),
                target = json.OptBoolean("isTarget", false),
                impact = json.OptString("impact", "unknown"),
                hospitalized = json.OptBoolean("hospitalized", false),
                handFracture = json.OptBoolean("handFracture", false),
                healthDelta = OptionalInt(json, "healthDelta"),
                staminaDelta = OptionalInt(json, "staminaDelta"),
                disciplineDelta = OptionalInt(json, "disciplineDelta"),
                heatDelta = OptionalInt(json, "heatDelta"),
                treatmentTurns = OptionalInt(json, "treatmentTurns"),
                healthAfterImpact = OptionalInt(json, "healthAfterImpact"),
                staminaAfterImpact = OptionalInt(json, "staminaAfterImpact"),
                disciplineAfterImpact = OptionalInt(json, "disciplineAfterImpact"),
                heatAfterImpact = OptionalInt(json, "heatAfterImpact"),
                finalVitals = finalVitalsJson == null ? null : new BarsCombatFinalVitals
                {
                    health = finalVitalsJson.OptInt("health", 0),
                    stamina = finalVitalsJson.OptInt("stamina", 0),
                    discipline = finalVitalsJson.OptInt("discipline", 0),
                    condition = finalVitalsJson.OptString("condition", "Ready"),
                },
                finalHeat = OptionalInt(json, "finalHeat"),
                medicalDestination = medicalJson == null ? null : new BarsCombatMedicalDestination
                {
                    locationId = medicalJson.OptString("locationId", ""),
                    locationName = medicalJson.OptString("locationName", ""),
                    treatmentArea = medicalJson.OptString("treatmentArea", ""),
                    mobileMedical = medicalJson.OptBoolean("mobileMedical", false),
                    treatmentTurns = Math.Max(0, medicalJson.OptInt("treatmentTurns", 0)),
                },
                fightTechniqueDelta = json.OptInt("fightTechniqueDelta", 0),
                fightTechniqueAfter = OptionalInt(json, "fightTechniqueAfter"),
                segregated = json.OptBoolean("segregated", false),
                segregationTurns = json.OptInt("segregationTurns", 0),
            };
        }

        /// <summary>
        /// Returns null for null input or a non-combat operationType. Non-object consequence
        /// entries are dropped after being numbered, so for [object, 5, object] the two kept
        /// entries default to participant-1 and participant-3.
        /// </summary>
        public static BarsCombatResolution Resolution(BarsJsonValue json)
        {
            if (json == null) return null;
            var operationType = json.OptString("operationType", "");
            if (Array.IndexOf(CombatOperationTypes, operationType) < 0) return null;
            var consequencesArray = json.OptArray("consequences");
            var consequences = consequencesArray == null ? Array.Empty<BarsCombatConsequence>()
                : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, consequencesArray.Count),
                        i => consequencesArray[i].kind == BarsJsonKind.Object
                            ? Consequence(consequencesArray[i], i) : null),
                    c => c != null));
            return new BarsCombatResolution
            {
                operationType = operationType,
                success = json.OptBoolean("success", false),
                winnerSide = json.OptString("winnerSide", ""),
                attackerCount = Math.Max(1, json.OptInt("attackerCount", 1)),
                defenderCount = Math.Max(1, json.OptInt("defenderCount", 1)),
                evidence = Evidence(json.OptObject("combatEvidence")),
                consequences = consequences,
                summary = json.OptString("summary", ""),
                actorConsequence = Consequence(json.OptObject("actorConsequence"), 0),
            };
        }

        /// <summary>
        /// Builds the move log. Non-object moves and non-string effects are dropped, and a missing
        /// moves or effects array gives an empty one.
        /// </summary>
        public static BarsExchange Exchange(BarsJsonValue json)
        {
            if (json == null) return null;
            var movesArray = json.OptArray("moves");
            var moves = movesArray == null ? Array.Empty<BarsExchangeMove>()
                : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(
                        System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, movesArray.Count), i => movesArray[i]),
                        m => m.kind == BarsJsonKind.Object),
                    m =>
                    {
                        var effectsArray = m.OptArray("effects");
                        var effects = effectsArray == null ? Array.Empty<string>()
                            : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                                System.Linq.Enumerable.Where(
                                    System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, effectsArray.Count),
                                        k => effectsArray[k]),
                                    e => e.kind == BarsJsonKind.String),
                                e => e.AsString()));
                        return new BarsExchangeMove
                        {
                            index = m.OptInt("index", 0),
                            actor = m.OptString("actor", ""),
                            moveId = m.OptString("moveId", ""),
                            target = m.OptString("target", ""),
                            landed = m.OptBoolean("landed", false),
                            answer = m.OptString("answer", ""),
                            reaction = m.OptString("reaction", ""),
                            effects = effects,
                        };
                    }));
            string seedText;
            BarsJsonValue seedValue;
            seedText = json.TryGet("seed", out seedValue)
                ? (seedValue.kind == BarsJsonKind.String ? seedValue.AsString()
                    : seedValue.kind == BarsJsonKind.Number ? seedValue.NumberText : "")
                : "";
            return new BarsExchange
            {
                seedText = seedText,
                winner = json.OptString("winner", ""),
                loser = json.OptString("loser", ""),
                moves = moves,
                damageToWinner = json.OptInt("damageToWinner", 0),
                damageToLoser = json.OptInt("damageToLoser", 0),
                knockout = json.OptBoolean("knockout", false),
                fracturedHand = json.OptString("fracturedHand", ""),
                summary = json.OptString("summary", ""),
            };
        }

        /// <summary>
        /// Main entry for an operation result. Resolution runs first so its consequences can be
        /// reused; for non-combat types it returns null, and then combatResolution stays null and
        /// consequences is empty. locationName is null both for an explicit JSON null and for blank
        /// text.
        /// </summary>
        public static BarsOperationResult Result(BarsJsonValue json)
        {
            var combat = Resolution(json);
            return new BarsOperationResult
            {
                id = json.String("id"),
                success = json.OptBoolean("success", false),
                summary = json.String("summary"),
                winnerPlayerId = BlankToNull(json.OptString("winnerPlayerId", "")),
                lootItemId = BlankToNull(json.OptString("lootItemId", "")),
                locationName = json.IsNullMember("locationName") ? null : BlankToNull(json.OptString("locationName", "")),
                creditsMoved = json.OptInt("creditsMoved", 0),
                winnerSide = BlankToNull(json.OptString("winnerSide", "")),
                attackerCount = json.OptInt("attackerCount", 1),
                defenderCount = json.OptInt("defenderCount", 1),
                combatEvidence = Evidence(json.OptObject("combatEvidence")),
                actorConsequence = Consequence(json.OptObject("actorConsequence"), 0),
                consequences = (combat == null ? null : combat.consequences) ?? Array.Empty<BarsCombatConsequence>(),
                combatResolution = combat,
                consequenceSummary = BlankToNull(json.OptString("consequenceSummary", "")),
                exchange = Exchange(json.OptObject("exchange")),
            };
        }
    }
}
