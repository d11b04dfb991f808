namespace Bars.Online
{
    /// <summary>The character's story so far, as the server tells it. The document is kept as it came.</summary>
    public sealed class BarsLivedState
    {
        public BarsJsonValue raw;
    }
}
