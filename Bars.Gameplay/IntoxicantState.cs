using System;

namespace Bars.Gameplay
{
    /// <summary>Where somebody is with intoxicants at the moment, as a value that is copied whole and never
    /// edited.</summary>
    [Serializable]
    public sealed class IntoxicationState
    {
        /// <summary>
        /// Empty whenever nothing is running. AdvanceMoment clears it on the moment the dose ends.
        /// </summary>
        public string activeId = "";

        /// <summary>Moments left of whatever is running. It ticks down with each moment; <c>0</c> is
        /// "nothing is on".</summary>
        public int momentsLeft;

        /// <summary>How badly it is showing. It eases off as the dose does, moment by moment.</summary>
        public int impairment;

        public int dependence,
            momentsSinceLast,
            timesUsed,
            creditsSpent,
            caughtCount;
        public string[] log = Array.Empty<string>();

        /// <summary>
        /// A running dose is tracked only through momentsLeft; activeId is not checked here.
        /// </summary>
        public bool Intoxicated => momentsLeft > 0;

        /// <summary>
        /// MemberwiseClone is shallow, and cloning log stops the copy and the original from sharing
        /// one array.
        /// </summary>
        public IntoxicationState Copy()
        {
            IntoxicationState copy = (IntoxicationState)MemberwiseClone();
            copy.log = (string[])log.Clone();
            return copy;
        }
    }

    /// <summary>What one choice about this changed.</summary>
    [Serializable]
    public sealed class IntoxicantOutcome
    {
        public bool applied;
        public IntoxicationState state;
        public string headline;
        public string notice;
        public int creditsDelta;
        public int heatDelta;
        public int healthDelta;
        public int staminaDelta;
        public int resolveDelta;

        /// <summary>Nonzero only when staff saw somebody under or found a tool on them.</summary>
        public int shotCode;

        /// <summary>The tool the thing was taken with. Empty when the thing needed nothing.</summary>
        public string toolId = "";

        /// <summary>Every piece of paraphernalia taken away by the finding.</summary>
        public string[] confiscated = Array.Empty<string>();
    }

    /// <summary>What passing a moment means for somebody's intoxication.</summary>
    [Serializable]
    public sealed class IntoxicantAdvance
    {
        public IntoxicationState state;
        public bool hasNotice;
        public string notice = "";
    }

    /// <summary>The result of trying to get hold of a piece of paraphernalia.</summary>
    [Serializable]
    public sealed class ParaphernaliaOutcome
    {
        public bool applied;
        public string headline;
        public string notice;
        public int creditsDelta;
        public int heatDelta;

        /// <summary>Empty when this was refused.</summary>
        public string itemId = "";

        /// <summary>Copied from the tool; empty when this was refused.</summary>
        public string routeId = "";
    }
}
