using System;

namespace Bars.Gameplay
{
    // A standoff with a subject, on the move from one room to another.
    [Serializable]
    public sealed class ExtractionStandoff
    {
        public int day;
        public int momentIndex;
        /// <summary>
        /// A shallow copy: the strings are shared, and because they are immutable this is enough
        /// for this type.
        /// </summary>
        public ExtractionStandoff Copy() => (ExtractionStandoff)MemberwiseClone();

        public string subjectId = "";
        public string subjectName = "";
        public string reason = "";
        public string fromRoomId = "";
        public string toRoomId = "";
    }

    // The order to extract a subject: the standoff, the refusal roll against its threshold, and the team.
    [Serializable]
    public sealed class ExtractionOrder
    {
        public ExtractionStandoff standoff;
        public bool teamFormed;
        public bool complied;
        public int refusalThreshold;
        public int refusalRoll;
        public Extraction extraction;
        public ExtractionOfficer[] team = Array.Empty<ExtractionOfficer>();
        public string notice = "";
    }

    [Serializable]
    public sealed class ExtractionChoice
    {
        public int steps;
        public int landed;
        public bool pinned;
        public bool winded;
        public bool restrained;
        public bool legRestraints;
        public string key = "";
        public string label = "";
        public string consequence = "";
    }

    // What a confirmed extraction concluded.
    [Serializable]
    public sealed class ExtractionOutcome
    {
        public ExtractionOrder order;
        public bool moved;
        public bool restrained;
        public bool legRestraints;
        public bool winded;
        public string answer = "";
        public string roomId = "";
        public string notice = "";
    }
}
