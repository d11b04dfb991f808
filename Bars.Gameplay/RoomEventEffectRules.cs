/*
 * Converts a finished room event into the rumor and incident-log entry it leaves, and maintains
 * the capped histories they join. Ids come from HashId over the event id plus the kind or label,
 * so resolving the same event twice gives the same ids, which Learn and Log use to skip repeats.
 * RoomFloat supplies binary32-rounded arithmetic for point distances.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    public static class RoomEventEffectRules
    {
        public const int MaxRumors = 40;
        public const int MaxIncidents = 60;
        /// <summary>
        /// Writes the non-negative StableHash in base 36, most significant digit first. The
        /// do-while emits "0" for a zero hash, and a hash of 37 gives "11".
        /// </summary>
        public static string HashId(string prefix, string value)
        {
            long hash = RoomActivityRules.StableHash(value);
            string suffix = "";
            const string alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";
            do { suffix = alphabet[(int)(hash % 36)] + suffix; hash /= 36; } while (hash > 0);
            return prefix + suffix;
        }
        public static RoomEventEffects Resolve(RoomSimulationEvent e, RoomDefinition room, int day, int moment)
        {
            var result = new RoomEventEffects();
            // The rumor gets this array and the log entry gets a clone, so the two records never
            // share one array.
            string[] participants = e.participantStatuses.Select(s => s.residentId).ToArray();
            (string kind, string detail) rumor = e.type switch {
                "npc-fight" => ("fight", "two residents fought and one needed a medical check"),
                "argument" => ("argument", "two residents argued in the open"),
                "trade" => ("trade", "a quiet trade happened between two residents"),
                "confrontation" => ("confrontation", "someone got squared up to in the open"),
                _ => default};
            // Only fights, arguments, trades and confrontations spread rumors. The "|room" suffix
            // keeps these ids apart from reaction rumors built with "|you".
            if (rumor.kind != null) { result.hasRumor = true; result.rumor = new RoomRumor { id = HashId("rumor_", e.id + "|" + rumor.kind + "|room"), day = day,
                momentIndex = moment, locationId = room.id, locationName = room.shortName, kind = rumor.kind,
                detail = rumor.detail, participantIds = participants, learnedVia = "witnessed", aboutYou = e.targetedAtYou }; }
            (string severity, string label, string detail) entry = e.type switch {
                "npc-fight" => ("DANGER", "Resident fight", "Two residents fought between the fixtures; one needed a medical check."),
                "argument" => ("WATCH", "Argument", "Raised voices between two residents in the open."),
                "trade" => ("WATCH", "Suspected trade", "Two residents exchanged a wrapped item."),
                "staff-patrol" => ("CALM", "Patrol stop", "An officer checked the room and continued the route."),
                "confrontation" => ("WATCH", "Confrontation", "A resident confronted another resident."),
                "staff-search" => ("WATCH", "Pat search", "An officer searched a resident."),
                _ => default};
            // Staff patrols and searches are logged without a rumor, unknown types produce
            // neither, and a blank staff outcome is logged as NO_RESPONSE.
            if (entry.label != null) { result.hasLog = true; result.log = new RoomIncidentLogEntry { id = HashId("incident_", e.id + "|" + entry.label), day = day,
                momentIndex = moment, locationId = room.id, locationName = room.shortName, type = e.type, severity = entry.severity,
                label = entry.label, detail = entry.detail, participantIds = (string[])participants.Clone(),
                staffOutcome = string.IsNullOrWhiteSpace(e.staffOutcome) ? "NO_RESPONSE" : e.staffOutcome }; }
            return result;
        }
        public static RoomRumor[] Learn(RoomRumor[] rumors, RoomRumor rumor)
        {
            // A new rumor is appended and only the newest 40 are kept. A null rumor or an
            // already-known id leaves the list's contents as they are.
            return rumor != null && !rumors.Any(r => r.id == rumor.id)
                ? rumors.Concat(new[] { rumor }).TakeLast(MaxRumors).Select(r => r.Copy()).ToArray()
                : rumors.Select(r => r.Copy()).ToArray();
        }
        /// <summary>
        /// Follows the same rule as Learn, with a cap of 60 entries.
        /// </summary>
        public static RoomIncidentLogEntry[] Log(RoomIncidentLogEntry[] entries, RoomIncidentLogEntry entry)
        {
            return entry != null && !entries.Any(e => e.id == entry.id)
                ? entries.Concat(new[] { entry }).TakeLast(MaxIncidents).Select(e => e.Copy()).ToArray()
                : entries.Select(e => e.Copy()).ToArray();
        }
        public static RoomRumor FromReaction(GameplayCatalog catalog, RoomReactionRequest r, string kind, string detail)
        {
            // A blank location falls back to the intake vestibule room; aboutYou is set only for
            // the snitch and instigator kinds.
            RoomDefinition room = catalog.Room(string.IsNullOrWhiteSpace(r.locationId) ? "north-housing-intake-vestibule" : r.locationId);
            return new RoomRumor { id = HashId("rumor_", r.incident.id + "|" + kind + "|you"), day = r.incident.day, momentIndex = r.incident.momentIndex,
                locationId = room.id, locationName = room.shortName, kind = kind, detail = detail, participantIds = r.participants.Select(p => p.id).ToArray(),
                learnedVia = "reaction", aboutYou = kind == "snitch" || kind == "instigator" };
        }
    }

    /// <summary>
    /// Evaluator arithmetic. Each operator rounds its double-precision
    /// result to IEEE-754 binary32.
    /// </summary>
    public static class RoomFloat
    {
        /// <summary>
        /// Casting rounds the double to the nearest binary32, and the bit round trip keeps exactly
        /// that value. NoInlining keeps the narrowing in its own call.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static float Round(double value)
        {
            return System.BitConverter.Int32BitsToSingle(
                System.BitConverter.SingleToInt32Bits((float)value));
        }
        public static float Add(float a, float b)
        {
            return Round((double)a + (double)b);
        }
        public static float Subtract(float a, float b)
        {
            return Round((double)a - (double)b);
        }
        public static float Multiply(float a, float b)
        {
            return Round((double)a * (double)b);
        }
        public static float Divide(float a, float b)
        {
            return Round((double)a / (double)b);
        }
        /// <summary>
        /// The differences, squares and their sum are each rounded to binary32, then the square
        /// root is rounded once more; (0,0) to (3,4) gives 3, 4, 9, 16, 25 and finally 5.
        /// </summary>
        public static float Distance(RoomPoint a, RoomPoint b)
        {
            float x = Subtract(a.x, b.x), y = Subtract(a.y, b.y);
            return Round(Math.Sqrt((double)Add(Multiply(x, x), Multiply(y, y))));
        }
    }
}
