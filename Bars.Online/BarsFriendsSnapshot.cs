using System;

namespace Bars.Online
{
    /// <summary>The account's friends list as the server holds it: friends, blocked players and requests both ways.</summary>
    public sealed class BarsFriendsSnapshot
    {
        public BarsFriendProfile[] friends = Array.Empty<BarsFriendProfile>();
        public BarsFriendProfile[] blocked = Array.Empty<BarsFriendProfile>();
        public BarsFriendRequest[] incoming = Array.Empty<BarsFriendRequest>();
        public BarsFriendRequest[] outgoing = Array.Empty<BarsFriendRequest>();
    }
}
