namespace Bars.Online
{
    /// <summary>The player's mail as the server attaches it to a game. Only the session, which is not built yet, reads it.</summary>
    public sealed class BarsMailState
    {
    }
}
