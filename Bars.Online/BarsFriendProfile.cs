namespace Bars.Online
{
    /// <summary>A player by the account's profile: on the friends list, in a request, blocked, or a mail contact.</summary>
    public sealed class BarsFriendProfile
    {
        public string profileId = "";
        public string characterName = "";
    }
}
