using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// How the rumours the player knows travel and change, and what the player overhears. Every
    /// roll hashes the world seed with the rumour and the tick, so the same save tells the same
    /// story, and every result is a copy.
    /// </summary>
    public static class RumorRules
    {
        /// <summary>A rumour is told in at most this many rooms besides the one it started in.</summary>
        public const int MaxRoomsHeardIn = 6;
        public const int MaxDistortion = 3;

        static int Roll(params string[] parts) => (int)(RoomActivityRules.StableHash(string.Join("|", parts)) % 100);

        /// <summary>
        /// Each tick a rumour is passed on about a third of the time, to a room next to one it is
        /// already told in; each retelling may add to its distortion.
        /// </summary>
        public static RumorSpread Spread(GameplayCatalog c, RoomRumor[] rumors, string seed, int tick)
        {
            string when = tick.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var spread = rumors.Select(rumor =>
            {
                var r = rumor.Copy();
                if (r.heardIn.Length >= MaxRoomsHeardIn || Roll(seed, r.id, when, "spread") >= 35) return r;
                var next = new[] { r.locationId }.Concat(r.heardIn)
                    .SelectMany(id => c.Room(id)?.connectedLocationIds ?? Array.Empty<string>())
                    .Where(id => id != r.locationId && !r.heardIn.Contains(id) && c.Room(id) != null)
                    .Distinct().OrderBy(id => id, StringComparer.Ordinal).ToArray();
                if (next.Length == 0) return r;
                r.heardIn = r.heardIn.Append(next[Roll(seed, r.id, when, "room") % next.Length]).ToArray();
                if (Roll(seed, r.id, when, "distort") < 25) r.distortion = Math.Min(MaxDistortion, r.distortion + 1);
                return r;
            }).ToArray();
            return new RumorSpread { rumors = spread };
        }

        /// <summary>
        /// Half the time, the latest social incident among the residents standing here (from this
        /// tick or the one before) that the player has not heard of yet is talked about where the
        /// player can hear it. Null when nothing is overheard.
        /// </summary>
        public static RoomRumor Overhear(GameplayCatalog c, NpcLifecycleState lifecycle, RoomRumor[] rumors, string locationId,
            int day, int moment, string seed)
        {
            var room = c.Room(locationId);
            int tick = NpcLifecycleRules.TickFor(day, moment);
            string when = tick.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (room == null || Roll(seed, locationId, when, "overhear") >= 50) return null;
            var ids = lifecycle.records.Select(r => r.residentId).ToHashSet();
            return lifecycle.records
                .Where(r => r.locationId == locationId && r.lastIncidentType != "" && r.lastSocialIncidentTick >= tick - 1)
                .OrderByDescending(r => r.lastSocialIncidentTick).ThenBy(r => r.residentId, StringComparer.Ordinal)
                .Select(talk =>
                {
                    var participants = ids.Contains(talk.lastCounterpartId) && talk.lastCounterpartId != talk.residentId
                        ? new[] { talk.residentId, talk.lastCounterpartId } : new[] { talk.residentId };
                    return new RoomRumor
                    {
                        id = RoomEventEffectRules.HashId("rumor_", string.Join("|", participants) + "|" + talk.lastIncidentType + "|"
                            + talk.lastSocialIncidentTick.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|overheard"),
                        day = day, momentIndex = moment, locationId = room.id, locationName = room.shortName,
                        kind = talk.lastIncidentType,
                        detail = "there was " + talk.lastIncidentType.Replace('-', ' ') + " between residents",
                        participantIds = participants, learnedVia = "overheard",
                    };
                })
                .FirstOrDefault(heard => !rumors.Any(r => r.id == heard.id));
        }

        /// <summary>The rumour as it is told now: the further it has travelled from the truth, the vaguer the telling.</summary>
        public static string Text(RoomRumor r, Func<string, string> labelOfResident)
        {
            string who = r.participantIds == null || r.participantIds.Length == 0 ? "Somebody"
                : string.Join(" and ", r.participantIds.Select(labelOfResident));
            string telling = r.distortion switch
            {
                0 => who + ": " + r.detail,
                1 => "People say that " + who + " were in it: " + r.detail,
                2 => "The story has grown in the telling. " + who + ", supposedly: " + r.detail,
                _ => "Nobody agrees any more on what happened with " + who + ". Something like: " + r.detail,
            };
            return telling + " (" + r.locationName + ").";
        }

        public static string CirculationLabel(RoomRumor r)
            => r.heardIn.Length == 0 ? "Only where it happened"
             : r.heardIn.Length >= MaxRoomsHeardIn ? "All over the facility"
             : "Told in " + (r.heardIn.Length + 1) + " rooms";
    }
}
