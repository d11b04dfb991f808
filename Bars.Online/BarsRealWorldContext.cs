namespace Bars.Online
{
    /// <summary>The outside world's context the server attaches to a game. The client reads none of it yet.</summary>
    public sealed class BarsRealWorldContext
    {
    }
}
