using System;

namespace Bars
{
    /// <summary>The crew members a recorded case raised a matter among.</summary>
    [Serializable] public sealed class CrewLeadershipMemberSet
    {
        public string[] members;
    }
}
