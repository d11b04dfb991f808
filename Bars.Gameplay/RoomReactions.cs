/*
 * Holds the serializable records behind reacting to a room incident: a catalog of incident types
 * and their reaction definitions, the request carrying the incident and the player's state, and
 * the outcome and result sent back. Validate checks a loaded catalog's shape, and For assumes a
 * catalog that has passed it, since it reads eventTypes with no null check. Rumors and incident
 * log entries can copy themselves, so a caller can hand out a record whose arrays it can change
 * without touching the original.
 */
namespace Bars.Gameplay;

using System;
using System.Linq;

[Serializable] public sealed class RoomReactionDefinition
{
    public string id, label, risk, category, description;
    public int staminaCost, minimumStamina;
    public bool officerOnly, inmateOnly;
}
[Serializable] public sealed class RoomReactionType
{
    public string type, headline, witnessSubject, defaultReactionId;
    public RoomReactionDefinition[] actions;
}
[Serializable] public sealed class RoomReactionCatalog
{
    public int schemaVersion;
    public string sourceVersion, contentDigest;
    public SourceDigest[] sources;
    public RoomReactionType[] eventTypes;
    /// <summary>
    /// Rejects a catalog unless it is schema 1 with a 64-character digest and exactly 10 event
    /// types. Those types must have distinct names and 40 actions in all. Any action that is null,
    /// has an empty id, is both officer-only and inmate-only, or has a negative stamina value is
    /// also rejected.
    /// </summary>
    public void Validate()
    {
        // The order of the checks matters: the length test stops on a null eventTypes before Any
        // runs, and the null-entry test runs before the name and action counts dereference each
        // entry.
        if (schemaVersion != 1 || contentDigest?.Length != 64 || eventTypes?.Length != 10 ||
            eventTypes.Any(t => t == null || t.actions == null) ||
            eventTypes.Select(t => t.type).Distinct().Count() != 10 ||
            eventTypes.Sum(t => t.actions.Length) != 40 || eventTypes.SelectMany(t => t.actions).Any(a =>
                a == null || string.IsNullOrEmpty(a.id) || a.officerOnly && a.inmateOnly ||
                a.staminaCost < 0 || a.minimumStamina < 0)) throw new ArgumentException("Unsupported reaction catalog");
    }
    /// <summary>
    /// Matches the type name exactly and returns null when no type has that name.
    /// </summary>
    public RoomReactionType For(string type) => eventTypes.FirstOrDefault(t => t.type == type);
}
[Serializable] public sealed class RoomReactionChoice
{
    public string id, label, risk, category, description, disabledReason;
    public int staminaCost;
    public bool enabled;
}
[Serializable] public sealed class ResidentIntValue { public string residentId; public int value; }
[Serializable] public sealed class ResidentTextValue { public string residentId, value; }
[Serializable] public sealed class RoomRelationshipChange
{
    public string residentId;
    public int affinity, trust, tension, fear, respect, debt;
}

/// One change a reaction made to the room's record: a label and detail, and
/// optionally a score delta, whose positive sign is good when positiveIsGood
/// is set and bad otherwise.
[Serializable] public sealed class RoomReactionChange
{
    public string label, detail;
    public int delta;
    public bool hasDelta;
    public bool positiveIsGood = true;
}
[Serializable] public sealed class RoomRumor
{
    public string id, locationId, locationName, kind, detail, learnedVia;
    public int day, momentIndex, distortion;
    public bool aboutYou;
    public string[] participantIds;
    /// <summary>
    /// Starts as an empty array, and Copy clones it without a null check, while a null
    /// participantIds is carried over as null.
    /// </summary>
    public string[] heardIn = Array.Empty<string>();
    public RoomRumor Copy()
    {
        // MemberwiseClone copies every field shallowly, so the arrays are cloned next to keep the
        // copy's lists apart from the original's.
        var copy = (RoomRumor)MemberwiseClone();
        copy.participantIds = participantIds == null ? null : (string[])participantIds.Clone();
        copy.heardIn = (string[])heardIn.Clone();
        return copy;
    }
}

[Serializable] public sealed class RoomIncidentLogEntry
{
    public string id, locationId, locationName, type, severity, label, detail, staffOutcome;
    public int day, momentIndex;
    public string[] participantIds;
    public RoomIncidentLogEntry Copy()
    {
        var copy = (RoomIncidentLogEntry)MemberwiseClone();
        copy.participantIds = participantIds == null ? null : (string[])participantIds.Clone();
        return copy;
    }
}

[Serializable] public sealed class RoomWitnessEffect
{
    public string residentId, memory, text;
    public RoomRelationshipChange change;
}

public sealed class RoomReactionRequest
{
    public RoomSimulationEvent incident;
    public string reactionId, role, seed;
    public CareerMeters stats;
    public ShiftProgress progress;
    public CareerVitals vitals;
    public bool equippedWeapon, organizationActive, officerPresent, observed, blocked;
    public long nowMillis;
    public string blockReason = "";
    public string locationId = "";
    /// <summary>
    /// The resident and relationship arrays start empty rather than null, so a request built
    /// without them can still be iterated.
    /// </summary>
    public OfflinePopulationResident[] participants = Array.Empty<OfflinePopulationResident>();
    public OfflinePopulationResident[] residents = Array.Empty<OfflinePopulationResident>();
    public ResidentRelationship[] relationships = Array.Empty<ResidentRelationship>();
}

[Serializable] public sealed class RoomReactionOutcome
{
    public string reactionId, label, risk, summary, dutyLabel, staffOutcomeOverride;
    public bool hasResponse, success, hasRumor, dutyCompleted, misconduct, searchRequested;
    public int roll, chance = -1, healthDelta, staminaDelta, disciplineDelta, heatDelta, integrityDelta,
        respectDelta, xp, credits, dutyPoints, standingDelta, roomTensionDelta;
    /// <summary>
    /// Every list in an outcome starts empty, so a reaction that changes nothing reports zero
    /// entries rather than null.
    /// </summary>
    public RoomRelationshipChange[] relationshipChanges = Array.Empty<RoomRelationshipChange>();
    public ResidentIntValue[] knowledgeGains = Array.Empty<ResidentIntValue>(),
        npcInjuries = Array.Empty<ResidentIntValue>();
    public ResidentTextValue[] participantStatuses = Array.Empty<ResidentTextValue>();
    public RoomReactionChange[] changes = Array.Empty<RoomReactionChange>();
    public RoomWitnessEffect[] witnesses = Array.Empty<RoomWitnessEffect>();
    public RoomRumor rumor;
}

[Serializable] public sealed class RoomReactionResult
{
    public bool ok;
    public string code, message;
    public RoomReactionOutcome outcome;
}

[Serializable] public sealed class RoomEventEffects
{
    public bool hasRumor, hasLog;
    public RoomRumor rumor;
    public RoomIncidentLogEntry log;
}
