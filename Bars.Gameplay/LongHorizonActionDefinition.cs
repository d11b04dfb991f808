/*
 * One catalog lifetime action; catalog validation needs its id among those the rules name.
 */
using System;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class LongHorizonActionDefinition
    {
        public string id, label, risk;
        /// <summary>
        /// Zero or more; the catalog rejects a negative cost.
        /// </summary>
        public int staminaCost;
    }
}
