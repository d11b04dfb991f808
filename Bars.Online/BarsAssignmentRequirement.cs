namespace Bars.Online
{
    /// <summary>One condition of an assignment, with the player's progress toward it.</summary>
    public sealed class BarsAssignmentRequirement
    {
        public string id = "";
        public string label = "";
        public int current;
        public int target;
        public bool complete;
    }
}
