/*
 * Plain data carriers for moving between locations: a selectable route option, a location with its
 * map grid cell and connected location ids, and the result of a trip with its optional patrol
 * stop.
 */
namespace Bars.Online;

public sealed class BarsMovementOption
{
    public string routeToken;
    public string locationId;
    public string name;
    public string shortName;
    public string zone;
    public string type;
    public string security;
    public string favoredAxis;
    public bool discovered;
    public int travelMinutes;
}

public sealed class BarsLocation
{
    public string id;
    public string name;
    public string shortName;
    public string zone;
    public string zoneId;
    public string type;
    public string security;
    public string favoredAxis;
    public int travelMinutes;
    /// <summary>
    /// mapColumn and mapRow give the location's cell on the map grid.
    /// </summary>
    public int mapColumn;
    public int mapRow;
    public string[] connectedLocationIds;
}

public sealed class BarsTravelResolution
{
    public BarsLiveGameSummary game;
    public string patrolStopLocationId;
    public string patrolStopLocationName;
    public string overheardRumor;
    /// <summary>
    /// Marks whether the patrol stop id and name fields describe a stop.
    /// </summary>
    public bool hasPatrolStop;
    public bool routeCompleted;
    public bool commendation;
}
