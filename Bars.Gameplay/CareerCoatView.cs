namespace Bars.Gameplay
{

    /// <summary>Player-facing render of the worn exterior coat.</summary>
    public sealed class CareerCoatView
    {
        public bool visible, worn, conspicuous;
        public int hitsBlunted, damagePrevented, weatherBite;
        /// <summary>
        /// Nullable because the view may have no temperature reading to show.
        /// </summary>
        public int? temperatureF;
        public string summary;
    }
}
