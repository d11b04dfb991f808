namespace Bars.Online
{
    /// <summary>The situations the personality is made from, as the server asks them. The document is kept as it came.</summary>
    public sealed class BarsPersonalityQuiz
    {
        public BarsJsonValue raw;
    }
}
