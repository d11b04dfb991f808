using System;

namespace Bars.Gameplay
{
    /// <summary>
    /// The player's standing as a crew member: the open order, what was carried and refused, how
    /// the crew answered a refusal, and where staff and intelligence stand with the player.
    /// </summary>
    [Serializable]
    public sealed class CrewStanding
    {
        public bool hasOrder, validated, dropout, greenLitByOwnCrew, transferRequired;
        public CrewOrder order = new CrewOrder();
        public int ordersCompleted, refusals, seenWithIntelligence, lastDisciplineDay, validatedDay;
        /// <summary>"" until the crew has disciplined the player, then LIGHT, MEDIUM or HEAVY.</summary>
        public string lastDiscipline = "";
        /// <summary>NONE, APPROACHED, COMPLETE or ABANDONED.</summary>
        public string debrief = "NONE";

        public CrewStanding Copy()
        {
            var copy = (CrewStanding)MemberwiseClone();
            copy.order = (order ?? new CrewOrder()).Copy();
            return copy;
        }
    }
}
