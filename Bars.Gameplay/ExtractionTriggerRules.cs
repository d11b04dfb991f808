namespace Bars.Gameplay
{
    /// <summary>When a command leaves the player facing an extraction team.</summary>
    public static class ExtractionTriggerRules
    {
        /// <summary>The id the player goes by wherever residents and the player meet in one list.</summary>
        public const string PlayerId = "you";

        /// <summary>
        /// An inmate whom staff move into segregation, rather than one who walked there, stands at
        /// the door with the team: cuff up or refuse. A player already cuffed in the fight is
        /// simply carried off, so there is no standoff. Null when none arises.
        /// </summary>
        public static ExtractionStandoff PlayerStandoff(string role, string kind, string name, string fromRoomId, string toRoomId,
            string toRoomType, bool cuffed, int day, int momentIndex)
        {
            if (role != "Inmate" || kind == "move" || cuffed || fromRoomId == toRoomId || toRoomType != "segregation") return null;
            return new ExtractionStandoff
            {
                day = day,
                momentIndex = momentIndex,
                subjectId = PlayerId,
                subjectName = name,
                reason = "Staff are moving you to segregation.",
                fromRoomId = fromRoomId,
                toRoomId = toRoomId,
            };
        }
    }
}
