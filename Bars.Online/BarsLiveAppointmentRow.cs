namespace Bars.Online
{
    /// <summary>One kind on the appointments screen, with why it cannot be requested, if it cannot.</summary>
    public sealed class BarsLiveAppointmentRow
    {
        public string id = "";
        public string title = "";
        public string room = "";
        public string chip = "";
        public string summary = "";
        public string meta = "";
        public string reason = "";
        public bool canRequest;
        public bool visitation;
    }
}
