using System;

namespace Bars.Online
{
    /// <summary>A job or post, with what it takes and whether the player holds it, may take it, or has it open.</summary>
    public sealed class BarsDutyAssignment
    {
        public string id = "";
        public string name = "";
        public string kind = "";
        public string role = "";
        public string location = "";
        public int minimumLevel;
        public int payBonus;
        public string[] focusAxes = Array.Empty<string>();
        public string[] duties = Array.Empty<string>();
        public string description = "";
        public BarsAssignmentRequirement[] requirements = Array.Empty<BarsAssignmentRequirement>();
        public bool unlocked;
        public bool selected;
        public bool eligible;
        public string opening = "";
    }
}
