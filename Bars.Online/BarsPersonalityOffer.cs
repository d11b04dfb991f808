namespace Bars.Online
{
    /// <summary>One base a personality can be made from, named by its seed.</summary>
    public sealed class BarsPersonalityOffer
    {
        public string seed = "";
        public string summary = "";
    }
}
