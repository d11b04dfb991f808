using System;
using Bars.Gameplay;

namespace Bars.Online
{
    /// <summary>The appointment board as the server sends it; present is false when the game has none.</summary>
    public sealed class BarsLiveAppointments
    {
        public bool present;
        public bool visible;
        public int maxOpen;
        public string lastNotice = "";
        public string[] momentTitles = Array.Empty<string>();
        public BarsLiveAppointmentKind[] kinds = Array.Empty<BarsLiveAppointmentKind>();
        public AppointmentRecord[] queue = Array.Empty<AppointmentRecord>();
    }
}
