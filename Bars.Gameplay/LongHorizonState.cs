using System;

namespace Bars.Gameplay
{
    /// <summary>
    /// The lifetime goals: the release case, the escape record and the retirement record. The
    /// meters that are not zero on a new career (conduct, outside support, secrecy, clean record)
    /// and the three outcome texts are the neutral reading a role leaves untouched.
    /// </summary>
    [Serializable]
    public sealed class LongHorizonState
    {
        public string careerStatus = LongHorizonRules.Active;
        public bool hasAchievedAtMoment;
        public long achievedAtMoment;
        public bool hasLastEscapeAttemptRound;
        public long lastEscapeAttemptRound;
        public int legalKnowledge, casePreparation, conduct = 50, outsideSupport = 15, filings, hearings;
        public int escapeReadiness, escapeOpportunity, escapeSecrecy = 50, escapeAttempts;
        public int serviceCredits, pensionStanding, financialReserve, cleanRecord = 50, retirementFilings;
        public string excavationCellId = "";
        public int excavationProgress, excavationDiscoveries;
        public string lastLegalOutcome = "No petition has been heard.";
        public string lastEscapeOutcome = "No escape has been attempted.";
        public string lastRetirementOutcome = "No retirement package has been filed.";
        public bool lifeWithoutParole;

        /// <summary>Every field is a value or a string, so a shallow copy is a whole one.</summary>
        public LongHorizonState Copy() => (LongHorizonState)MemberwiseClone();
    }
}
