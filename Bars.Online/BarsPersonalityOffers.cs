using System;

namespace Bars.Online
{
    /// <summary>The bases the server offers for the personality.</summary>
    public sealed class BarsPersonalityOffers
    {
        public BarsPersonalityOffer[] offers = Array.Empty<BarsPersonalityOffer>();
    }
}
