namespace Bars.Online
{
    /// <summary>The character's personality, as the server has made it. The document is kept as it came.</summary>
    public sealed class BarsPersonalityState
    {
        public BarsJsonValue raw;
    }
}
