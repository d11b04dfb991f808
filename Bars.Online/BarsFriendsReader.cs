using System;
using System.Linq;

namespace Bars.Online
{
    /// <summary>Reads the friends list and judges what a friend request may be sent to.</summary>
    public static class BarsFriendsReader
    {
        /// <summary>
        /// The trimmed, lower-cased address, or null when it is not the shape of one: a single
        /// "@" with something before it and a dotted domain after it, no spaces, at most 254
        /// characters.
        /// </summary>
        public static string NormalizedEmail(string email)
        {
            var trimmed = BarsOnlineContract.KotlinTrim(email ?? "").ToLowerInvariant();
            var at = trimmed.IndexOf('@');
            var domain = at < 0 ? "" : trimmed.Substring(at + 1);
            return trimmed.Length <= 254 && at > 0 && domain.IndexOf('@') < 0 && !trimmed.Any(BarsOnlineContract.KotlinWhitespace)
                   && domain.Contains('.') && !domain.StartsWith(".") && !domain.EndsWith(".")
                ? trimmed : null;
        }

        /// <summary>
        /// Only another player can be asked, and only once the player knows them at all.
        /// </summary>
        public static bool CanAddFriend(BarsKnownResident resident) =>
            resident != null && !string.IsNullOrEmpty(resident.playerId) && resident.knowledgeLevel > 0;

        internal static BarsFriendProfile Profile(BarsJsonValue value) => new BarsFriendProfile
        {
            profileId = value.String("profileId"),
            characterName = value.OptString("characterName"),
        };

        static BarsFriendRequest[] Requests(BarsJsonValue array) =>
            array?.Items.Select(r => new BarsFriendRequest { requestId = r.String("requestId"), profile = Profile(r.Object("profile")) }).ToArray()
            ?? Array.Empty<BarsFriendRequest>();

        /// <summary>
        /// Every entry needs its profileId, and every request its requestId and profile; a missing
        /// list is empty.
        /// </summary>
        public static BarsFriendsSnapshot Snapshot(BarsJsonValue value) => new BarsFriendsSnapshot
        {
            friends = value.OptArray("friends")?.Items.Select(Profile).ToArray() ?? Array.Empty<BarsFriendProfile>(),
            blocked = value.OptArray("blocked")?.Items.Select(Profile).ToArray() ?? Array.Empty<BarsFriendProfile>(),
            incoming = Requests(value.OptArray("incoming")),
            outgoing = Requests(value.OptArray("outgoing")),
        };
    }
}
