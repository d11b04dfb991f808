namespace Bars.Gameplay
{
    /// <summary>One lifetime action as the player may or may not take it here and now.</summary>
    public sealed class LongHorizonAvailability
    {
        public string action, reason, risk;
        public bool enabled;
        public int staminaCost;
    }
}
