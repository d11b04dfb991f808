using System;

namespace Bars.Online
{
    /// <summary>The wardrobe page: its summary, then one line per garment.</summary>
    public sealed class BarsLiveWardrobePage
    {
        public bool visible;
        public BarsLiveWardrobeLine[] lines = Array.Empty<BarsLiveWardrobeLine>();
    }
}
