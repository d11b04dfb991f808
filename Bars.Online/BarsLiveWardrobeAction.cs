namespace Bars.Online
{
    /// <summary>A wardrobe line's wire action: put a garment on in its slot, or take it off.</summary>
    public sealed class BarsLiveWardrobeAction
    {
        public string label = "";
        public string action = "";
        public string slot = "";
        public string garmentId = "";
    }
}
