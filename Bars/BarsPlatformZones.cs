using System;
using System.Collections.Generic;

namespace Bars
{
    /// <summary>
    /// Month of an epoch instant in a given time zone.
    /// The IANA id is tried first; where the platform does not know it
    /// (TimeZoneNotFoundException), the Windows id is used instead.  The zone
    /// found is kept per IANA id.
    /// </summary>
    public static class BarsPlatformZones
    {
        public static int Month(string zoneId, string windowsZoneId, long epochMillis)
        {
            // Negative instants are rejected before any zone lookup.
            if (epochMillis < 0)
                throw new ArgumentOutOfRangeException(nameof(epochMillis));

            // The cache key is the IANA id alone, so a different Windows id passed later for the
            // same IANA id is ignored.
            if (!found.TryGetValue(zoneId, out var zone))
            {
                try               { zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId); }
                catch (TimeZoneNotFoundException)
                                  { zone = TimeZoneInfo.FindSystemTimeZoneById(windowsZoneId); }
                found[zoneId] = zone;
            }

            return TimeZoneInfo.ConvertTime(
                    DateTimeOffset.FromUnixTimeMilliseconds(epochMillis), zone).Month;
        }

        static readonly Dictionary<string, TimeZoneInfo> found = new Dictionary<string, TimeZoneInfo>();
    }
}
