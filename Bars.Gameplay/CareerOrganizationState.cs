/*
 * Keeps two serializable career records: one wraps a CrewStanding for crew discipline, and one
 * wraps a CrewCommand for leading a crew. Each record's Copy duplicates the digest, revision and
 * notice, and copies its nested object through that object's own Copy. Beside each record sits a
 * view class of plain fields for display, and the command view carries an array of ruling options.
 */
namespace Bars.Gameplay
{
    [System.Serializable]
    public sealed class CareerCrewState
    {
        public string crewDisciplineDigest;
        public long startedAtRevision;
        /// <summary>
        /// The initializer assigns lastNotice and standing, which are declared below it;
        /// declaration order has no effect on the initializer. standing goes through
        /// standing.Copy(), so the copy shares no CrewStanding.
        /// </summary>
        public CareerCrewState Copy() { return new CareerCrewState { crewDisciplineDigest = crewDisciplineDigest, startedAtRevision = startedAtRevision, lastNotice = lastNotice, standing = standing.Copy() }; }
        public string lastNotice = "";
        /// <summary>
        /// This is created up front so that a fresh state always has a standing for Copy to copy. A
        /// null value would make Copy throw NullReferenceException.
        /// </summary>
        public CrewStanding standing = new CrewStanding();
    }
    public sealed class CareerCrewView
    {
        public bool visible, dropout, greenLitByOwnCrew, transferRequired, validated,
            hasOrder, overdue, debriefOffered;
        public int ordersCompleted, refusals, seenWithIntelligence, validatedDay, issuedDay,
            dueDay, creditsDemanded;
        public string crewName, summary, lastNotice, debrief, debriefLabel;
        public string orderKind, orderLabel, orderDetail, targetName, refusalInfraction;
    }
    [System.Serializable]
    public sealed class CareerCrewCommandState
    {
        public string crewLeadershipDigest;
        public long startedAtRevision;
        public string lastNotice = "";
        /// <summary>
        /// This is created up front so that Copy always has a command to duplicate.
        /// </summary>
        public CrewCommand command = new CrewCommand();
        /// <summary>
        /// Copy follows the same pattern as CareerCrewState.Copy, with command copied through
        /// command.Copy().
        /// </summary>
        public CareerCrewCommandState Copy() { return new CareerCrewCommandState { crewLeadershipDigest = crewLeadershipDigest, startedAtRevision = startedAtRevision, lastNotice = lastNotice, command = command.Copy() }; }
    }
    /// <summary>
    /// Each ruling offered in the command view carries an id, a label, an amount of credits and an
    /// enabled flag.
    /// </summary>
    public sealed class CrewRulingView
    {
        public string id, label;
        public int credits;
        public bool enabled;
    }
    public sealed class CareerCrewCommandView
    {
        public bool visible, leading, markedForTransfer, hasOpenMatter, lowMorale;
        public int territory, morale, mattersSettled, mattersIgnored, membersLost,
            matterCredits, credits, ordersCompleted, refusals;
        public string crewName, summary, readiness, lastNotice;
        public string matterKind, matterLabel, matterDetail, matterZone;
        public CrewRulingView[] rulings;
    }
}
