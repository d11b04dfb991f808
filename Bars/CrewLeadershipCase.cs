using System;
using Bars.Gameplay;

namespace Bars
{
    /// <summary>
    /// One recorded call of the crew leadership rules: its operation, inputs and what native
    /// answered. Which fields matter depends on the operation.
    /// </summary>
    [Serializable] public sealed class CrewLeadershipCase
    {
        public string name, operation, reason, summary, crewName, zoneName, worldSeed, ruling;
        public int rankIndex, daysServed, respect, memberSet, day, credits, heat;
        public bool leads, leading, returnsNull;
        public CrewStanding standing;
        public CrewCommand command;
        public CrewCommandOutcome expected;
    }
}
