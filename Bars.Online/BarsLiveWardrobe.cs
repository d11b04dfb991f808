using System;

namespace Bars.Online
{
    /// <summary>The wardrobe section of the game document; present is false when the server sent none.</summary>
    public sealed class BarsLiveWardrobe
    {
        public bool present;
        public string summary = "";
        public BarsLiveWardrobeGarment[] garments = Array.Empty<BarsLiveWardrobeGarment>();
    }
}
