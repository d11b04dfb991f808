/*
 * Tracks how well the player knows each resident and turns that knowledge into a profile view with
 * progressively revealed detail. Observe and Learn build knowledge records, and RecordFor checks
 * each record against the resident's current persona before it is used. View combines a checked
 * record, an optional relationship and the catalog into a KnownResidentView whose fields unlock at
 * knowledge levels 1 to 6. At level 6, private history also needs a Trusted or Ally relationship.
 * KnownViews builds views for every resident with a valid record, filters them by a text query and
 * sorts them.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Bars.Gameplay;

[Serializable]
public sealed class KnowledgeCatalog
{
    public int schemaVersion;
    public string sourceVersion;
    public string contentDigest;
    public SourceDigest[] sources;
    public string[] inmateExperiences;
    public string[] officerExperiences;
    public string[] custodyLabels;

    /// <summary>
    /// Throws for schema versions other than 1, a digest not exactly 64 characters long, or
    /// experience and custody arrays of the wrong size. A null array counts as the wrong size,
    /// because a null length never equals the expected count. RoleHistory indexes these arrays and
    /// relies on this check.
    /// </summary>
    public void Validate()
    {
        if (schemaVersion != 1 || contentDigest?.Length != 64 || inmateExperiences?.Length != 12 || officerExperiences?.Length != 12 || custodyLabels?.Length != 10)
            throw new ArgumentException("Unsupported knowledge catalog");
    }
}

[Serializable]
public sealed class ResidentKnowledgeRecord
{
    public string residentId = "";
    public string personaId = "";
    public int level;
    public int encounters;
    public int lastSeenDay;
    public string lastSeenLocationId = "";
    /// <summary>
    /// Holds the last day on which the level went up. Learn raises the level only when the current
    /// day is later than this value, so the level can rise at most once per day.
    /// </summary>
    public int lastAdvancedDay;

    public ResidentKnowledgeRecord Copy() => (ResidentKnowledgeRecord)MemberwiseClone();

    /// <summary>
    /// Returns a fixed-up copy and leaves the original unchanged. Strings are cut to length and
    /// null strings become empty. Level is kept within 0 to 6, the range the Labels array in
    /// KnowledgeRules covers, and counts and days are floored at 0.
    /// </summary>
    public ResidentKnowledgeRecord Normalized()
    {
        var value = Copy();
        value.residentId = KnowledgeRules.Text(residentId, 160);
        value.personaId = KnowledgeRules.Text(personaId, 80);
        value.lastSeenLocationId = KnowledgeRules.Text(lastSeenLocationId, 160);
        value.level = Math.Max(0, Math.Min(6, level));
        value.encounters = Math.Max(0, encounters);
        value.lastSeenDay = Math.Max(0, lastSeenDay);
        value.lastAdvancedDay = Math.Max(0, lastAdvancedDay);
        return value;
    }
}

[Serializable]
public sealed class ResidentRelationship
{
    public string residentId = "";
    public string personaId = "";
    public int affinity;
    public int respect;
    public int tension;
    public int trust;
    public int fear;
    public int debt;
    public int encounters;
    public int lastSeenDay;
    public int lastAdvancedDay;
    public string lastMemory = "No shared history yet.";
    public string lastActionId = "";
    public string lastInteractionId = "";
    public int memorySnitch;
    public int memoryBrave;
    public int memoryWeak;
    public int memoryKind;
    public ResidentRelationship Copy() => (ResidentRelationship)MemberwiseClone();

    /// <summary>
    /// Affinity, trust and debt may fall as low as -10, while the other scores stay within 0 to 10.
    /// The memory counters are copied as they are, without clamping.
    /// </summary>
    public ResidentRelationship Normalized()
    {
        var value = (ResidentRelationship)MemberwiseClone();
        value.residentId = KnowledgeRules.Text(residentId, 160);
        value.personaId = KnowledgeRules.Text(personaId, 80);
        value.affinity = Clamp(affinity, -10);
        value.respect = Clamp(respect);
        value.tension = Clamp(tension);
        value.trust = Clamp(trust, -10);
        value.fear = Clamp(fear);
        value.debt = Clamp(debt, -10);
        value.encounters = Math.Max(0, encounters);
        value.lastSeenDay = Math.Max(0, lastSeenDay);
        value.lastAdvancedDay = Math.Max(0, lastAdvancedDay);
        value.lastMemory = KnowledgeRules.Text(lastMemory, 1000);
        value.lastActionId = KnowledgeRules.Text(lastActionId, 80);
        value.lastInteractionId = KnowledgeRules.Text(lastInteractionId, 160);
        return value;
    }

    /// <summary>
    /// The first matching rule wins, so the order matters. For example, fear 8 with tension 7 gives
    /// "Intimidated", even though tension 7 would also meet the "Rival" rule below it. With trust
    /// 8, affinity 7 and tension 1, the result is "Ally".
    /// </summary>
    public string Label =>
        trust >= 7 && affinity >= 6 && tension <= 2 ? "Ally" :
        fear >= 7 && tension >= 5 ? "Intimidated" :
        tension >= 7 || affinity <= -6 ? "Rival" :
        trust >= 3 && affinity >= 3 && tension <= 4 ? "Trusted" :
        tension >= 4 || affinity < 0 ? "Wary" :
        encounters >= 3 ? "Familiar" : "Neutral";

    internal static int Clamp(int value, int min = 0) => Math.Max(min, Math.Min(10, value));
}

[Serializable]
public sealed class KnownResidentView
{
    public string id;
    public int slot;
    public string label;
    public string roleLabel;
    public string occupation;
    public string status;
    public string trait;
    public int knowledgeLevel;
    public string knowledgeLabel;
    public int encounters;
    public int lastSeenDay;
    public string lastSeenLocationId;
    public bool nearby;
    public string personaId;
    public string personalitySummary;
    public string originSummary;
    public string[] traitDetails;
    public string[] motivationDetails;
    public string[] quirkDetails;
    public string[] lifeEventDetails;
    public string backstoryThroughLine;
    public int earnedKnowledgeLevel;
    public bool privateHistoryLocked;
    public string privateHistoryRequirement;
    public string roleHistorySummary;
    public string[] roleHistoryDetails;
}

public static class KnowledgeRules
{
    /// <summary>
    /// Indexed directly by knowledge level, so its seven entries must match the 0 to 6 range that
    /// Normalized enforces.
    /// </summary>
    static readonly string[] Labels = ["Unknown", "Recognized", "Introduced", "Familiar", "Understood", "Trusted", "Confidant"];

    /// <summary>
    /// Returns at most the first length characters of the text. Null becomes an empty string.
    /// </summary>
    public static string Text(string? value, int length) => (value ?? "").Substring(0, Math.Min((value ?? "").Length, length));

    /// <summary>
    /// A record counts only if both persona ids are non-blank and both the resident id and the
    /// persona id match. A record left behind after a resident's persona changes is therefore
    /// ignored.
    /// </summary>
    static bool Bound(string id, string personaId, OfflinePopulationResident resident) =>
        !string.IsNullOrWhiteSpace(personaId) && !string.IsNullOrWhiteSpace(resident.persona.personaId) &&
        id == resident.id && personaId == resident.persona.personaId;

    public static ResidentKnowledgeRecord? RecordFor(System.Collections.Generic.IEnumerable<ResidentKnowledgeRecord> records, OfflinePopulationResident resident)
    {
        // Only the first record with this resident id is checked. A later duplicate is never
        // looked at, even if the first one fails the checks.
        var value = records.FirstOrDefault(r => r.residentId == resident.id)?.Normalized();
        // Records at level 0 are treated as missing, just like records that do not match the
        // resident.
        return value == null || value.level <= 0 || !Bound(value.residentId, value.personaId, resident) ? null : value;
    }

    public static ResidentKnowledgeRecord Observe(ResidentKnowledgeRecord? record, OfflinePopulationResident resident, int day, string locationId)
    {
        // An invalid or missing record is replaced with a fresh level-0 record bound to the
        // resident's current persona.
        var value = RecordFor(record == null ? Array.Empty<ResidentKnowledgeRecord>() : [record], resident) ?? new ResidentKnowledgeRecord { residentId = resident.id, personaId = resident.persona.personaId };
        // Setting lastAdvancedDay on a first sighting blocks Learn from advancing on the same day.
        // For example, a first Observe on day 4 gives level 1, and a Learn later on day 4 leaves
        // the level at 1. Observe never increments encounters.
        var firstSighting = value.level <= 0;
        value.level = Math.Max(1, value.level);
        value.lastSeenDay = Math.Max(1, day);
        value.lastSeenLocationId = locationId;
        if (firstSighting) value.lastAdvancedDay = Math.Max(1, day);
        return value;
    }

    public static ResidentKnowledgeRecord Learn(ResidentKnowledgeRecord? record, OfflinePopulationResident resident, int day, int? minimumLevel = null)
    {
        var value = RecordFor(record == null ? Array.Empty<ResidentKnowledgeRecord>() : [record], resident) ?? new ResidentKnowledgeRecord { residentId = resident.id, personaId = resident.persona.personaId };
        day = Math.Max(1, day);
        value.lastSeenDay = day;
        value.lastSeenLocationId = resident.locationId;
        if (value.lastAdvancedDay < day)
        {
            // The new level is the higher of level + 1 and minimumLevel, kept within 1 to 6. For
            // example, level 2 with minimumLevel 5 becomes 5, level 6 stays 6, and a fresh record
            // becomes 1.
            value.level = Math.Max(1, Math.Min(6, Math.Max(value.level + 1, minimumLevel ?? 0)));
            value.encounters++;
            value.lastAdvancedDay = day;
        }
        return value;
    }

    public static KnownResidentView View(KnowledgeCatalog catalog, PersonaCatalog personas, OfflinePopulationResident resident, ResidentKnowledgeRecord? record, string currentLocationId, ResidentRelationship? relationship = null)
    {
        // Both inputs are checked against the resident again, so a view never uses data that
        // belongs to a different persona.
        var known = record?.Normalized();
        if (known != null && !Bound(known.residentId, known.personaId, resident)) known = null;
        var relationshipState = relationship?.Normalized();
        if (relationshipState != null && !Bound(relationshipState.residentId, relationshipState.personaId, resident)) relationshipState = null;
        var earnedLevel = known?.level ?? 0;
        // A missing relationship also locks private history, because a null Label does not match
        // "Trusted" or "Ally". When the lock applies, the effective level drops to 5.
        var lockPrivateHistory = earnedLevel >= 6 && relationshipState?.Label is not ("Trusted" or "Ally");
        var level = lockPrivateHistory ? 5 : earnedLevel;
        var snapshot = PersonaRules.Knowledge(personas, resident.persona, level);
        // Gives a zero-padded serial for anonymous labels. For example, slot 7 becomes "007" and
        // produces "Unknown resident 007" at level 0.
        var serial = resident.slot.ToString("D3", CultureInfo.InvariantCulture);
        var roleHistory = RoleHistory(catalog, resident);
        return new KnownResidentView
        {
            id = resident.id,
            slot = resident.slot,
            label = level >= 2 ? resident.displayName : level >= 1 ? "Recognized " + resident.role.ToLowerInvariant() + " " + serial : "Unknown resident " + serial,
            roleLabel = level >= 1 ? resident.role : null,
            occupation = level >= 3 ? resident.occupation : null,
            status = level >= 3 ? resident.status : null,
            trait = snapshot.traits.FirstOrDefault()?.title.ToLowerInvariant(),
            knowledgeLevel = level,
            knowledgeLabel = Labels[level],
            encounters = known?.encounters ?? 0,
            lastSeenDay = known?.lastSeenDay ?? 0,
            lastSeenLocationId = level >= 2 && !string.IsNullOrWhiteSpace(known?.lastSeenLocationId) ? known?.lastSeenLocationId : null,
            nearby = resident.locationId == currentLocationId,
            personaId = level >= 1 ? resident.persona.personaId : null,
            personalitySummary = level >= 1 ? snapshot.summary : null,
            originSummary = snapshot.origin?.publicSummary,
            traitDetails = snapshot.traits.Select(t => t.title + ": " + t.description).ToArray(),
            motivationDetails = snapshot.motivations.Select(t => t.title + ": " + t.description).ToArray(),
            quirkDetails = snapshot.quirks.Select(t => t.title + ": " + t.description).ToArray(),
            lifeEventDetails = snapshot.lifeEvents.Select(e => string.Join(" — ", new[] { e.headline, e.publicSummary, e.privateMeaning }.Where(v => !string.IsNullOrWhiteSpace(v)))).Concat(!lockPrivateHistory && level >= 6 ? roleHistory.details : []).ToArray(),
            backstoryThroughLine = snapshot.backstoryThroughLine,
            earnedKnowledgeLevel = earnedLevel,
            privateHistoryLocked = lockPrivateHistory,
            privateHistoryRequirement = lockPrivateHistory
                ? "Private history requires a Trusted or Ally relationship. Knowledge alone is not consent."
                : null,
            roleHistorySummary = level >= 5 ? roleHistory.summary : null,
            roleHistoryDetails = !lockPrivateHistory && level >= 6 ? roleHistory.details : []
        };
    }

    /// <summary>
    /// Picks values from the catalog deterministically by hashing the persona id with a fixed key.
    /// The same persona therefore always gets the same history, whatever its slot or resident id.
    /// </summary>
    static (string summary, string[] details) RoleHistory(KnowledgeCatalog c, OfflinePopulationResident resident)
    {
        int Index(string key, int count)
        {
            // If the remainder is negative, adding count brings it back into the range 0 to count
            // - 1.
            var value = unchecked((int)(PersonaRules.Hash(resident.persona.personaId + "|" + key) % count));
            return value < 0 ? value + count : value;
        }
        var experiences = resident.role == "Officer" ? c.officerExperiences : c.inmateExperiences;
        var first = Index("role-history|first", experiences.Length);
        var second = Index("role-history|second", experiences.Length);
        // Moving the second index forward by one makes sure two different experiences are picked
        // when the array has more than one entry.
        if (first == second) second = (second + 1) % experiences.Length;
        // Gives a length of service from 1 to 24 years.
        var years = 1 + Index("service-years", 24);
        var summary = resident.role == "Officer"
            ? "Staff career: " + years + " year" + (years == 1 ? "" : "s") + " of service; current assignment " + resident.occupation + "."
            : "Custody file: " + c.custodyLabels[Index("custody", c.custodyLabels.Length)] + "; current assignment " + resident.occupation + ".";
        return (summary, [experiences[first], experiences[second]]);
    }

    public static KnownResidentView[] KnownViews(KnowledgeCatalog catalog, PersonaCatalog personas, OfflinePopulationResident[] residents, ResidentKnowledgeRecord[] records, string currentLocationId, string? query, ResidentRelationship[] relationships)
    {
        // Matching ignores case because both the query and the searchable text are lowercased. A
        // blank or null query matches every view.
        var search = (query ?? "").Trim().ToLowerInvariant();
        // Only residents with a record that passes RecordFor appear in the list. For each
        // resident, the first relationship with a matching resident id is used, and View checks it
        // again.
        return residents.Select(r => new { resident = r, known = RecordFor(records, r) }).Where(v => v.known != null)
            .Select(v => View(catalog, personas, v.resident, v.known, currentLocationId, relationships.FirstOrDefault(r => r.residentId == v.resident.id)))
            .Where(v => search == "" || Searchable(v).Contains(search))
            .OrderByDescending(v => v.nearby).ThenByDescending(v => v.knowledgeLevel).ThenBy(v => v.label, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Fields that are null, which are the ones a view hides below its level, are skipped. A query
    /// can therefore only match text the player is already allowed to see.
    /// </summary>
    static string Searchable(KnownResidentView v) => string.Join(" ", new[] { v.label, v.roleLabel, v.occupation, v.status, v.trait, v.knowledgeLabel, v.personalitySummary, v.originSummary, string.Join(" ", v.traitDetails), string.Join(" ", v.motivationDetails), string.Join(" ", v.quirkDetails), string.Join(" ", v.lifeEventDetails), v.backstoryThroughLine, v.roleHistorySummary, string.Join(" ", v.roleHistoryDetails) }.Where(s => s != null))
        .ToLowerInvariant();
}
