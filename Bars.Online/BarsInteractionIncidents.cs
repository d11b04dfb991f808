using System;

namespace Bars.Online
{
    /// <summary>The person-to-person incidents waiting on the player's answer.</summary>
    public sealed class BarsInteractionIncidents
    {
        public BarsInteractionIncident[] incoming = Array.Empty<BarsInteractionIncident>();
    }
}
