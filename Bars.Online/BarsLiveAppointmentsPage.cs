using System;

namespace Bars.Online
{
    /// <summary>The appointments screen: what is being called now, the open queue, recent results and what can be requested.</summary>
    public sealed class BarsLiveAppointmentsPage
    {
        public bool visible;
        public string kicker = "";
        public string blocked = "";
        public string calledId = "";
        public string calledTitle = "";
        public string calledLine = "";
        public bool canAttend;
        public BarsLiveQueueRow[] queue = Array.Empty<BarsLiveQueueRow>();
        public string[] recent = Array.Empty<string>();
        public BarsLiveAppointmentRow[] kinds = Array.Empty<BarsLiveAppointmentRow>();
        public string lastNotice = "";
        public string summary = "";
    }
}
