namespace Bars.Gameplay
{
    /// <summary>What the weather looks like at one moment.</summary>
    public sealed class WeatherLook
    {
        /// <summary>
        /// SkyFor reads this: precipitation and intensity set the rain strength, and windMps is
        /// converted to mph.
        /// </summary>
        public Precipitation precipitation;
        public float intensity;
        public float windMps;
        public float fogDensity;
        public bool overcast;
        public bool lightning;
        public float wetness;
        public float snowCover;
        public string sky = "none";
    }
}
