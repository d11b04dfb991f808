/*
 * Keeps the career's health data in a serializable state with a copy method, next to a view class
 * that holds what the player sees of it. The state's Copy rebuilds the conditions array by copying
 * each condition and copies the outbreak, so a copied state holds no shared objects.
 */
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>Owns the career use of the engine health record and rendered condition chart.</summary>
    [System.Serializable]
    public sealed class CareerChartState
    {
        public string healthDigest;
        public string conditionDigest;
        public long startedAtRevision;
        /// <summary>
        /// This starts as an empty array, not null, so that Copy's Select can run on a fresh state.
        /// If it were null, Select would throw ArgumentNullException.
        /// </summary>
        public GameCondition[] conditions = System.Array.Empty<GameCondition>();
        public GameOutbreak outbreak = new GameOutbreak();
        public int sickCallDay;
        public string sickCallSummary = "";
        public string lastNotice = "";
        /// <summary>
        /// Copy maps every element through its own Copy into a new array and copies the outbreak
        /// through outbreak.Copy(). Strings, the long and the int are assigned directly, because
        /// strings are immutable and the others are values.
        /// </summary>
        public CareerChartState Copy()
        {
            return new CareerChartState
            {
                healthDigest = healthDigest,
                conditionDigest = conditionDigest,
                startedAtRevision = startedAtRevision,
                conditions = conditions.Select(c => c.Copy()).ToArray(),
                outbreak = outbreak.Copy(),
                sickCallDay = sickCallDay,
                sickCallSummary = sickCallSummary,
                lastNotice = lastNotice
            };
        }
    }
    /// <summary>Player-facing rendering of the career-owned chart.</summary>
    public sealed class CareerChartView
    {
        /// <summary>
        /// These fields start null and are left for whatever builds the view to fill in.
        /// </summary>
        public GameCondition[] conditions;
        public GameOutbreak outbreak;
        public int ageYears, recoveryPenalty, staminaCeiling, medicalDemand,
            conditioning, nutrition, dailyRecovery;
        public double frailty, resilience;
        public bool shortage, sickCallAvailable, sickCallFiledToday;
        public string lastSickCallSummary, lastNotice, bodyRule, clinicRule;
    }
}
