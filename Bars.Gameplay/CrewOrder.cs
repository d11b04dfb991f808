using System;

namespace Bars.Gameplay
{
    /// <summary>An order the crew has handed the player. An empty order has every text "" and every number 0.</summary>
    [Serializable]
    public sealed class CrewOrder
    {
        public string id = "", kind = "", targetName = "", detail = "";
        public int issuedDay, dueDay, creditsDemanded;

        public CrewOrder Copy() => (CrewOrder)MemberwiseClone();
    }
}
