/*
 * Turns parsed JSON from the online room simulation into plain objects describing room incidents,
 * the reactions a player can choose, receipts for chosen reactions and receipts for walks across
 * the room. The public readers build on each other: Walk and LiveEvent both run Event to normalize
 * shared incident fields, LiveEvent hands its yourReaction object to Receipt, and Receipt hands
 * its enforcement object to Enforcement. Each reader replaces missing or malformed members with
 * fixed fallbacks, clamps numbers into ranges and drops array entries that lack a usable
 * identifier, so sparse input still yields filled objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bars.Gameplay;

namespace Bars.Online;

/// <summary>
/// One resident's move during an incident; Event only builds one when residentId is non-blank and
/// both from and to objects exist, so from and to are always set on movements it returns.
/// </summary>
public sealed class BarsRoomActorMovement
{
    public string residentId;
    public string activity;
    public BarsRoomPoint from;
    public BarsRoomPoint to;
}

public sealed class BarsRoomStaffResponse
{
    public string mode;
    public string label;
    public string outcome;
    public string summary;
    public bool officerPresent;
    public bool observed;
}

public sealed class BarsRoomReactionRecord
{
    public string residentId;
    public string reactionId;
    public string label;
    public string summary;
    public bool? success;
    public bool automatic;
    public long at;
}

/// <summary>
/// Incident effects as read by Event; before and after are each clamped to 0..10 and the delta to
/// -10..10 on their own, so after need not equal before plus delta, e.g. before 9, delta 4, after
/// 13 are read as 9, 4, 10.
/// </summary>
public sealed class BarsRoomEventConsequences
{
    public bool playerAffected;
    public bool playerVitalsChanged;
    public int roomTensionBefore;
    public int roomTensionDelta;
    public int roomTensionAfter;
    public RoomParticipantStatus[] participantStatuses;
    public BarsRoomActorMovement[] actorMovements;
    /// <summary>
    /// Null when the incident has no staffResponse object; otherwise mode and outcome fall back to
    /// "NONE" and "NO_RESPONSE".
    /// </summary>
    public BarsRoomStaffResponse staffResponse;
    public BarsRoomReactionRecord[] reactions;
}

public sealed class BarsRoomEvent
{
    public string id;
    public int roomRevision;
    public string type;
    public string severity;
    public string summary;
    public long occurredAt;
    /// <summary>
    /// Falls back to occurredAt when the JSON omits it, so a missing deadline equals the occurrence
    /// time.
    /// </summary>
    public long reactionDeadlineAt;
    public bool targetedAtYou;
    public string targetSummary;
    public string[] reasons;
    public BarsRoomEventConsequences consequences;
}

public sealed class BarsRoomReactionOption
{
    public string id;
    public string label;
    public string risk;
    public string category;
    public string description;
    public int staminaCost;
    public bool enabled;
    public string disabledReason;
}

/// <summary>
/// Fields shared with BarsRoomEvent are copied from Event's result for the same JSON entry, while
/// participants come from the entry's own "participants" array rather than the consequence
/// statuses.
/// </summary>
public sealed class BarsRoomLiveEvent
{
    public string id;
    public int roomRevision;
    public string type;
    public string severity;
    public string headline;
    public string summary;
    public long occurredAt;
    public long reactionDeadlineAt;
    public bool live;
    public int secondsRemaining;
    public bool targetedAtYou;
    public string[] reasons;
    public RoomParticipantStatus[] participants;
    /// <summary>
    /// Set only when the JSON carries a yourReaction object, which Receipt parses.
    /// </summary>
    public BarsRoomReactionReceipt yourReaction;
    public BarsRoomReactionOption[] options;
    public BarsRoomReactionRecord[] reactions;
}

public sealed class BarsRoomRelationshipDelta
{
    public string residentId;
    public int affinity;
    public int trust;
    public int tension;
    public int fear;
    public int respect;
    public int debt;
}

public sealed class BarsRoomReactionChange
{
    public string label;
    public int? delta;
    public string detail;
    public bool positiveIsGood;
}

public sealed class BarsPropertyEnforcement
{
    public string id;
    public string actionType;
    public bool searched;
    public bool found;
    public string confiscatedItemId;
    public string confiscatedItemName;
    public int confiscatedQuantity;
    public string summary;
    public bool duplicate;
    public string createdAt;
}

public sealed class BarsRoomReactionReceipt
{
    public string id;
    public string reactionId;
    public string label;
    public string risk;
    public string category;
    public bool? success;
    public int? chance;
    public int? roll;
    public string summary;
    /// <summary>
    /// The five deltas below are read from the nested vitals and meters objects; when either is
    /// absent Receipt reads from an empty object, so the deltas take OptInt's value for a missing
    /// key.
    /// </summary>
    public int healthDelta;
    public int staminaDelta;
    public int disciplineDelta;
    public int heatDelta;
    public int integrityDelta;
    public int xp;
    public int knowledgeGainCount;
    public BarsRoomRelationshipDelta[] relationshipDeltas;
    public string rumorKind;
    public string dutyLabel;
    public int dutyPoints;
    public bool misconductObserved;
    public int gangStandingDelta;
    public string staffOutcomeOverride;
    public int roomTensionDelta;
    public bool searchRequested;
    public BarsRoomReactionChange[] changes;
    public bool automatic;
    public bool duplicate;
    public bool hospitalized;
    public bool commendation;
    public int completedObligations;
    /// <summary>
    /// Counts every item in the witnesses array, while witnessTexts keeps only object entries with
    /// non-blank text, so the count can exceed the number of texts.
    /// </summary>
    public int witnessCount;
    public string witnessConduct;
    public string[] witnessTexts;
    public BarsPropertyEnforcement enforcement;
}

public sealed class BarsRoomJourneyMoment
{
    /// <summary>
    /// Clamped to 0..1 by Walk.
    /// </summary>
    public float fraction;
    public string title;
    public string summary;
}

public sealed class BarsRoomWalkReceipt
{
    public string id;
    public string locationId;
    public string targetResidentId;
    public bool duplicate;
    public bool arrived;
    public int gameVersion;
    public int roomRevision;
    public BarsRoomPoint from;
    public BarsRoomPoint to;
    public float distance;
    public long startedAt;
    public long arrivesAt;
    public long durationMillis;
    public BarsRoomJourneyPoint[] path;
    public BarsRoomJourneyMoment[] liveMoments;
    public BarsRoomEvent @event;
}

public sealed class BarsRoomWalkResolution
{
    public BarsRoomWalkReceipt walk;
    public BarsLiveGameSummary game;
}

public sealed class BarsRoomReactionResolution
{
    public BarsRoomReactionReceipt reaction;
    public BarsLiveGameSummary game;
}

public static partial class BarsRoomIncidentReader
{
    /// <summary>
    /// Yields the fallback unless the key exists, holds a JSON number and its text parses under the
    /// invariant culture, so a quoted number or one written with a decimal comma never becomes a
    /// value.
    /// </summary>
    private static double OptDouble(BarsJsonValue json, string key, double fallback) =>
        json.TryGet(key, out var value) && value.kind == BarsJsonKind.Number &&
        double.TryParse(value.NumberText, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number
            : fallback;
    /// <summary>
    /// Tries the whole-number reading first and only when AsLong yields null parses the text as a
    /// double and truncates toward zero, e.g. 12.9 gives 12 and -3.7 gives -3; a missing or
    /// non-number member gives the fallback.
    /// </summary>
    private static long OptLong(BarsJsonValue json, string key, long fallback)
    {
        if (!json.TryGet(key, out var value) || value.kind != BarsJsonKind.Number) return fallback;
        var whole = value.AsLong();
        return whole ?? (double.TryParse(
            value.NumberText,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var number) ? (long)Math.Truncate(number) : fallback);
    }
    private static int Clamp(int value, int low, int high) => Math.Min(high, Math.Max(low, value));
    private static float Clamp(float value, float low, float high) => Math.Min(high, Math.Max(low, value));
    /// <summary>
    /// Defaults a coordinate to 0.5 and keeps it inside 0.05..0.95, e.g. x 1.2 becomes 0.95 and a
    /// missing x becomes 0.5, so points never reach 0 or 1.
    /// </summary>
    private static float Coordinate(BarsJsonValue json, string key) => Clamp((float)OptDouble(json, key, .5d), .05f, .95f);
    /// <summary>
    /// An empty string counts as blank because All is true for an empty sequence.
    /// </summary>
    private static bool Blank(string value) => value.All(char.IsWhiteSpace);
    /// <summary>
    /// A null array yields an empty sequence, and non-object items are skipped without notice.
    /// </summary>
    private static IEnumerable<BarsJsonValue> Objects(BarsJsonValue array) => array?.Items.Where(item => item.kind == BarsJsonKind.Object) ?? Enumerable.Empty<BarsJsonValue>();
    /// <summary>
    /// These three map an explicit JSON null to C# null; otherwise the usual Opt accessor decides
    /// the value, and NullableText also passes the text through BlankToNull.
    /// </summary>
    private static bool? NullableBoolean(BarsJsonValue json, string key) => json.IsNullMember(key) ? null : json.OptBoolean(key);
    private static int? NullableInt(BarsJsonValue json, string key) => json.IsNullMember(key) ? null : json.OptInt(key);
    private static string NullableText(BarsJsonValue json, string key) => json.IsNullMember(key) ? null : BarsOperationReader.BlankToNull(json.OptString(key));
    private static BarsRoomPoint Point(BarsJsonValue json) => new BarsRoomPoint { x = Coordinate(json, "x"), y = Coordinate(json, "y") };
    /// <summary>
    /// Entries without a non-blank residentId are dropped; status is copied as read.
    /// </summary>
    private static RoomParticipantStatus[] Statuses(BarsJsonValue array) =>
        Objects(array).Where(entry => !Blank(entry.OptString("residentId")))
            .Select(entry => new RoomParticipantStatus { residentId = entry.OptString("residentId"), status = entry.OptString("status") }).ToArray();
    /// <summary>
    /// Same residentId filter as Statuses; a missing or non-numeric at becomes 0.
    /// </summary>
    private static BarsRoomReactionRecord[] Records(BarsJsonValue array) =>
        Objects(array).Where(entry => !Blank(entry.OptString("residentId")))
            .Select(entry => new BarsRoomReactionRecord
            {
                residentId = entry.OptString("residentId"), reactionId = entry.OptString("reactionId"), label = entry.OptString("label"),
                success = NullableBoolean(entry, "success"), summary = entry.OptString("summary"), automatic = entry.OptBoolean("automatic"), at = OptLong(entry, "at", 0)
            }).ToArray();
    /// <summary>
    /// Non-string items are first mapped to an empty string so the blank filter removes them
    /// together with whitespace-only strings; a null array gives an empty array.
    /// </summary>
    private static string[] Strings(BarsJsonValue array) => array?.Items
        .Select(item => item.kind == BarsJsonKind.String ? item.AsString() : "")
        .Where(text => !Blank(text)).ToArray() ?? Array.Empty<string>();

    /// <summary>
    /// Normalizes one incident: type falls back to "room-movement", severity to "CALM", and a
    /// negative roomRevision is raised to 0.
    /// </summary>
    public static BarsRoomEvent Event(BarsJsonValue entry)
    {
        // A missing consequences object is replaced with a parsed empty object, so every
        // consequence lookup below runs against it instead of null and all nested values take
        // their fallbacks.
        var consequences = entry.OptObject("consequences") ?? BarsBoundedJson.Parse("{}", new BarsJsonLimits());
        var occurredAt = OptLong(entry, "occurredAt", 0);
        var staff = consequences.OptObject("staffResponse");
        return new BarsRoomEvent
        {
            id = entry.OptString("id"), roomRevision = Math.Max(0, entry.OptInt("roomRevision")), type = entry.OptString("type", "room-movement"),
            severity = entry.OptString("severity", "CALM"), summary = entry.OptString("summary"), occurredAt = occurredAt,
            reactionDeadlineAt = OptLong(entry, "reactionDeadlineAt", occurredAt), targetedAtYou = entry.OptBoolean("targetedAtYou"),
            targetSummary = NullableText(entry, "targetSummary"), reasons = Strings(entry.OptArray("reasons")),
            consequences = new BarsRoomEventConsequences
            {
                playerAffected = consequences.OptBoolean("playerAffected"), playerVitalsChanged = consequences.OptBoolean("playerVitalsChanged"),
                roomTensionBefore = Clamp(consequences.OptInt("roomTensionBefore"), 0, 10), roomTensionDelta = Clamp(consequences.OptInt("roomTensionDelta"), -10, 10),
                roomTensionAfter = Clamp(consequences.OptInt("roomTensionAfter"), 0, 10),
                participantStatuses = Statuses(consequences.OptArray("participantStatuses")),
                actorMovements = Objects(consequences.OptArray("actorMovements")).Where(e => !Blank(e.OptString("residentId")) && e.OptObject("from") != null && e.OptObject("to") != null)
                    .Select(e => new BarsRoomActorMovement { residentId = e.OptString("residentId"), from = Point(e.OptObject("from")), to = Point(e.OptObject("to")), activity = e.OptString("activity") }).ToArray(),
                staffResponse = staff == null ? null : new BarsRoomStaffResponse
                {
                    mode = staff.OptString("mode", "NONE"), label = staff.OptString("label"), officerPresent = staff.OptBoolean("officerPresent"),
                    observed = staff.OptBoolean("observed"), outcome = staff.OptString("outcome", "NO_RESPONSE"), summary = staff.OptString("summary")
                },
                reactions = Records(consequences.OptArray("reactions"))
            }
        };
    }

    /// <summary>
    /// Options without a non-blank id are dropped; label falls back to the id, risk to "LOW",
    /// category to "SAFETY", and a negative staminaCost becomes 0.
    /// </summary>
    public static BarsRoomReactionOption[] Options(BarsJsonValue array) => Objects(array).Where(e => !Blank(e.OptString("id"))).Select(e =>
        new BarsRoomReactionOption
        {
            id = e.OptString("id"), label = e.OptString("label", e.OptString("id")), risk = e.OptString("risk", "LOW"), category = e.OptString("category", "SAFETY"),
            description = e.OptString("description"), staminaCost = Math.Max(0, e.OptInt("staminaCost")), enabled = e.OptBoolean("enabled"),
            disabledReason = NullableText(e, "disabledReason")
        }).ToArray();

    /// <summary>
    /// Returns null for a null entry; otherwise runs Event on the same entry so id, revision, type,
    /// severity, timestamps, targeting and reasons share its defaults, adds the headline fallback
    /// "ROOM CHANGES" and floors secondsRemaining at 0.
    /// </summary>
    public static BarsRoomLiveEvent LiveEvent(BarsJsonValue entry)
    {
        if (entry == null) return null;
        var normal = Event(entry);
        return new BarsRoomLiveEvent
        {
            id = normal.id, roomRevision = normal.roomRevision, type = normal.type, severity = normal.severity,
            headline = entry.OptString("headline", "ROOM CHANGES"), summary = entry.OptString("summary", normal.summary),
            occurredAt = normal.occurredAt, reactionDeadlineAt = normal.reactionDeadlineAt, live = entry.OptBoolean("live"),
            secondsRemaining = Math.Max(0, entry.OptInt("secondsRemaining")), targetedAtYou = normal.targetedAtYou,
            reasons = normal.reasons, participants = Statuses(entry.OptArray("participants")),
            yourReaction = entry.OptObject("yourReaction") is { } receipt ? Receipt(receipt) : null,
            options = Options(entry.OptArray("options")), reactions = normal.consequences.reactions
        };
    }
    /// <summary>
    /// A null simulation or a missing recentEvents array gives an empty array, because the null
    /// passes into Objects.
    /// </summary>
    public static BarsRoomEvent[] RecentEvents(BarsJsonValue simulation) => Objects(simulation?.OptArray("recentEvents")).Select(Event).ToArray();

    public static BarsRoomReactionReceipt Receipt(BarsJsonValue value)
    {
        var empty = BarsBoundedJson.Parse("{}", new BarsJsonLimits());
        var vitals = value.OptObject("vitals") ?? empty;
        var meters = value.OptObject("meters") ?? empty;
        var duty = value.OptObject("duty");
        var witnesses = value.OptArray("witnesses");
        var enforcement = value.OptObject("enforcement");
        var receipt = new BarsRoomReactionReceipt
        {
            id = value.OptString("id"), reactionId = value.OptString("reactionId"), label = value.OptString("label"),
            risk = value.OptString("risk", "LOW"), category = value.OptString("category", "SAFETY"), success = NullableBoolean(value, "success"),
            chance = NullableInt(value, "chance"), roll = NullableInt(value, "roll"), summary = value.OptString("summary"),
            healthDelta = vitals.OptInt("health"), staminaDelta = vitals.OptInt("stamina"), disciplineDelta = vitals.OptInt("discipline"),
            heatDelta = meters.OptInt("heat"), integrityDelta = meters.OptInt("integrity"), xp = value.OptInt("xp"),
            relationshipDeltas = Objects(value.OptArray("relationshipDeltas")).Where(e => !Blank(e.OptString("residentId")))
                .Select(e => new BarsRoomRelationshipDelta { residentId = e.OptString("residentId"), affinity = e.OptInt("affinity"), trust = e.OptInt("trust"), tension = e.OptInt("tension"), fear = e.OptInt("fear"), respect = e.OptInt("respect"), debt = e.OptInt("debt") }).ToArray()
        };
        // Counts every element of knowledgeGains whatever its kind; an absent array counts as 0.
        receipt.knowledgeGainCount = value.OptArray("knowledgeGains")?.Count ?? 0;
        var rumor = value.OptObject("rumor");
        receipt.rumorKind = rumor == null ? null : BarsOperationReader.BlankToNull(rumor.OptString("kind"));
        receipt.dutyLabel = duty == null ? null : BarsOperationReader.BlankToNull(duty.OptString("label"));
        receipt.dutyPoints = duty?.OptInt("points") ?? 0;
        // Only checks that a misconduct object exists; its contents are not read.
        receipt.misconductObserved = value.OptObject("misconduct") != null;
        receipt.gangStandingDelta = value.OptInt("gangStandingDelta");
        var staffOverride = value.OptObject("staffResponseOverride");
        receipt.staffOutcomeOverride = staffOverride == null ? null : BarsOperationReader.BlankToNull(staffOverride.OptString("outcome"));
        receipt.roomTensionDelta = value.OptInt("roomTensionDelta");
        receipt.searchRequested = value.OptBoolean("searchRequested");
        // Change entries are kept even without a label, and positiveIsGood falls back to true.
        receipt.changes = Objects(value.OptArray("changes")).Select(e =>
            new BarsRoomReactionChange
            {
                label = e.OptString("label"), delta = NullableInt(e, "delta"), detail = NullableText(e, "detail"),
                positiveIsGood = e.OptBoolean("positiveIsGood", true)
            }).ToArray();
        receipt.automatic = value.OptBoolean("automatic");
        receipt.duplicate = value.OptBoolean("duplicate");
        receipt.hospitalized = value.OptBoolean("hospitalized");
        receipt.commendation = value.OptBoolean("commendation");
        receipt.completedObligations = value.OptInt("completedObligations");
        receipt.witnessCount = witnesses?.Count ?? 0;
        receipt.witnessConduct = NullableText(value, "witnessConduct");
        receipt.witnessTexts = Objects(witnesses).Select(w => w.OptString("text")).Where(text => !Blank(text)).ToArray();
        receipt.enforcement = Enforcement(enforcement);
        return receipt;
    }

    /// <summary>
    /// Maps null to null; blank item ids, names and createdAt become null through BlankToNull, and
    /// a negative confiscatedQuantity becomes 0.
    /// </summary>
    public static BarsPropertyEnforcement Enforcement(BarsJsonValue enforcement) =>
        enforcement == null ? null : new BarsPropertyEnforcement
        {
            id = enforcement.OptString("id"), actionType = enforcement.OptString("actionType"), searched = enforcement.OptBoolean("searched"),
            found = enforcement.OptBoolean("found"), confiscatedItemId = BarsOperationReader.BlankToNull(enforcement.OptString("confiscatedItemId")),
            confiscatedItemName = BarsOperationReader.BlankToNull(enforcement.OptString("confiscatedItemName")),
            confiscatedQuantity = Math.Max(0, enforcement.OptInt("confiscatedQuantity")), summary = enforcement.OptString("summary"),
            duplicate = enforcement.OptBoolean("duplicate"), createdAt = BarsOperationReader.BlankToNull(enforcement.OptString("createdAt"))
        };

    /// <summary>
    /// Reads id, locationId and event through the String and Object accessors, unlike the Opt
    /// accessors used for every other member.
    /// </summary>
    public static BarsRoomWalkReceipt Walk(BarsJsonValue value)
    {
        // A missing from or to object is read as an empty object, giving a point at 0.5, 0.5
        // through Coordinate's defaults.
        BarsRoomPoint NamedPoint(string name) => Point(value.OptObject(name) ?? BarsBoundedJson.Parse("{}", new BarsJsonLimits()));
        var eventValue = value.Object("event");
        var path = new List<BarsRoomJourneyPoint>();
        var pathValue = value.OptArray("path");
        if (pathValue != null)
        {
            for (var index = 0; index < pathValue.Count; index++)
            {
                if (pathValue[index].kind != BarsJsonKind.Object) continue;
                // Non-object entries are skipped but still advance index, so a missing fraction
                // defaults to the entry's original array position and is then clamped to 0..1:
                // index 0 gives 0 and any later index gives 1, e.g. [{}, "x", {}] gives fractions
                // 0 and 1.
                path.Add(new BarsRoomJourneyPoint
                {
                    fraction = Clamp((float)OptDouble(pathValue[index], "fraction", index), 0f, 1f),
                    x = Coordinate(pathValue[index], "x"), y = Coordinate(pathValue[index], "y")
                });
            }
        }
        var moments = new List<BarsRoomJourneyMoment>();
        var momentsValue = value.OptArray("liveMoments");
        if (momentsValue != null)
        {
            for (var index = 0; index < momentsValue.Count; index++)
            {
                if (momentsValue[index].kind != BarsJsonKind.Object) continue;
                // Moments follow the same fraction default and clamp as path points.
                moments.Add(new BarsRoomJourneyMoment
                {
                    fraction = Clamp((float)OptDouble(momentsValue[index], "fraction", index), 0f, 1f),
                    title = momentsValue[index].OptString("title"), summary = momentsValue[index].OptString("summary")
                });
            }
        }
        var incident = Event(eventValue);
        // distance and durationMillis are floored at 0, while gameVersion and roomRevision are
        // taken as read, unlike Event's floored roomRevision.
        return new BarsRoomWalkReceipt {
            id = value.String("id"), duplicate = value.OptBoolean("duplicate"), locationId = value.String("locationId"),
            gameVersion = value.OptInt("gameVersion"), roomRevision = value.OptInt("roomRevision"),
            from = NamedPoint("from"), to = NamedPoint("to"),
            distance = Math.Max(0f, (float)OptDouble(value, "distance", 0)), startedAt = OptLong(value, "startedAt", 0),
            arrivesAt = OptLong(value, "arrivesAt", 0), durationMillis = Math.Max(0, OptLong(value, "durationMillis", 0)),
            path = path.ToArray(), liveMoments = moments.ToArray(), targetResidentId = NullableText(value, "targetResidentId"),
            arrived = value.OptBoolean("arrived"), @event = incident
        };
    }
}
