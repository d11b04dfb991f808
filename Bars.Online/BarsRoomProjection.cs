/*
 * Holds the room simulation's state in plain fields: where the player and residents stand,
 * journeys under way, recent and live incidents, and the unparsed JSON kept next to the typed
 * values.
 */
using System.Linq;

namespace Bars.Online;

public sealed class BarsRoomPoint { public float x; public float y; }

public sealed class BarsRoomPosition
{
    public string residentId;
    public string activity;
    public float x;
    public float y;
    public long? updatedAt;
}

public sealed class BarsRoomJourneyPoint
{
    /// <summary>
    /// A share of the journey between 0 and 1 when read by BarsRoomIncidentReader.Walk, whose
    /// coordinates stay inside 0.05..0.95.
    /// </summary>
    public float fraction;
    public float x;
    public float y;
}

public sealed class BarsRoomJourney
{
    public string id;
    public string residentId;
    public string targetResidentId;
    public BarsRoomPoint from;
    public BarsRoomPoint to;
    public BarsRoomJourneyPoint[] path;
    public long startedAt;
    public long arrivesAt;
    public long durationMillis;
}

public sealed class BarsRoomSimulation
{
    public string locationId;
    public string rule;
    public string reactionRule;
    public int revision;
    public int tension;
    public int reactionWindowSeconds;
    public BarsRoomPosition yourPosition;
    public BarsRoomPosition[] residentPositions;
    public BarsRoomJourney[] activeJourneys;
    /// <summary>
    /// The unparsed simulation JSON, kept beside the typed fields.
    /// </summary>
    public BarsJsonValue raw;
    public BarsRoomEvent[] recentEvents;
    public BarsRoomLiveEvent liveEvent;
}
