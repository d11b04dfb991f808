/*
 * Holds one commissary item for sale: its text, its price, and which axis it boosts and by how
 * much.
 */
using System;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class CommissaryItem
    {
        public string id;
        public string name;
        public string description;
        public string boostAxis;
        public string axisLabel;
        public int price;
        public int boostAmount;
    }
}
