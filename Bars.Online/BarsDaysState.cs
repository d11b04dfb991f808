namespace Bars.Online
{
    /// <summary>The character's days in the institution, as the server keeps them. The document is kept as it came.</summary>
    public sealed class BarsDaysState
    {
        public BarsJsonValue raw;
    }
}
