using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// Which weather ambience loops a given moment in time should be playing, and which
    /// thunderclap - if any - attaches to a given lightning flash.
    /// <para>
    /// Pure, and the only place here that knows the file names, so the rules can be unit tested.
    /// </para>
    /// </summary>
    public static class WeatherAudioRules
    {
        public const string Directory = "weather-audio";

        public const string MapName = "weather-map";

        /// <summary>Milliseconds between two thunder rolls.</summary>
        public const int ThunderGapMin = 6000;
        public const int ThunderGapMax = 14000;

        /// <summary>Roughly one close crack in three.</summary>
        public const int ThunderNearOneIn = 3;

        public const int NearAfterFlashMin = 300;
        public const int NearAfterFlashMax = 1000;
        public const int FarAfterFlashMin = 3000;
        public const int FarAfterFlashMax = 8000;

        public const string TowerCall = "page";
        public const string TowerDistance = "vent";

        /// <summary>Milliseconds between two tower calls.</summary>
        public const int TowerGapMin = 90000;
        public const int TowerGapMax = 240000;

        /// <summary>Every ambience loop's level, rain and day and wind alike.</summary>
        public const float Level = 0.24f;
        public const float ThunderLevel = 1.74f;

        public const float GateLevel = 1.42f;

        /// <summary>A sky with nothing in it.</summary>
        public static Sky None { get { return new Sky(); } }

        /// <summary>What the live weather is doing, as sound. Fog has no loop of its own and
        ///   plays the snow bed.</summary>
        public static Sky SkyFor(CareerWeather weather)
        {
            // A missing or non-live weather gives a silent sky.
            if (weather == null || !weather.Live)
            {
                return None;
            }
            var look = WeatherLookRules.For(weather);
            string summary = (weather.summary ?? "").ToLowerInvariant();
            // Rain intensity of 1 or more is Heavy, 0.35 or less is Light, anything between is
            // Moderate. Wind comes in m/s and is divided by 0.44704 to get mph, so 10 m/s is about
            // 22 mph.
            return new Sky
            {
                rain = look.precipitation == Precipitation.Rain
                    ? (Strength?)(look.intensity >= 1f ? Strength.Heavy
                        : look.intensity <= 0.35f ? Strength.Light : Strength.Moderate)
                    : null,
                snow = look.precipitation == Precipitation.Snow,
                fog = summary.Contains("fog") || summary.Contains("mist"),
                thunder = look.lightning,
                windMph = (int)Math.Round(look.windMps / 0.44704f),
            };
        }

        /// <summary>How many mph counts as each wind strength.</summary>
        public static Wind WindFor(int mph)
        {
            // Example bands: 3 mph is None, 4 to 12 is Light, 13 to 24 is Moderate, 25 and up is
            // Strong.
            if (mph >= 25)
            {
                return Wind.Strong;
            }
            if (mph >= 13)
            {
                return Wind.Moderate;
            }
            return mph >= 4 ? Wind.Light : Wind.None;
        }

        /// <summary>The room's placement: an outside room is open to the sky, anything else is
        ///   either interior or windowed.</summary>
        public static DaylightExposure ExposureFor(string roomId, string shortName, string type)
        {
            // The outside list wins over whatever the room's name and type would suggest.
            if (Outside.Contains(roomId ?? ""))
            {
                return DaylightExposure.Open;
            }
            return WeatherLookRules.ExposureFor(shortName, type) == DaylightExposure.Interior
                ? DaylightExposure.Interior
                : DaylightExposure.Windowed;
        }

        private static string Lower<T>(T value) => value.ToString().ToLowerInvariant();

        /// <summary>Every ambience that should be playing right now, as loop keys;
        ///   <see cref="LoopFile"/> turns a key into its file.</summary>
        public static string[] Loops(Sky sky, DaylightExposure exposure, bool daylight,
            string seasonId, string roomId)
        {
            var keys = new List<string>();
            if (sky == null)
            {
                sky = None;
            }

            // Only open rooms hear snow, wind and the day or night beds. Interior rooms get no
            // weather at all.
            if (exposure == DaylightExposure.Open)
            {
                if (sky.rain.HasValue)
                {
                    keys.Add("rain/" + Lower(sky.rain.Value) + "/concrete");
                }
                if (sky.snow || sky.fog)
                {
                    keys.Add("snow");
                }
                var wind = WindFor(sky.windMph);
                if (wind != Wind.None)
                {
                    keys.Add("wind/" + Lower(wind));
                }
                // Snow has its own bed and does not layer.
                if (!(sky.snow || sky.fog))
                {
                    // A winter night plays no night bed.
                    if (daylight)
                    {
                        keys.Add("day");
                    }
                    else if (!string.Equals(seasonId, "winter", StringComparison.OrdinalIgnoreCase))
                    {
                        keys.Add("night");
                    }
                }
            }
            else if (exposure == DaylightExposure.Windowed && sky.rain.HasValue)
            {
                // Windowed rooms hear rain only, and through the roof rather than on concrete.
                keys.Add("rain/" + Lower(sky.rain.Value) + "/roof");
            }

            // The idle loop depends only on the room, not on the weather.
            if (Idling.Contains(roomId ?? ""))
            {
                keys.Add("idle");
            }
            return keys.ToArray();
        }

        /// <summary>The file a loop key plays, relative to assets/audio/.</summary>
        public static string LoopFile(string key)
        {
            string file;
            if (key.StartsWith("rain/", StringComparison.Ordinal))
            {
                // For example, "rain/heavy/concrete" becomes
                // weather-audio/rain-heavy-concrete.ogg.
                file = "rain-" + key.Split('/')[1] + "-" + key.Split('/')[2];
            }
            else if (key.StartsWith("wind/", StringComparison.Ordinal))
            {
                file = "wind-" + key.Substring("wind/".Length);
            }
            else
            {
                file = key;
            }
            return Directory + "/" + file + ".ogg";
        }

        // --- Thunder ---

        /// <summary>Which thunderclap one flash brings, or null when there is none to hear.
        ///   The near crack only sounds in the open, one roll in three.</summary>
        public static string Thunder(Sky sky, DaylightExposure exposure, int roll)
        {
            if (sky == null || !sky.thunder || exposure == DaylightExposure.Interior)
            {
                return null;
            }
            // The double modulo keeps negative rolls in range 0..2. A roll of -3 still gives the
            // near crack, and -1 gives 2.
            if (exposure == DaylightExposure.Open && ((roll % 3) + 3) % 3 == 0)
            {
                return "thunderNear";
            }
            return "thunderFar";
        }

        /// <summary>The file-name prefix for a thunder kind, or the gate motor's.</summary>
        public static string Prefix(string kind)
        {
            if (kind == "thunderNear")
            {
                return "thunder-near-";
            }
            if (kind == "thunderFar")
            {
                return "thunder-far-";
            }
            // Any kind other than the two thunder kinds falls through to the gate motor prefix.
            return "gate-motor-";
        }

        /// <summary>Whether one movement passes through a gate room.</summary>
        public static bool GateMoves(string fromRoomId, string toRoomId)
            => !string.IsNullOrEmpty(fromRoomId)
               && !string.IsNullOrEmpty(toRoomId)
               && fromRoomId != toRoomId
               && (Gates.Contains(fromRoomId) || Gates.Contains(toRoomId));

        /// <summary>The tower calls only in the open after dark.</summary>
        public static bool TowerCalls(DaylightExposure exposure, bool daylight)
            => exposure == DaylightExposure.Open && !daylight;

        public static int Take(int last, int roll, int takes)
            => FightContactRules.Take(last, roll, takes);

        public static readonly string[] Outside =
        {
            "recreation-main-yard", "recreation-garden-plot", "recreation-running-track",
            "recreation-basketball-court", "recreation-handball-wall",
            "recreation-bleachers", "perimeter-visitor-parking", "perimeter-front-walk",
            "perimeter-staff-parking", "perimeter-transport-apron",
            "perimeter-loading-yard", "perimeter-patrol-road", "perimeter-fence-line",
        };

        public static readonly string[] Idling =
            { "movement-vehicle-sally-port", "perimeter-transport-apron" };

        public static readonly string[] Gates =
            { "movement-vehicle-sally-port", "perimeter-gatehouse" };

        public sealed class Sky
        {
            public Strength? rain;
            public bool snow;
            public bool fog;
            public bool thunder;
            /// <summary>Miles per hour.</summary>
            public int windMph;
        }

        public enum Strength { Light, Moderate, Heavy }

        public enum Wind { None, Light, Moderate, Strong }
    }
}
