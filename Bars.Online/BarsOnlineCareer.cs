using System;

namespace Bars.Online
{
    /// <summary>The player's career as the server reports it: level, rank, classification, promotion track and duty assignments.</summary>
    public sealed class BarsOnlineCareer
    {
        public string role = "";
        public int xp;
        public int level;
        /// <summary>Null at the top of the level curve.</summary>
        public int? nextLevelXp;
        public string formalRank = "";
        public int corruption;
        public int actionsTaken;
        /// <summary>Both null when the server sends no classification.</summary>
        public int? classificationLevel;
        public string classificationLabel;
        public BarsPromotionRank[] promotionTrack = Array.Empty<BarsPromotionRank>();
        public BarsDutyAssignment assignment;
        public BarsDutyAssignment[] assignments = Array.Empty<BarsDutyAssignment>();
        /// <summary>Null when there is no further rank.</summary>
        public BarsPromotionRank nextPromotion;
        public string workRule = "";
        public string careerStatus = "ACTIVE";
    }
}
