/*
 * Turns live weather data and the time of day into how a room should look. For reads a weather
 * report's classification and summary by keyword into a WeatherLook. ExposureFor judges how much
 * sky a room sees, and Daylight judges whether a moment falls in the season's light hours. Factor
 * merges those two into one strength, which Grade uses to scale the look's overcast and snow
 * effects.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    public static class WeatherLookRules
    {
        /// <summary>
        /// Exposure strengths returned by Factor; WindowedFactor also serves as the saturation
        /// floor in Grade and the snow-cover slope in For.
        /// </summary>
        public const float OpenFactor = 1f;
        public const float WindowedFactor = 0.55f;
        public const float InteriorFactor = 0.12f;
        public const float OvercastBrightnessDrop = 0.10f;
        public const float OvercastSaturationDrop = 0.28f;
        public const float SnowTintAlpha = 0.05f;
        public const float YardDepth = 40f;

        /// <summary>
        /// Matched as substrings of the lowercased room name; the open-air list is tested first, so
        /// a name that hits both lists is Open.
        /// </summary>
        public static readonly string[] OpenAirNames = { "yard", "track", "garden", "bleacher", "handball",
                                                        "perimeter", "dock", "sally port" };
        public static readonly string[] SealedNames = { "segregation", "cage", "closet", "store", "supply",
                                                       "vault", "tunnel", "corridor", "shower", "range",
                                                       "control", "evidence", "records" };
        public static readonly string[] OvercastWords = { "cloud", "overcast", "rain", "snow", "fog", "storm" };

        /// <summary>
        /// Room name outranks zone type, which is consulted only when the name hits neither list;
        /// e.g. "Records Office" in a recreation zone is Interior.
        /// </summary>
        public static DaylightExposure ExposureFor(string roomName, string zoneType)
        {
            string n = (roomName ?? "").ToLowerInvariant();
            string z = zoneType ?? "";
            if (OpenAirNames.Any(n.Contains)) return DaylightExposure.Open;
            if (SealedNames.Any(n.Contains)) return DaylightExposure.Interior;
            if (string.Equals(z, "recreation", StringComparison.OrdinalIgnoreCase)) return DaylightExposure.Open;
            if (string.Equals(z, "segregation", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(z, "movement", StringComparison.OrdinalIgnoreCase))
                return DaylightExposure.Interior;
            return DaylightExposure.Windowed;
        }

        /// <summary>
        /// Indices 0 to 3 map to hours 6, 8, 13 and 15; any other index, negative ones included, is
        /// hour 20.
        /// </summary>
        public static int HourForMoment(int momentIndex)
        {
            switch (momentIndex)
            {
                case 0: return 6;
                case 1: return 8;
                case 2: return 13;
                case 3: return 15;
                default: return 20;
            }
        }

        public static (int first, int last) DaylightWindow(string seasonId)
        {
            switch ((seasonId ?? "").ToLowerInvariant())
            {
                case "winter": return (7, 17);
                case "spring": return (6, 19);
                case "summer": return (5, 21);
                case "autumn":
                case "fall": return (7, 18);
                default: return (6, 19);
            }
        }

        /// <summary>
        /// Both window ends are inclusive. Example: moment 4 (hour 20) is daylight in summer (5 to
        /// 21) but not in winter (7 to 17); unknown seasons use 6 to 19.
        /// </summary>
        public static bool Daylight(int momentIndex, string seasonId)
        {
            int hour = HourForMoment(momentIndex);
            var (first, last) = DaylightWindow(seasonId);
            return hour >= first && hour <= last;
        }

        /// <summary>
        /// Interior rooms and dark moments get 0, which makes Grade return 1, 1 and 0.
        /// </summary>
        public static float Factor(DaylightExposure exposure, bool daylight)
        {
            if (!daylight) return 0f;
            switch (exposure)
            {
                case DaylightExposure.Windowed: return WindowedFactor;
                case DaylightExposure.Open: return OpenFactor;
                default: return 0f;
            }
        }

        /// <summary>
        /// At factor 1 an overcast, snowy look grades to saturation 0.72, brightness 0.90 and tint
        /// 0.05; through a window (0.55) it grades to about 0.846, 0.945 and 0.0275.
        /// </summary>
        public static (float saturation, float brightness, float snowTint) Grade(WeatherLook look, float factor)
        {
            return (Clamp(1f - (look.overcast ? OvercastSaturationDrop * factor : 0f), WindowedFactor, OpenFactor),
                    Clamp(1f - (look.overcast ? OvercastBrightnessDrop * factor : 0f), 0.45f, 1.12f),
                    look.precipitation == Precipitation.Snow ? SnowTintAlpha * factor : 0f);
        }

        /// <summary>
        /// No live weather yields a default WeatherLook. Has searches only the lowercased summary,
        /// while the classification is compared whole except in the overcast test.
        /// </summary>
        public static WeatherLook For(CareerWeather weather)
        {
            if (weather == null || !weather.Live) return new WeatherLook();
            string c = (weather.classification ?? "").ToLowerInvariant();
            string t = (weather.summary ?? "").ToLowerInvariant();
            bool Has(params string[] words) => words.Any(t.Contains);
            bool storm = c == "storm" || Has("thunder", "tstorm");
            // Snow outranks rain, so "rain and snow" gives Snow; snow_ice counts as snow only if
            // the summary names no rain, drizzle, sleet or freezing.
            bool snow = Has("snow", "flurr", "blizzard")
                        || (c == "snow_ice" && !Has("rain", "drizzle", "sleet", "freezing"));
            bool rain = !snow && (storm || c == "rain" || Has("rain", "shower", "drizzle", "sleet", "freezing"));
            Precipitation p = snow ? Precipitation.Snow : rain ? Precipitation.Rain : Precipitation.None;
            // Storm, heavy or blizzard wording gives 1, light wording 0.35, and other
            // precipitation 0.65.
            float intensity = p == Precipitation.None ? 0f
                            : storm || Has("heavy", "blizzard") ? 1f
                            : Has("light", "drizzle", "flurr", "chance") ? 0.35f : 0.65f;
            bool fog = Has("fog", "mist");
            bool haze = Has("haze", "smoke", "dust");
            float visibility = float.PositiveInfinity;   // metres
            // Order matters: "dense fog" gives 400 m even if "mist" also appears, and the
            // precipitation caps below can only lower the value.
            if (Has("dense fog")) { visibility = 400f; }
            else if (Has("mist")) { visibility = 1609f; }
            else if (fog) { visibility = 600f; }
            else if (haze) { visibility = 5000f; }
            // Example: light snow alone caps visibility at 1000 m, so FogDensityFor returns about
            // 0.0087.
            if (p == Precipitation.Snow) visibility = Math.Min(visibility, intensity >= 1f ? 400f : intensity >= 0.65f ? 600f : 1000f);
            else if (p == Precipitation.Rain && intensity >= 1f) visibility = Math.Min(visibility, 1500f);
            float fogDensity = FogDensityFor(visibility);
            // Measured mph become metres per second via 0.44704, so 10 mph is about 4.47. Rain
            // wetness runs 0.61, 0.79 and 1.0, and snow cover runs 0.5425, 0.7075 and 0.90 over
            // the three intensity tiers; sky takes the first match in order from storm to cloud.
            return new WeatherLook {
                precipitation = p,
                intensity = intensity,
                // Prefer the measured wind; fall back to the classification.
                windMps = (weather.windMph ?? (c == "wind" ? 25 : storm ? 30 : 6)) * 0.44704f,
                fogDensity = fogDensity,
                overcast = p != Precipitation.None || fog || haze || storm || OvercastWords.Any(c.Contains),
                lightning = storm,
                wetness = p == Precipitation.Rain ? 0.4f + 0.6f * intensity : 0f,
                snowCover = p == Precipitation.Snow ? 0.35f + WindowedFactor * intensity : 0f,
                sky = storm ? "storm" : p == Precipitation.Snow ? "snow" : p == Precipitation.Rain ? "rain"
                      : fog ? "fog" : haze ? "haze" : c == "wind" ? "wind" : Has("cloud", "overcast") ? "cloud" : "clear"
            };
        }

        /// <summary>Exponential-squared fog density for a visibility distance in metres;
        /// zero when visibility is unbounded or not positive.</summary>
        public static float FogDensityFor(float visibilityMetres)
        {
            if (float.IsInfinity(visibilityMetres) || visibilityMetres <= 0f) return 0f;
            // Example: 400 m gives sqrt(2.9957 * 40 / 400) / 40, about 0.0137; quadrupling the
            // visibility halves the density.
            return (float)(Math.Sqrt(-Math.Log(0.05) * 40.0 / visibilityMetres) / 40.0);
        }

        static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }
}
