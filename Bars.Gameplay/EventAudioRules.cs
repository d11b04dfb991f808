/*
 * Turns two snapshots of career state into the announcements and the music cue heard between them.
 * Of flattens a CareerView into a State, reading any missing sub-view as false, zero or an empty
 * incident id. Heard compares a before and an after State and returns "pa:" calls in the order
 * they were raised, followed by at most one "cue:" entry picked by CueOrder priority. CallFor
 * names the call for a moment, and DistanceFor picks how near a sound is from the room it plays
 * in.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Bars.Gameplay
{
    public static class EventAudioRules
    {
        /// <summary>
        /// Cue priority: when several cues fire in one transition, Heard keeps only the one listed
        /// earliest here, so credits beat everything and a rumour loses to every other cue.
        /// </summary>
        public static readonly string[] CueOrder = new string[] { "credits", "emergency", "segregation", "incident", "visitation", "count", "chow-movement", "rumour" };

        public sealed class State
        {
            public int day;
            public int momentIndex;
            public bool mealPending;
            public bool segregated;
            public bool emergency;
            public string incidentId = "";
            public int rumours;
            public int visits;
            public bool ended;
        }

        public static State Of(CareerView v)
        {
            // A null view gives a null State, and Heard answers an empty array for it.
            if (v == null) return null;
            return new State
            {
                day = v.day,
                momentIndex = v.momentIndex,
                mealPending = v.routine?.mealPending == true,
                segregated = (v.loop?.segregationTurns ?? 0) > 0,
                emergency = v.loop?.operations?.Active == true,
                incidentId = IncidentId(v.room?.incident),
                rumours = v.institution?.rumors?.Length ?? 0,
                visits = v.family?.visitsHeld ?? 0,
                ended = v.estate?.deceased == true
            };
        }

        public static string IncidentId(CareerRoomIncidentView incident)
        {
            // Only incidents whose type is listed in RoomHushRules.Hushing produce an id; any
            // other incident gives "", so Heard raises no incident cue for it.
            if (incident == null || !RoomHushRules.Hushing.Contains(incident.type ?? "")) return "";
            return incident.id ?? "";
        }

        public static string CallFor(string moment)
        {
            switch (moment)
            {
                case "COUNT": return "count";
                case "WORK": return "pill-line";
                case "YARD": return "yard-open";
                case "INCIDENT": return "yard-closed";
                case "REVIEW": return "recall";
                // Moments with no call, null included, give null, and Heard then adds nothing for
                // the moment.
                default: return null;
            }
        }

        public static string[] Heard(State before, State after, IReadOnlyList<string> moments)
        {
            if (before == null || after == null) return Array.Empty<string>();
            var pa = new List<string>();
            var cue = new List<string>();
            if (after.ended && !before.ended) cue.Add("credits");
            // A new day outranks a moment change: it raises the count call and cue, and the new
            // moment's own call is skipped. The bound check keeps an index past the end of moments
            // from throwing.
            if (after.day > before.day) { pa.Add("count"); cue.Add("count"); }
            else if (after.momentIndex > before.momentIndex && after.momentIndex < moments.Count)
            {
                var moment = CallFor(moments[after.momentIndex]);
                if (moment != null) pa.Add(moment);
            }
            if (after.mealPending && !before.mealPending)
            {
                pa.Add("chow");
                // The movement cue plays only when the meal comes due at moment 0; at later
                // moments only the chow call sounds.
                if (after.momentIndex == 0) cue.Add("chow-movement");
            }
            if (after.emergency && !before.emergency) { pa.Add("lockdown"); cue.Add("emergency"); }
            if (!after.emergency && before.emergency) pa.Add("all-clear");
            if (after.segregated && !before.segregated) cue.Add("segregation");
            if (!string.IsNullOrEmpty(after.incidentId) && after.incidentId != before.incidentId) cue.Add("incident");
            if (after.visits > before.visits) cue.Add("visitation");
            if (after.rumours > before.rumours) cue.Add("rumour");
            // Paging runs whenever time moved, including a moment index that went backward, and
            // fires on every third position of day*5+momentIndex. The ((x % 3) + 3) % 3 form keeps
            // the remainder in 0..2 for negative x. Example: day 2, moment 2 gives 12, remainder
            // 0, so a page; day 2, moment 3 gives 13, remainder 1, so none.
            if ((after.day > before.day || after.momentIndex != before.momentIndex) && ((after.day * 5 + after.momentIndex) % 3 + 3) % 3 == 0) pa.Add("page");
            // Every cue raised above appears in CueOrder, so tolling is null only when no cue
            // fired.
            var tolling = CueOrder.FirstOrDefault(cue.Contains);
            return pa.Select(c => "pa:" + c).Concat(tolling == null ? Array.Empty<string>() : new[] { "cue:" + tolling }).ToArray();
        }

        public static string DistanceFor(string roomId, string roomName)
        {
            // The room id prefix is checked first and ordinally, so a segregation room is a vent
            // even if its name contains "Cell".
            if ((roomId ?? "").StartsWith("segregation-", StringComparison.Ordinal)) return "vent";
            if ((roomName ?? "").Contains("Cell")) return "cell";
            return "corridor";
        }
    }
}
