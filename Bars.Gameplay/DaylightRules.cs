using System;

namespace Bars.Gameplay
{
    /// <summary>
    /// When the sun is up, as the clock counts it, from one city's sunrise
    /// and sunset times by month.
    /// </summary>
    public static class DaylightRules
    {
        // Denver, by month: sunrise and sunset in clock minutes.
        static readonly (int sunrise, int sunset)[] Denver =
        {
            (439, 1020), (412, 1056), (431, 1147), (382, 1178), (345, 1208), (331, 1230),
            (345, 1227), (372, 1196), (401, 1148), (430, 1100), (405, 1004), (434, 996),
        };

        /// <summary>
        /// Applies when the month is outside 1 to 12. Sunset then comes from January.
        /// </summary>
        public const int UnknownMonthSunrise = 401; // Sunrise used for an unset month.

        /// Minutes past midnight of a zero-padded 24-hour stop, or -1.
        public static int ClockMinutes(string schedule)
        {
            // Only exact "HH:mm" text parses, so "7:05" or "07:05:00" return -1. "07:05" gives
            // 425.
            return System.DateTime.TryParseExact(schedule ?? "", "HH:mm",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var at)
                    ? at.Hour * 60 + at.Minute
                    : -1;
        }

        public static bool SunUp(int month, int minuteOfDay)
        {
            // A negative minute, such as -1 from ClockMinutes, counts as daytime.
            if (minuteOfDay < 0) return true; // no clock data reads as daylight
            (int sunrise, int sunset) sun;
            if (month < 1 || month > 12)
            {
                var late = Denver[0].sunset; sun = (UnknownMonthSunrise, late);
            }
            else sun = Denver[month - 1];
            // Sunrise is inclusive and sunset exclusive. In January, minute 439 is daylight and
            // minute 1020 is not.
            return minuteOfDay >= sun.sunrise && minuteOfDay < sun.sunset;
        }
    }
}
