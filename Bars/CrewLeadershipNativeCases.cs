using System;
using Bars.Gameplay;

namespace Bars
{
    /// <summary>Native crew leadership recorded as cases, for <see cref="BarsCrewLeadershipVerification"/>.</summary>
    [Serializable] public sealed class CrewLeadershipNativeCases
    {
        public int schemaVersion;
        public SourceDigest[] sources;
        public CrewLeadershipMemberSet[] memberSets;
        public CrewLeadershipCase[] cases;
        /// <summary>How often native took each branch, ordered by branch id.</summary>
        public DevelopmentValue[] coverage;
    }
}
