using System;

namespace Bars.Gameplay
{
    /// <summary>
    /// The long view of the pregnancy. Lives apart from the ledger
    /// because its rule bag is pinned by digest; the last-act line
    /// rides here too.
    /// </summary>
    [Serializable]
    public sealed class CareerPregnancyState
    {
        public PregnancyState pregnancy = new PregnancyState();
        public string pregnancyDigest;
        /// <summary>What the story's last act said, in one line.</summary>
        public string lastNotice = "";
        public long startedAtRevision;

        /// <summary>
        /// pregnancy.Copy is called without a check, so pregnancy must stay non-null.
        /// </summary>
        public CareerPregnancyState Copy() => new CareerPregnancyState
        {
            pregnancyDigest = pregnancyDigest,
            lastNotice = lastNotice,
            startedAtRevision = startedAtRevision,
            pregnancy = pregnancy.Copy()
        };
    }

    /// <summary>
    /// What the surface is told about a pregnancy; <see cref="active"/>
    /// says whether one is live.
    /// </summary>
    public sealed class CareerPregnancyView
    {
        public bool active;
        public bool delivered;
        /// <summary>
        /// One line about where it stands; blank when no pregnancy is live.
        /// </summary>
        public string summary;
        public string stage;
        public string childName;
        public string lastNotice;
        public int daysToDue;
        public int prenatalVisits;
        public int missedVisits;
        public string nursery;
    }
}
