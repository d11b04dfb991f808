using System.Net.Http;

namespace Bars.Online
{
    /// <summary>
    /// Which home period is live, with None for neither.
    /// </summary>
    public enum BarsLiveHomeWindow
    {
        None,
        Morning,
        Evening,
    }

    /// <summary>
    /// Connection stages in the order a player passes through them.
    /// </summary>
    public enum BarsOnlineStage
    {
        Disconnected,
        Joining,
        Naming,
        Waiting,
        Playing,
    }
}
