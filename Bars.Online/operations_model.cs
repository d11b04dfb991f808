/*
 * Reads the operations JSON into a BarsOperationsState holding organization resources, target
 * options, history, green lights, the protected credit floor and the current room. State is the
 * single entry point. It calls Avatar for target and history avatars and uses NullableText to turn
 * explicit nulls and blank text into null. Initializers on the state class keep its arrays and
 * room non-null when it is built directly.
 */
using System;

namespace Bars.Online
{
    public sealed class BarsAvatar
    {
        public string playerId;
        public string displayName;
        public string source;
        public string palette;
        public string textureUrl;
    }

    /// <summary>
    /// Null on the state when the JSON has no yourOrganizationResources object.
    /// </summary>
    public sealed class BarsOrganizationResources
    {
        public int influence;
        public int reputation;
        public int treasuryCredits;
        public int energy;
    }

    public sealed class BarsOperationTarget
    {
        public string playerId;
        public string profileId;
        public string displayName;
        public string role;
        public string organizationId;
        public string organizationName;
        public string locationId;
        public string locationName;
        public bool online;
        public bool nearby;
        public BarsAvatar avatar;
    }

    public sealed class BarsOperationHistory
    {
        public string id;
        public string type;
        public string summary;
        public bool success;
        public string createdAt;
        public string locationName;
        public BarsAvatar[] avatars = Array.Empty<BarsAvatar>();
        /// <summary>
        /// State passes 0 as the default here, unlike the default of 1 used for counts in operation
        /// results.
        /// </summary>
        public int attackerCount;
        public int defenderCount;
    }

    public sealed class BarsGreenLight
    {
        public string id;
        public string organizationId;
        public string targetPlayerId;
        public string targetName;
        public int rewardCredits;
        public string reason;
        /// <summary>
        /// State passes active as the default status.
        /// </summary>
        public string status;
        public string createdAt;
        public bool postedByYourOrganization;
    }

    public sealed class BarsOperationRoom
    {
        public string locationId;
        public string locationName;
        public string locationType;
        public int humanResidents;
        public int nearbyOrganizationMembers;
        public bool gangJumpAvailable;
    }

    /// <summary>
    /// Initializers give empty arrays, a floor of 25 and an empty room, so only resources can be
    /// null on a state built without State.
    /// </summary>
    public sealed class BarsOperationsState
    {
        public BarsOrganizationResources resources;
        public BarsOperationTarget[] targets = Array.Empty<BarsOperationTarget>();
        public BarsOperationHistory[] history = Array.Empty<BarsOperationHistory>();
        public BarsGreenLight[] greenLights = Array.Empty<BarsGreenLight>();
        /// <summary>
        /// State passes the same 25 as the default for rules.protectedCreditFloor.
        /// </summary>
        public int protectedCreditFloor = 25;
        public BarsOperationRoom room = new BarsOperationRoom();
    }

    public static class BarsOperationsReader
    {
        /// <summary>
        /// Same whitespace test as the operation reader; an empty string counts as blank.
        /// </summary>
        static bool Blank(string value) => System.Linq.Enumerable.All(value, BarsOnlineContract.KotlinWhitespace);

        /// <summary>
        /// Null for an explicit JSON null, for blank text and for a null from OptString; otherwise
        /// the text as read.
        /// </summary>
        static string NullableText(BarsJsonValue v, string key) =>
            v.IsNullMember(key) ? null : (v.OptString(key, "") is string s && !Blank(s) ? s : null);

        /// <summary>
        /// source and palette get fixed defaults, while playerId is read with String rather than
        /// OptString.
        /// </summary>
        public static BarsAvatar Avatar(BarsJsonValue v) => new BarsAvatar
        {
            playerId = v.String("playerId"),
            displayName = v.OptString("displayName", ""),
            source = v.OptString("source", "procedural"),
            palette = v.OptString("palette", "#B78361"),
            textureUrl = NullableText(v, "textureUrl"),
        };

        /// <summary>
        /// targetOptions and history are read with Array, and rules with Object. greenLights,
        /// yourOrganizationResources and room use the Opt forms and have fallbacks: an empty array,
        /// null resources, and a fresh room with null text, zero counts and no gang jump.
        /// </summary>
        public static BarsOperationsState State(BarsJsonValue operations)
        {
            var resources = operations.OptObject("yourOrganizationResources");
            var room = operations.OptObject("room");
            var greenLightsArray = operations.OptArray("greenLights");
            return new BarsOperationsState
            {
                resources = resources == null ? null : new BarsOrganizationResources
                {
                    influence = resources.Int("influence"),
                    reputation = resources.Int("reputation"),
                    treasuryCredits = resources.Int("treasuryCredits"),
                    energy = resources.Int("energy"),
                },
                targets = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(operations.Array("targetOptions").Items,
                    t => new BarsOperationTarget
                    {
                        playerId = t.String("playerId"),
                        profileId = NullableText(t, "profileId"),
                        displayName = t.String("displayName"),
                        role = t.OptString("role", ""),
                        organizationId = NullableText(t, "organizationId"),
                        organizationName = NullableText(t, "organizationName"),
                        online = t.OptBoolean("online", false),
                        nearby = t.OptBoolean("nearby", false),
                        locationId = NullableText(t, "locationId"),
                        locationName = NullableText(t, "locationName"),
                        avatar = Avatar(t.Object("avatar")),
                    })),
                history = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(operations.Array("history").Items,
                    h => new BarsOperationHistory
                    {
                        id = h.String("id"),
                        type = h.String("type"),
                        summary = h.String("summary"),
                        success = h.Boolean("success"),
                        createdAt = h.String("createdAt"),
                        avatars = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                            h.Array("avatars").Items,
                            new Func<BarsJsonValue, BarsAvatar>(Avatar))),
                        attackerCount = h.OptInt("attackerCount", 0),
                        defenderCount = h.OptInt("defenderCount", 0),
                        locationName = NullableText(h, "locationName"),
                    })),
                greenLights = greenLightsArray == null ? Array.Empty<BarsGreenLight>()
                    : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                    greenLightsArray.Items,
                    g => new BarsGreenLight
                    {
                        id = g.String("id"),
                        organizationId = g.String("organizationId"),
                        targetPlayerId = g.String("targetPlayerId"),
                        targetName = g.String("targetName"),
                        rewardCredits = g.Int("rewardCredits"),
                        reason = g.String("reason"),
                        status = g.OptString("status", "active"),
                        createdAt = g.OptString("createdAt", ""),
                        postedByYourOrganization = g.OptBoolean("postedByYourOrganization", false),
                    })),
                protectedCreditFloor = operations.Object("rules").OptInt("protectedCreditFloor", 25),
                room = room == null ? new BarsOperationRoom() : new BarsOperationRoom
                {
                    locationId = NullableText(room, "locationId"),
                    locationName = NullableText(room, "locationName"),
                    locationType = NullableText(room, "locationType"),
                    humanResidents = room.OptInt("humanResidents", 0),
                    nearbyOrganizationMembers = room.OptInt("nearbyOrganizationMembers", 0),
                    gangJumpAvailable = room.OptBoolean("gangJumpAvailable", false),
                },
            };
        }
    }
}
