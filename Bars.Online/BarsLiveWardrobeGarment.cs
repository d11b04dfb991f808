namespace Bars.Online
{
    /// <summary>One piece of clothing the player holds, the slot it is worn in, and whether it is on.</summary>
    public sealed class BarsLiveWardrobeGarment
    {
        public string id = "";
        public string name = "";
        public string slot = "";
        public bool worn;
    }
}
