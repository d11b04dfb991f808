namespace Bars.Online
{
    /// <summary>The answer given for the player, by risk, when an interaction is not answered in time.</summary>
    public sealed class BarsInteractionResponseDefaults
    {
        public string lowRisk;
        public string mediumRisk;
        public string highRisk;
    }
}
