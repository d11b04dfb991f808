/*
 * Scores pairs of offline residents and picks events aimed at an inmate player. Friction, Warmth
 * and Deal are pair scorers that plug into RankedPair, which keeps the best pair and breaks ties
 * with a seeded hash. TargetedCandidates builds up to two candidate events, each with a chance in
 * thousandths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    public sealed class RoomTargetedCandidate
    {
        public string type;
        public int chancePermille;
        public OfflinePopulationResident resident;
    }

    public static class RoomActivityRules
    {
        /// <summary>
        /// Applies an xor-multiply hash over the characters and masks it to a non-negative long
        /// after each step, so the value depends only on the string and is the same on every run.
        /// </summary>
        public static long StableHash(string value)
        {
            long hash = 2166136261;
            foreach (char ch in value) hash = (hash ^ ch) * 16777619 & long.MaxValue;
            return hash;
        }
        /// <summary>
        /// Missing records count as zero fatigue and tension. Low patience raises the score and low
        /// risk tolerance lowers it. The 25-point carry reads only the first resident's record, so
        /// argument order matters. With aggression 60 and 40, patience and risk 50 each, and no
        /// records, the score is 50 + 16 + 0 - 16 + 0 = 50.
        /// </summary>
        public static int Friction(OfflinePopulationResident first,
            OfflinePopulationResident second, IReadOnlyDictionary<string, NpcLifecycleRecord> records)
        {
            records.TryGetValue(first.id, out NpcLifecycleRecord firstRecord);
            records.TryGetValue(second.id, out NpcLifecycleRecord secondRecord);
            NpcBehavior firstBehavior = first.persona.behaviorWeights, secondBehavior = second.persona.behaviorWeights;
            int fatigue = ((firstRecord?.fatigue ?? 0) + (secondRecord?.fatigue ?? 0)) / 2;
            int tension = ((firstRecord?.socialTension ?? 0) + (secondRecord?.socialTension ?? 0)) / 2;
            int patience = (200 - firstBehavior.patience - secondBehavior.patience) / 2;
            int risk = (200 - firstBehavior.riskTolerance - secondBehavior.riskTolerance) / 2;
            int carry = firstRecord?.lastCounterpartId == second.id &&
                (firstRecord.lastIncidentType == "argument" ||
                    firstRecord.lastIncidentType == "gang-friction") ? 25 : 0;
            return (firstBehavior.aggression + secondBehavior.aggression) / 2 + patience / 3 +
                fatigue / 4 - risk / 3 +
                tension / 3 + carry;
        }

        /// <summary>
        /// Sociability weighs three fifths and cooperation one fifth; both residents at 50 on each
        /// give 60 + 20 = 80.
        /// </summary>
        public static int Warmth(OfflinePopulationResident a, OfflinePopulationResident b)
        {
            return (a.persona.behaviorWeights.sociability + b.persona.behaviorWeights.sociability) * 3 / 5 +
                (a.persona.behaviorWeights.cooperation + b.persona.behaviorWeights.cooperation) / 5;
        }
        /// <summary>
        /// Ambition weighs three fifths, plus one fifth of how far the combined honesty falls below
        /// 200.
        /// </summary>
        public static int Deal(OfflinePopulationResident a, OfflinePopulationResident b)
        {
            return (a.persona.behaviorWeights.ambition + b.persona.behaviorWeights.ambition) * 3 / 5 +
                (200 - a.persona.behaviorWeights.honesty - b.persona.behaviorWeights.honesty) / 5;
        }

        /// <summary>
        /// Checks every unordered pair and keeps the highest score. A tie goes to the smaller hash
        /// of seed and both ids, so the same pool and seed pick the same pair. Fewer than two
        /// residents yield an empty array.
        /// </summary>
        public static OfflinePopulationResident[] RankedPair(OfflinePopulationResident[] pool,
            string seed, Func<OfflinePopulationResident, OfflinePopulationResident, int> score)
        {
            OfflinePopulationResident[] best = Array.Empty<OfflinePopulationResident>();
            int bestScore = int.MinValue;
            long bestHash = long.MaxValue;
            for (int firstIndex = 0; firstIndex < pool.Length; firstIndex++)
                for (int secondIndex = firstIndex + 1; secondIndex < pool.Length; secondIndex++)
                {
                    int candidateScore =
                        score(pool[firstIndex], pool[secondIndex]);
                    long candidateHash = StableHash(seed + "|" + pool[firstIndex].id + "|" + pool[secondIndex].id);
                    if (candidateScore <= bestScore &&
                        (candidateScore != bestScore || candidateHash >= bestHash)) continue;
                    best = new[] { pool[firstIndex], pool[secondIndex] };
                    bestScore = candidateScore;
                    bestHash = candidateHash;
                }
            return best;
        }

        public static RoomTargetedCandidate[] TargetedCandidates(string role, CareerMeters stats,
            OfflinePopulationResident[] residents, IReadOnlyDictionary<string, ResidentRelationship> relationships,
            bool officerPresent, bool blocked)
        {
            if (role != "Inmate" || blocked) return Array.Empty<RoomTargetedCandidate>();
            var result = new List<RoomTargetedCandidate>();
            // The watcher is an inmate with little fear, a grievance and enough aggression, where
            // the aggression bar drops from 45 to 35 at weak memory 3 or more. The highest tension
            // plus aggression/10 wins, with ties broken by id.
            OfflinePopulationResident watcher = residents
                .Where(r => relationships.TryGetValue(r.id, out ResidentRelationship rel) && r.role == "Inmate" && rel.fear < 6 &&
                    (rel.tension >= 6 || rel.debt <= -3 || rel.memorySnitch >= 2 && rel.tension >= 3 ||
                     rel.memoryWeak >= 3) &&
                    r.persona.behaviorWeights.aggression >= (rel.memoryWeak >= 3 ? 35 : 45))
                .OrderByDescending(r => relationships[r.id].tension + r.persona.behaviorWeights.aggression / 10)
                .ThenBy(r => r.id, StringComparer.Ordinal).FirstOrDefault();
            // Chance is 160 plus 20 per tension, 30 per weak memory and 40 per snitch memory,
            // capped at 600; tension 7 alone gives 300.
            if (watcher != null)
                result.Add(new RoomTargetedCandidate
                {
                    type = "confrontation", resident = watcher,
                    chancePermille = Math.Min(600, 160 + relationships[watcher.id].tension * 20 +
                        relationships[watcher.id].memoryWeak * 30 + relationships[watcher.id].memorySnitch * 40)
                });
            // Heat 8 gives a chance of 160, and from heat 40 the bonus caps at 200, giving 320.
            // The most disciplined officer is attached, or null if none is listed.
            if (officerPresent && stats.heat >= 8)
                result.Add(new RoomTargetedCandidate
                {
                    type = "staff-search", chancePermille = 120 + Math.Min(200, stats.heat * 5),
                    resident = residents.Where(r => r.role == "Officer")
                        .OrderByDescending(r => r.persona.behaviorWeights.discipline)
                        .ThenBy(r => r.id, StringComparer.Ordinal).FirstOrDefault()
                });
            return result.ToArray();
        }
    }
}
