using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// Deeper work-tour state beside the ledger's rule bag. The objectives
    /// and metrics names stay as persisted compatibility.
    /// </summary>
    [Serializable]
    public sealed class CareerLoopState
    {
        public string shiftDigest;
        public string eventDigest;
        public DailyObjective[] objectives;
        public ObjectiveMetrics metrics;
        public string lastHeadline = "";
        public string lastNarrative = "";
        public int hospitalVisits;

        /// <summary>Whether you are still laid up.</summary>
        public int recoveryTurns;
        public OperationStatus operations = new OperationStatus();

        /// <summary>
        /// Discipline and privilege. These stay in the work-tour document,
        /// outside the pinned engine rule bag.
        /// </summary>
        public int segregationTurns;
        /// <summary>
        /// When segregation ends, measured in clock milliseconds. Zero
        /// means released.
        /// </summary>
        public long segregationReleaseAtMillis;
        /// <summary>
        /// Both segregation gauges start at 50 for a new save.
        /// </summary>
        public int segregationMorale = 50;
        public int segregationIrritation = 50;
        /// <summary>
        /// Starts as "" so a save made before any segregation still holds a string, not null.
        /// </summary>
        public string segregationReturnLocationId = "";

        /// <summary>
        /// MemberwiseClone copies every value and string field, so a new scalar field added here is
        /// carried over on its own. A new reference field stays shared with the original until a
        /// line is added below.
        /// </summary>
        public CareerLoopState Copy()
        {
            var copy = (CareerLoopState)MemberwiseClone();
            // objectives and metrics start out null, and Select or Copy on a null throws, so both
            // must be set before Copy is called.
            copy.objectives = objectives.Select(o => o.Copy()).ToArray();
            copy.metrics = metrics.Copy();
            copy.operations = operations.Copy();
            return copy;
        }
    }

    /// <summary>
    /// Work-tour view overlays, computed from the ledger and these overlay
    /// facts, never stored.
    /// </summary>
    public sealed class CareerLoopView
    {
        public long roundId;
        public long segregationReleaseAtMillis;
        public bool acted;
        public bool atPost;
        public int recoveryTurns;
        public int segregationTurns;
        public int missedWork;
        public int workStreak;
        public DailyObjective[] objectives;
        public string rank;
        public string moment;
        public string condition;
        public string lastHeadline;
        public string lastNarrative;
        public int workPulled;
        public OperationStatus operations;
        public string workExcuse = "";
        public string attendanceLine = "";
        public string rosterLine = "";
    }

    /// <summary>
    /// Materials the mailroom has handed you. Its own sub-document, so
    /// the pinned files stay unchanged.
    /// </summary>
    [Serializable]
    public sealed class CareerMakeupState
    {
        public string[] owned = Array.Empty<string>();

        /// <summary>
        /// string[] Clone is shallow, but strings are immutable, so the copy is still independent.
        /// </summary>
        public CareerMakeupState Copy() => new CareerMakeupState
        {
            owned = (string[])owned.Clone()
        };
    }

    public sealed class CareerMakeupView
    {
        public bool shelf;
        public string refusal;
        public string[] owned;
    }

    /// <summary>
    /// Institutional roster: the founder and your gained badges.
    /// </summary>
    public sealed class CareerOrganizationMemberView
    {
        public string name;
        /// <summary>Display row rank from the institution's own ladder.</summary>
        public string rank;
        public int rankIndex;
        public bool promoteEnabled;
    }

    public sealed class CareerGreenLightView
    {
        /// <summary>
        /// Matched against resident ids, not display names; targetName carries the label.
        /// </summary>
        public string targetResidentId;
        public string targetName;
        public string reason;
        public int rewardCredits;
    }

    public sealed class CareerGreenLightTargetView
    {
        public string id;
        public string label;
    }

    public sealed class CareerOrganizationView
    {
        /// <summary>The department work-tour's section heading.</summary>
        public string crewLabel;
        /// <summary>What the department is called.</summary>
        public string name;
        /// <summary>Your current rung by name.</summary>
        public string playerRank;
        /// <summary>What a member of your rank is called in the rows.</summary>
        public string recruitLabel;
        public bool active;
        public bool playerFounded;
        public bool canJoin;
        /// <summary>Your clock entitles you to establish a department.</summary>
        public bool canCreate;
        public int level;
        public int joinLevel;
        /// <summary>The earned badge required to establish the department.</summary>
        public int createLevel;
        public int influence;
        /// <summary>Your own rung index.</summary>
        public int playerRankIndex;
        public int credits;
        public string[] ranks;
        public int[] rankLevels;
        /// <summary>Credits per granted rung, same indexing as <c>ranks</c>.</summary>
        public int[] greenLightRewards;
        public CareerOrganizationMemberView[] members;
        public CareerGreenLightView[] greenLights;
        public CareerGreenLightTargetView[] greenLightTargets;
    }

    /// <summary>
    /// The prisoner's record as the world holds it -- conflict,
    /// discipline, skills.
    /// </summary>
    [Serializable]
    public sealed class CareerPersonState
    {
        public ConflictCrew crew = new ConflictCrew();
        public ConflictGreenLight[] greenLights = Array.Empty<ConflictGreenLight>();
        public JacketState jacket = new JacketState();
        public int fightsWon;
        public int fightsLost;
        public int fightTechnique;
        public int extortions;
        public int robberies;
        public int shakedowns;
        public int jumps;
        public string[] ownedItemIds = Array.Empty<string>();
        public ResidentConditionChart[] residentMarks = Array.Empty<ResidentConditionChart>();
        public DisciplineRecord discipline = new DisciplineRecord();
        public DevelopmentState development = new DevelopmentState();
        public string conflictDigest;
        public string developmentDigest;
        public string disciplineDigest;
        public string pendingCameraReviewRoomId = "";
        public string pendingCameraReviewDetail = "";
        /// <summary>
        /// -1 stands for no pending camera review, since 0 could be a real sequence.
        /// </summary>
        public int pendingCameraReviewSequence = -1;
        public long startedAtRevision;
        public int staffInterventions;
        public int pendingShotCode;
        /// <summary>
        /// Defaults to true, so an unset pending shot counts as strong evidence.
        /// </summary>
        public bool pendingShotEvidenceStrong = true;

        /// <summary>
        /// Lists every field by hand; a field left out of this initializer falls back to its
        /// default in the copy and is lost.
        /// </summary>
        public CareerPersonState Copy() => new CareerPersonState
        {
            conflictDigest = conflictDigest,
            developmentDigest = developmentDigest,
            disciplineDigest = disciplineDigest,
            startedAtRevision = startedAtRevision,
            crew = crew.Copy(),
            greenLights = greenLights.Select(g => g.Copy()).ToArray(),
            jacket = jacket.Copy(),
            fightsWon = fightsWon,
            fightsLost = fightsLost,
            fightTechnique = fightTechnique,
            extortions = extortions,
            robberies = robberies,
            shakedowns = shakedowns,
            jumps = jumps,
            ownedItemIds = (string[])ownedItemIds.Clone(),
            residentMarks = residentMarks.Select(m => m.Copy()).ToArray(),
            discipline = discipline.Copy(),
            development = development.Copy(),
            pendingCameraReviewRoomId = pendingCameraReviewRoomId,
            pendingCameraReviewDetail = pendingCameraReviewDetail,
            pendingCameraReviewSequence = pendingCameraReviewSequence,
            staffInterventions = staffInterventions,
            pendingShotCode = pendingShotCode,
            pendingShotEvidenceStrong = pendingShotEvidenceStrong,
        };
    }

    /// <summary>
    /// Disclosed consequences for one action on a catalog person.
    /// </summary>
    public sealed class PersonActionView
    {
        public string id;
        public string label;
        public string category;
        public string risk;
        public string description;
        public string operationType;
        public string disabledReason;
        public bool enabled;
    }

    /// <summary>One catalog resident as the prisoner's counterpart:
    /// relationship values, actions with disclosed consequences, and
    /// the lasting marks read from what they saw.</summary>
    public sealed class PersonChoiceView
    {
        public string id;
        public string label;
        public string relationshipLabel;
        public int affinity;
        public int respect;
        public int tension;
        public int trust;
        public int fear;
        public int debt;
        public int encounters;
        public string[] visibleMarks;
        public PersonActionView[] actions;
        /// Someone in the same room as the prisoner.
        public bool withinReach;
    }

    /// <summary>Formal findings from the institution's own record.</summary>
    public sealed class CareerReportView
    {
        public string id;
        public string title;
        public string severity;
        public string reportLanguage;
        public string locationName;
        public int code;
        public int day;
        public int momentIndex;
        public int sanctionUntilDay;
        public string stage;
        public int segregationDays;
        public int goodTimeDaysLost;
        public string finding;
        public string forum;
        public bool open;
        public bool contested;
        public bool staffRepresentative;
        public bool lostJob;
        public bool extraDuty;
        public string[] privilegesLost;
    }

    /// <summary>Person surface: jacket, money, organization, reports.</summary>
    public sealed class CareerPersonView
    {
        /// <summary>What the department is called.</summary>
        public string organizationName;
        public string disciplineSummary;
        public bool organizationActive;
        public bool playerFounded;
        public bool jacketIssued;
        public bool jacketWorn;
        public bool cameraReviewPending;
        public int organizationMembers;
        public int influence;
        public int treasury;
        /// Your own rung index.
        public int playerRankIndex;
        public int fightsWon;
        public int fightsLost;
        public int extortions;
        public int robberies;
        public int shakedowns;
        public int jumps;
        /// Incidents correctional staff intervened in on the prisoner's
        /// side during the stay.
        public int staffInterventions;
        public int openReports;
        public int markedResidents;
        public int goodTimeDaysLost;
        public string[] ownedItemIds;
        public string[] privilegesSuspended;
        public DevelopmentValue[] skills;
        public PersonChoiceView[] people;
        public CareerReportView[] reports;
        public CareerOrganizationView organization;
    }
}
