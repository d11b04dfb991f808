/*
 * Decides whether a fall in health or the end of a recovery becomes a condition, and checks that
 * no condition was lost. AgeAt clamps intake age to 18..100 and adds one per 30 days after day 1,
 * so intake age 25 on day 61 gives 27.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    public static class WorldConditionRules
    {
        /// <summary>Inmate ages advance monthly, on a 30-day month.</summary>
        public static int AgeAt(int intakeAge, int day) => (int)Math.Min(100,
            Math.Max(18, Math.Min(100, intakeAge)) +
            Math.Max(0, (long)day - 1) / 30);

        public static GameInjuryResult AfterWorld(ConditionCatalog c, string seed, string name, int intakeAge,
                                                  int day, GameCondition[] conditions, int recoveryBefore,
                                                  int recoveryAfter, int healthBefore, int healthAfter,
                                                  int sequenceAfter, bool handFracture = false) {
            int drop = Math.Max(0, healthBefore - healthAfter);
            string kind = null;
            int severity = 6;
            // A recovery that has just ended takes priority over any health drop and yields
            // recovering-injury at severity 6.
            if (recoveryBefore > 0 && recoveryAfter == 0) {
                kind = "recovering-injury";
            } else if (drop >= 18 || handFracture) {
                // The roll is fixed by seed and sequence, so replays agree. A hand fracture forces
                // fracture. Otherwise drops of 34 or more fracture when the roll is under 40,
                // rolls under 55 give a concussion, and the rest add nothing.
                long roll = ConditionRules.StableHash(seed + "|" + sequenceAfter + "|injury") % 100;
                kind = handFracture ? "fracture"
                    : drop >= 34 && roll < 40 ? "fracture"
                    : roll < 55 ? "concussion" : null;
                // Severity is drop / 6 held to 1..10, so a drop of 40 gives 6.
                severity = Math.Max(1, Math.Min(10, drop / 6));
            }
            return kind == null
                ? new GameInjuryResult { conditions = conditions.Select(v => v.Copy()).ToArray() }
                : ConditionRules.Injury(c, seed, string.IsNullOrWhiteSpace(name) ? "resident" : name,
                                        day, AgeAt(intakeAge, day), conditions, kind, severity);
        }

        /// <summary>
        /// True only when every prior condition id survives and any reported burn or new scar
        /// appears in the result's list.
        /// </summary>
        public static bool Complete(GameCondition[] before, GameInjuryResult result) =>
            before.All(c => result.conditions.Any(n => n.id == c.id))
            && (!result.hasBurn || result.conditions.Any(c => c.id == result.burn.id))
            && (!result.hasNewScar || result.conditions.Any(c => c.id == result.newScar.id));
    }
}
