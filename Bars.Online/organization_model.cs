/*
 * Reads the organization part of a world JSON object into plain data classes for the client. State
 * is the entry point. It reads the founder fields and an optional yourOrganization object, then
 * fills each optional list through Objects. Rank and Summary parse both the world-level lists and
 * the player's own organization. Required members go through String, Int, Boolean and Array.
 * Optional ones use the Opt forms with defaults, so an absent leadership or youAreMember reads as
 * false.
 */
using System;
using System.Linq;

namespace Bars.Online
{
    /// <summary>
    /// One step of a rank track, built only by Rank. It is used both for the world-level
    /// organizationRankTrack and for the track inside the player's own organization.
    /// </summary>
    public sealed class BarsOrganizationRank
    {
        public int index;
        public int minimumCareerLevel;
        public string name;
        public bool leadership;
        public bool topRank;
    }

    public sealed class BarsOrganizationSummary
    {
        public string id;
        public string name;
        public string type;
        public string ownerPlayerId;
        public string ownerName;
        public int memberCount;
        public bool youAreMember;
    }

    /// <summary>
    /// Built only inside State, from the members array of yourOrganization. Every field comes from
    /// a required member, with no Opt defaults.
    /// </summary>
    public sealed class BarsOrganizationMember
    {
        public string playerId;
        public string displayName;
        public string formalRank;
        public string organizationRank;
        public int level;
        public int rankIndex;
        public bool you;
        public bool owner;
    }

    public sealed class BarsYourOrganization
    {
        public BarsOrganizationSummary summary;
        public string yourRank;
        public BarsOrganizationMember[] members = Array.Empty<BarsOrganizationMember>();
        public BarsOrganizationRank[] rankTrack = Array.Empty<BarsOrganizationRank>();
    }

    public sealed class BarsOrganizationInvite
    {
        public string id;
        public string organizationId;
        public string organizationName;
        public string organizationType;
        public string senderName;
    }

    public sealed class BarsRecruitablePlayer
    {
        public string playerId;
        public string displayName;
        public string role;
        public string formalRank;
        public int level;
        public bool online;
    }

    /// <summary>
    /// yours is null when the world has no yourOrganization object. The four arrays start empty,
    /// and State always replaces them with Objects results, which are never null.
    /// </summary>
    public sealed class BarsOrganizationState
    {
        public int founderLevel;
        public bool canFound;
        public string founderRequirement;
        public BarsYourOrganization yours;
        public BarsOrganizationRank[] rankTrack = Array.Empty<BarsOrganizationRank>();
        public BarsOrganizationSummary[] organizations = Array.Empty<BarsOrganizationSummary>();
        public BarsOrganizationInvite[] invitations = Array.Empty<BarsOrganizationInvite>();
        public BarsRecruitablePlayer[] recruitable = Array.Empty<BarsRecruitablePlayer>();
    }

    public static class BarsOrganizationReader
    {
        /// <summary>
        /// Only leadership and topRank fall back to false when absent. index, name and
        /// minimumCareerLevel are read as required members.
        /// </summary>
        static BarsOrganizationRank Rank(BarsJsonValue v) => new BarsOrganizationRank
        {
            index = v.Int("index"),
            name = v.String("name"),
            minimumCareerLevel = v.Int("minimumCareerLevel"),
            leadership = v.OptBoolean("leadership", false),
            topRank = v.OptBoolean("topRank", false),
        };

        /// <summary>
        /// Serves both the organizations list and the yourOrganization object, which carries the
        /// same id, name, type, owner and memberCount keys alongside its own yourRank and members.
        /// </summary>
        static BarsOrganizationSummary Summary(BarsJsonValue v) => new BarsOrganizationSummary
        {
            id = v.String("id"),
            name = v.String("name"),
            type = v.String("type"),
            ownerPlayerId = v.String("ownerPlayerId"),
            ownerName = v.String("ownerName"),
            memberCount = v.Int("memberCount"),
            youAreMember = v.OptBoolean("youAreMember", false),
        };

        /// <summary>
        /// Reads an optional array of objects. A missing array gives an empty result. Any element
        /// that is not an object throws invalid_member naming the array, rather than being skipped.
        /// </summary>
        static T[] Objects<T>(BarsJsonValue json, string name, Func<BarsJsonValue, T> parse)
        {
            // When the array is absent, OptArray gives null, the chain yields null and ?? supplies
            // an empty array. Select is lazy, so the object-kind check runs during ToArray, and a
            // bad element at any position stops the whole list.
            return json.OptArray(name)?.Items.Select(item =>
            {
                // Rejects strings, numbers, nulls and nested arrays alike, so parse is only ever
                // handed objects.
                if (item.kind != BarsJsonKind.Object)
                    throw new BarsJsonException("invalid_member",
                        "\"" + name + "\" must hold objects.");
                return parse(item);
            }).ToArray() ?? Array.Empty<T>();
        }

        /// <summary>
        /// founderLevel, canFound and founderRequirement are required. yourOrganization is
        /// optional, and null means the player belongs to no organization. When it is present, its
        /// own fields also feed the summary, and its members array is required.
        /// </summary>
        public static BarsOrganizationState State(BarsJsonValue world)
        {
            // Read once up front, then used both for the null test and as the source of the
            // summary, rank, members and rank track.
            var yours = world.OptObject("yourOrganization");
            // members reads its items with Array and Select directly rather than through Objects,
            // so its elements do not get the object-kind check that Objects applies. The player's
            // rank track, organizations, invitations and recruitable lists all do get it.
            return new BarsOrganizationState
            {
                founderLevel = world.Int("founderLevel"),
                canFound = world.Boolean("canFound"),
                founderRequirement = world.String("founderRequirement"),
                yours = yours == null ? null : new BarsYourOrganization
                {
                    summary = Summary(yours),
                    yourRank = yours.String("yourRank"),
                    members = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(yours.Array("members").Items, m => new BarsOrganizationMember
                    {
                        playerId = m.String("playerId"),
                        displayName = m.String("displayName"),
                        level = m.Int("level"),
                        formalRank = m.String("formalRank"),
                        organizationRank = m.String("organizationRank"),
                        rankIndex = m.Int("rankIndex"),
                        you = m.Boolean("you"),
                        owner = m.Boolean("owner"),
                    })),
                    rankTrack = Objects(yours, "rankTrack", Rank),
                },
                rankTrack = Objects(world, "organizationRankTrack", Rank),
                organizations = Objects(world, "organizations", Summary),
                invitations = Objects(world, "invitations", v => new BarsOrganizationInvite
                {
                    id = v.String("id"),
                    organizationId = v.String("organizationId"),
                    organizationName = v.String("organizationName"),
                    organizationType = v.String("organizationType"),
                    senderName = v.String("senderName"),
                }),
                recruitable = Objects(world, "recruitable", v => new BarsRecruitablePlayer
                {
                    playerId = v.String("playerId"),
                    displayName = v.String("displayName"),
                    role = v.String("role"),
                    level = v.Int("level"),
                    formalRank = v.String("formalRank"),
                    online = v.Boolean("online"),
                }),
            };
        }
    }
}
