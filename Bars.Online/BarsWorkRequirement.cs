using System;

namespace Bars.Online
{
    /// <summary>Today's work call: the assignment, its posts, and whether the player was there, excused, or missed it.</summary>
    public sealed class BarsWorkRequirement
    {
        public bool open;
        public int day;
        public string assignmentId = "";
        public string assignmentName = "";
        public string kind = "";
        public string primaryLocationName = "";
        public string[] postLocationNames = Array.Empty<string>();
        public bool atPost;
        public bool settled;
        /// <summary>Null unless the day was excused, and then the excuse.</summary>
        public string excused;
        public int misses;
        public int streak;
        public string summary = "";
    }
}
