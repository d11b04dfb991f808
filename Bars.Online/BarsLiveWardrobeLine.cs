namespace Bars.Online
{
    /// <summary>One wardrobe line; a null action is text only.</summary>
    public sealed class BarsLiveWardrobeLine
    {
        public string text = "";
        public BarsLiveWardrobeAction action;
    }
}
