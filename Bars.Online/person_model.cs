/*
 * Plain data classes for an action offered on a person, an NPC relationship and an interaction
 * incident, with no logic or defaults of their own.
 */
namespace Bars.Online
{
    public sealed class BarsPersonAction
    {
        public string id;
        public string label;
        public string category;
        public string risk;
        public string description;
        /// <summary>
        /// Nothing here ties this to enabled, so whoever fills the object must keep the two
        /// consistent.
        /// </summary>
        public string disabledReason;
        public string operationType;
        public bool enabled;
    }

    public sealed class BarsRelationship
    {
        public string npcId;
        public string displayName;
        public string role;
        public int affinity;
        public int respect;
        public int tension;
        public int encounters;
        public int lastSeenDay;
        public string label;
        public string lastMemory;
        public string lastActionId;
        public int trust;
        public int fear;
        public int debt;
    }

    public sealed class BarsInteractionIncident
    {
        public string id;
        public string direction;
        public string actorPlayerId;
        public string actorName;
        public string targetPlayerId;
        public string targetName;
        public string counterpartPlayerId;
        public string counterpartName;
        public string locationId;
        public string locationName;
        public string actionType;
        public string actionLabel;
        public string category;
        public string risk;
        public string status;
        public string response;
        /// <summary>
        /// Has no initializer, so it is null until set, unlike the array fields of BarsExchange and
        /// BarsOperationsState, which start empty.
        /// </summary>
        public string[] responseOptions;
        public string summary;
        /// <summary>
        /// Timestamps are kept as strings, and nothing here parses them.
        /// </summary>
        public string expiresAt;
        public string respondedAt;
        public string createdAt;
        public bool canRespond;
        public bool automatic;
    }
}
