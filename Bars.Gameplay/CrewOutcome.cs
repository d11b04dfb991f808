namespace Bars.Gameplay
{
    /// <summary>
    /// One step of crew standing. A refusal has applied false, an unchanged copy of the standing,
    /// and the reason in notice.
    /// </summary>
    public sealed class CrewOutcome
    {
        public bool applied;
        public CrewStanding standing;
        public string headline = "", notice = "";
        public int healthDelta, staminaDelta, creditsDelta, respectDelta, heatDelta, segregationDays, shotCode;
    }
}
