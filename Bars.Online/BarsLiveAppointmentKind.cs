using System;

namespace Bars.Online
{
    /// <summary>A kind of appointment that can be requested, and the room it is held in.</summary>
    public sealed class BarsLiveAppointmentKind
    {
        public string id = "";
        public string name = "";
        public string summary = "";
        public string roomId = "";
        public string roomName = "";
        public int[] moments = Array.Empty<int>();
        public int approvalPercent;
        public int creditCost;
        public int staminaCost;
        public bool visitation;
    }
}
