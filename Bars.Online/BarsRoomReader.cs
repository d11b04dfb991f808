/*
 * Turns parsed JSON room data into simulation, movement-option and location objects, substituting
 * defaults and clamping ranges instead of rejecting malformed values. Simulation is the main
 * entry: it walks the active journeys and resident positions, building each point through
 * Coordinate so every x and y stays inside the map margins, and hands recent and live events to
 * BarsRoomIncidentReader. OptDouble and OptLong share one rule: a member counts only if it is a
 * JSON number whose text parses under the invariant culture, and otherwise the caller's fallback
 * is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bars.Online
{
    public static partial class BarsRoomReader
    {
        private static double OptDouble(BarsJsonValue json, string key, double fallback)
        {
            return json.TryGet(key, out BarsJsonValue value) && value.kind == BarsJsonKind.Number
                && double.TryParse(value.NumberText, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                ? number : fallback;
        }

        /// <summary>
        /// Prefers the exact integer from AsLong. Only when that gives null does it parse the text
        /// as a double and truncate toward zero, so 12.9 becomes 12 and -3.7 becomes -3. A missing
        /// or non-number member returns the fallback.
        /// </summary>
        private static long OptLong(BarsJsonValue json, string key, long fallback)
        {
            if (!json.TryGet(key, out BarsJsonValue value) || value.kind != BarsJsonKind.Number) return fallback;
            long? exact = value.AsLong();
            if (exact != null) return exact.Value;
            return double.TryParse(value.NumberText, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
                ? (long)Math.Truncate(number) : fallback;
        }

        private static float Clamp(float value, float low, float high)
        {
            return Math.Max(low, Math.Min(high, value));
        }

        /// <summary>
        /// Missing or unparsable coordinates default to the centre, 0.5, and every value is pinned
        /// to 0.05..0.95, so 1.2 becomes 0.95 and -1 becomes 0.05.
        /// </summary>
        private static float Coordinate(BarsJsonValue json, string key) => Clamp((float)OptDouble(json, key, 0.5), 0.05f, 0.95f);

        /// <summary>
        /// A null array yields an empty sequence, and non-object items are skipped.
        /// </summary>
        private static IEnumerable<BarsJsonValue> Objects(BarsJsonValue array) => array?.Items.Where(item => item.kind == BarsJsonKind.Object)
            ?? Enumerable.Empty<BarsJsonValue>();

        private static BarsRoomPoint Point(BarsJsonValue json) => new()
        {
            x = Coordinate(json, "x"),
            y = Coordinate(json, "y"),
        };

        /// <summary>
        /// An explicit JSON null keeps activity and updatedAt null. Otherwise updatedAt falls back
        /// to 0 when it is absent or not a number.
        /// </summary>
        private static BarsRoomPosition Position(BarsJsonValue json) => new()
        {
            residentId = json.OptString("residentId"),
            x = Coordinate(json, "x"),
            y = Coordinate(json, "y"),
            activity = json.IsNullMember("activity") ? null : BarsOperationReader.BlankToNull(json.OptString("activity")),
            updatedAt = json.IsNullMember("updatedAt") ? null : OptLong(json, "updatedAt", 0),
        };

        public static BarsRoomSimulation Simulation(BarsJsonValue source)
        {
            // A null source gives a null simulation rather than an empty one.
            if (source == null) return null;
            var journeys = new List<BarsRoomJourney>();
            foreach (BarsJsonValue journey in Objects(source.OptArray("activeJourneys")))
            {
                BarsJsonValue from = journey.OptObject("from");
                BarsJsonValue to = journey.OptObject("to");
                // A journey lacking either endpoint object is dropped entirely.
                if (from == null || to == null) continue;
                var path = new List<BarsRoomJourneyPoint>();
                BarsJsonValue pathArray = journey.OptArray("path");
                if (pathArray != null)
                {
                    // The index counts every array item, including skipped non-objects, and serves
                    // as the fallback fraction before clamping to 0..1. A missing fraction
                    // therefore gives 0 at position 0 and 1 at any later position.
                    int index = 0;
                    foreach (BarsJsonValue pathPoint in pathArray.Items)
                    {
                        if (pathPoint.kind == BarsJsonKind.Object)
                        {
                            path.Add(new BarsRoomJourneyPoint
                            {
                                fraction = Clamp((float)OptDouble(pathPoint, "fraction", index), 0f, 1f),
                                x = Coordinate(pathPoint, "x"),
                                y = Coordinate(pathPoint, "y"),
                            });
                        }
                        index++;
                    }
                }
                journeys.Add(new BarsRoomJourney
                {
                    id = journey.OptString("id"),
                    residentId = journey.OptString("residentId"),
                    from = Point(from),
                    to = Point(to),
                    path = path.ToArray(),
                    startedAt = OptLong(journey, "startedAt", 0),
                    arrivesAt = OptLong(journey, "arrivesAt", 0),
                    durationMillis = Math.Max(0, OptLong(journey, "durationMillis", 0)),
                    targetResidentId = journey.IsNullMember("targetResidentId") ? null : BarsOperationReader.BlankToNull(journey.OptString("targetResidentId")),
                });
            }
            // Revision and reaction window are floored at 0, and tension is held to 0..10, so a 14
            // reads as 10. The reaction window defaults to 120 seconds, and the source JSON is
            // kept in raw.
            return new BarsRoomSimulation
            {
                locationId = source.OptString("locationId"),
                revision = Math.Max(0, source.OptInt("revision", 0)),
                tension = Math.Min(10, Math.Max(0, source.OptInt("tension", 0))),
                yourPosition = source.OptObject("yourPosition") is { } own ? Position(own) : null,
                residentPositions = Objects(source.OptArray("residentPositions")).Select(Position).ToArray(),
                activeJourneys = journeys.ToArray(),
                rule = source.OptString("rule"),
                reactionWindowSeconds = Math.Max(0, source.OptInt("reactionWindowSeconds", 120)),
                reactionRule = source.OptString("reactionRule"),
                raw = source,
                recentEvents = BarsRoomIncidentReader.RecentEvents(source),
                liveEvent = BarsRoomIncidentReader.LiveEvent(source.OptObject("liveEvent")),
            };
        }

        /// <summary>
        /// locationId becomes null for a JSON null, an empty string, or text made only of
        /// characters the KotlinWhitespace predicate accepts. travelMinutes defaults to 1.
        /// </summary>
        public static BarsMovementOption MovementOption(BarsJsonValue json) => new()
        {
            routeToken = json.String("routeToken"),
            discovered = json.OptBoolean("discovered"),
            locationId = json.IsNullMember("locationId") ? null
                : json.OptString("locationId").Length == 0 || json.OptString("locationId").All(BarsOnlineContract.KotlinWhitespace)
                    ? null : json.OptString("locationId"),
            name = json.String("name"),
            shortName = json.String("shortName"),
            zone = json.String("zone"),
            type = json.String("type"),
            security = json.String("security"),
            favoredAxis = json.String("favoredAxis"),
            travelMinutes = json.OptInt("travelMinutes", 1),
        };

        /// <summary>
        /// zoneId falls back to the zone text when absent, and a missing connectedLocationIds array
        /// yields an empty array, not null.
        /// </summary>
        public static BarsLocation Location(BarsJsonValue json) => new()
        {
            id = json.String("id"), name = json.String("name"),
            shortName = json.OptString("shortName"), zone = json.String("zone"),
            zoneId = json.OptString("zoneId", json.OptString("zone")), type = json.String("type"),
            security = json.String("security"), favoredAxis = json.String("favoredAxis"),
            travelMinutes = json.OptInt("travelMinutes", 1),
            mapColumn = json.OptInt("mapColumn"), mapRow = json.OptInt("mapRow"),
            connectedLocationIds = json.OptArray("connectedLocationIds")?.Items.Select(item => item.AsString()).ToArray()
                ?? Array.Empty<string>(),
        };
    }
}
