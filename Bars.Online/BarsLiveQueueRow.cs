namespace Bars.Online
{
    /// <summary>One open request on the appointments screen.</summary>
    public sealed class BarsLiveQueueRow
    {
        public string id = "";
        public string title = "";
        public string meta = "";
        public string note = "";
    }
}
