namespace Bars.Online
{
    /// <summary>The server's answer to a response to an interaction: the incident as it now stands and the game.</summary>
    public sealed class BarsInteractionIncidentResolution
    {
        public BarsLiveGameSummary game;
        public BarsInteractionIncident incident;
    }
}
