using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// Staff sanctions on residents after a fight or a shove, decided by the shared seen-fight
    /// rules: a resident sent goes to a segregation range for two days, and every resident
    /// written up gets a line saying why. Only the lifecycle records change, on a copy.
    /// </summary>
    public static class SanctionRules
    {
        /// <summary>Two days of five moments.</summary>
        public const int HeldTicks = 10;

        /// <summary>The resident the player fought, judged in the same decision, under the same key, as the player.</summary>
        public static SanctionResult ForPlayersFight(GameplayCatalog c, NpcLifecycleState lifecycle, string locationId, string fightKey,
            OfflinePopulationResident subject, OfflinePopulationResident[] population, int day, int moment)
        {
            var player = new SeenFightRules.Fighter { id = ExtractionTriggerRules.PlayerId, started = true, hitBack = true };
            var fighter = SeenFightRules.Resident(fightKey, subject.id, false, SeenFightRules.InCorner(c, locationId), Behavior(subject));
            var decision = SeenFightRules.Decide(fightKey, new[] { player, fighter });
            return Apply(lifecycle, decision, new[] { subject.id }, population, day, moment);
        }

        /// <summary>A fight between residents: the starter is drawn by aggression, and every fighter is judged.</summary>
        public static SanctionResult ForRoomFight(GameplayCatalog c, NpcLifecycleState lifecycle, string locationId, RoomSimulationEvent e,
            OfflinePopulationResident[] population, int day, int moment)
        {
            var ids = e.participantStatuses.Select(p => p.residentId).Distinct().ToArray();
            if (ids.Length == 0) return Apply(lifecycle, null, ids, population, day, moment);
            var behaviors = ids.Select(id => Behavior(population.FirstOrDefault(r => r.id == id))).ToArray();
            int starter = SeenFightRules.StarterIndex(e.id, behaviors.Select(b => b.aggression).ToArray());
            bool cornered = SeenFightRules.InCorner(c, locationId);
            var decision = SeenFightRules.Decide(e.id, ids.Select((id, i) => SeenFightRules.Resident(e.id, id, i == starter, cornered, behaviors[i])));
            return Apply(lifecycle, decision, ids, population, day, moment);
        }

        /// <summary>A resident who shoved the player: only staff who were watching can act on it, and he started it.</summary>
        public static SanctionResult ForShove(GameplayCatalog c, NpcLifecycleState lifecycle, string locationId, RoomSimulationEvent e,
            OfflinePopulationResident shover, bool observed, OfflinePopulationResident[] population, int day, int moment)
        {
            if (!observed) return Apply(lifecycle, null, Array.Empty<string>(), population, day, moment);
            string key = e.id + "|shove";
            var fighter = SeenFightRules.Resident(key, shover.id, true, SeenFightRules.InCorner(c, locationId), Behavior(shover));
            return Apply(lifecycle, SeenFightRules.Decide(key, new[] { fighter }), new[] { shover.id }, population, day, moment);
        }

        /// <summary>Health a fighter loses by his place in the fight: the first most, then less for each after.</summary>
        public static int RoomFightInjury(int participantIndex) => Math.Max(4, 18 - 6 * participantIndex);

        static NpcBehavior Behavior(OfflinePopulationResident resident) => resident?.persona?.behaviorWeights ?? new NpcBehavior();

        static SanctionResult Apply(NpcLifecycleState lifecycle, SeenFightRules.Decision decision, IEnumerable<string> judged,
            OfflinePopulationResident[] population, int day, int moment)
        {
            var state = lifecycle.Copy();
            var notices = new List<string>();
            if (decision == null) return new SanctionResult { state = state, notices = notices.ToArray() };
            int until = NpcLifecycleRules.TickFor(day, moment) + HeldTicks;
            foreach (string id in judged)
            {
                var verdict = decision.VerdictFor(id);
                var resident = population.FirstOrDefault(r => r.id == id);
                string name = resident?.displayName ?? "A resident";
                var record = state.records.FirstOrDefault(r => r.residentId == id);
                if (verdict == null) continue;
                if (verdict.Goes && record != null)
                {
                    record.segregationRoomId = GameplayCatalog.SegregationRange(EnforcementRules.SegregationRanges, resident?.slot ?? 0);
                    record.segregationUntilTick = until;
                    record.locationId = record.segregationRoomId;
                }
                notices.Add(SeenFightRules.Because(name, verdict.reason)
                    + (verdict.Goes ? "; staff took him to segregation." : "; he was written up and stays."));
            }
            return new SanctionResult { state = state, notices = notices.ToArray() };
        }
    }
}
