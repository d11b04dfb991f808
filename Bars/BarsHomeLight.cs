using UnityEngine;

namespace Bars
{
    /// <summary>
    /// What a lamp bulb amounts to, and what a night reads out-of-doors made it.
    ///
    /// Shared by the generated room's night lamps and Review Studio's, so the same lumens light a
    /// lamp in every home, and a dark interior means the same thing in both.
    /// </summary>
    public static class BarsHomeLight
    {
        public const string LampName = "HomeLamp";

        /// <summary>What the lamp glows at, the soft white a warm bulb names in the shops.</summary>
        public const float SoftWhiteKelvin = 2700f;

        /// <summary>A 60 watt bulb, a touch more than the 40 watts every warm white names.</summary>
        public const float BulbLumens = 800f;

        public const float RenderKelvin = 3500f;
        public const float LumensPerUnit = 400f;

        /// <summary>The streetlight's colour and output.</summary>
        public const float StreetKelvin = 4000f, StreetLumens = 6000f;

        /// <summary>
        /// One unit per 400 lumens. The 800-lumen bulb gives 2, and the 6000-lumen streetlight
        /// gives 15.
        /// </summary>
        public static float Intensity(float lumens) => lumens / LumensPerUnit;
    }
}
