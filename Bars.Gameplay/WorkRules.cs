/*
 * Resolves each day's work assignment as attended, excused or missed. Resolve normalizes the
 * stored record into a new copy and ignores days already resolved. It then either lengthens the
 * attendance streak or counts a miss and attaches an escalating consequence from the catalog.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable] public sealed class WorkRecord
    {
        public int misses;
        public int streak;
        public int lastResolvedDay;
        public int lastMissedDay;
        public int docked;
        public int writeUps;
        public int pulled;
        public int[] attended = Array.Empty<int>();
    }

    [Serializable] public sealed class WorkConsequence
    {
        public string severity;
        public string headline;
        public string notice;
        public int disciplineDelta;
        public int segregationMinutes;
        public bool pullAssignment;
    }

    [Serializable] public sealed class WorkResolution
    {
        public WorkRecord record;
        public WorkConsequence consequence;
        public bool attended;
        public bool excused;
        public bool redeemed;
    }

    public static class WorkRules
    {
        static int Clamp(int n, int max) => Math.Max(0, Math.Min(max, n));

        /// <summary>
        /// Always returns a new record: counts clamp to 0..999, days clamp to 0..1000000, and
        /// attended keeps its first 30 positive entries; a null source gives all zeros.
        /// </summary>
        public static WorkRecord Normalize(WorkRecord source) {
            var r = source ?? new WorkRecord();
            return new WorkRecord {
                misses = Clamp(r.misses, 999),
                streak = Clamp(r.streak, 999),
                lastResolvedDay = Clamp(r.lastResolvedDay, 1000000),
                lastMissedDay = Clamp(r.lastMissedDay, 1000000),
                docked = Clamp(r.docked, 1000000),
                writeUps = Clamp(r.writeUps, 999),
                pulled = Clamp(r.pulled, 999),
                attended = (r.attended ?? Array.Empty<int>()).Select(d => Clamp(d, 1000000)).Where(d => d > 0).Take(30).ToArray()
            };
        }

        public static WorkResolution Resolve(GameplayCatalog catalog, WorkRecord source, int day, bool atPost, bool excused = false) {
            var record = Normalize(source);
            int safeDay = Clamp(day, 1000000);
            var result = new WorkResolution { record = record };
            // Day 0, and any day at or before lastResolvedDay, returns the normalized record
            // unchanged, with no flags and no consequence.
            if (safeDay <= 0 || record.lastResolvedDay >= safeDay) return result;
            record.lastResolvedDay = safeDay;
            // Excused days count as resolved but leave the streak and misses alone.
            if (excused) {
                result.excused = true;
                return result;
            }
            if (atPost) {
                record.streak++;
                // Every third consecutive attended day forgives one miss; e.g. misses 2 and streak
                // 2 become streak 3 and misses 1. Attended days are kept newest first, at most 30.
                result.redeemed = record.streak % 3 == 0 && record.misses > 0;
                if (result.redeemed) record.misses--;
                record.attended = new[] { safeDay }.Concat(record.attended).Take(30).ToArray();
                result.attended = true;
                return result;
            }
            record.misses++;
            // Misses 1 to 3 pick consequences 0 to 2, and every later miss reuses index 3, so a
            // fourth miss reads index 3.
            result.consequence = catalog.workConsequences[Math.Min(record.misses, 4) - 1];
            record.streak = 0;
            record.lastMissedDay = safeDay;
            record.docked++;
            if (result.consequence.disciplineDelta > 0) record.writeUps++;
            if (result.consequence.pullAssignment) record.pulled++;
            return result;
        }
    }
}
