/*
 * Holds one rank of the career's promotion track, used by BarsOnlineCareer's promotionTrack and
 * nextPromotion.
 */
using System;

namespace Bars.Online
{
    public sealed class BarsPromotionRank
    {
        public int level;
        public string name = "";
        public bool reached;
        public string authority = "";
        public string[] duties = Array.Empty<string>();
        public string requirement = "";
    }
}
