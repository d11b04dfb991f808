using System;

namespace Bars.Online
{
    /// <summary>The player's mail as the server attaches it to a game.</summary>
    public sealed class BarsMailState
    {
        public bool accountRequired;
        public BarsFriendProfile[] contacts = Array.Empty<BarsFriendProfile>();
        public BarsMailMessage[] inbox = Array.Empty<BarsMailMessage>();
    }
}
