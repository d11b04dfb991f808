namespace Bars.Online
{
    /// <summary>A friend request waiting on one side: the request's id and the player on the other side.</summary>
    public sealed class BarsFriendRequest
    {
        public string requestId = "";
        public BarsFriendProfile profile = new BarsFriendProfile();
    }
}
