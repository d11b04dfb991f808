/*
 * Declares the serializable state carried through a person transaction, plus the context it runs
 * in and the result it returns. PersonTransactionState bundles world, enforcement, inventory,
 * meters, relationships, knowledge, conditions and discipline. Its Copy calls Copy on nested
 * objects and rebuilds or clones each array. The result hands back a state together with the
 * interaction, fight, discipline report and injury outcomes.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// MemberwiseClone suffices for Copy because every field is a value type or an immutable
    /// string.
    /// </summary>
    [Serializable] public sealed class PersonEnforcementState
    {
        public int staffInterventions;
        public int investigationCases;
        public int pendingShotCode;
        public bool pendingShotEvidenceStrong = true;
        public long segregationReleaseAtMillis;
        public string segregationReturnLocationId = "";
        public string pendingCameraReviewRoomId = "";
        public int pendingCameraReviewSequence = -1;
        public string pendingCameraReviewDetail = "";
        public string lastEnforcementNotice = "";
        public PersonEnforcementState Copy() => (PersonEnforcementState)MemberwiseClone();
    }

    [Serializable] public sealed class ResidentConditionChart
    {
        public string residentId;
        public GameCondition[] conditions = Array.Empty<GameCondition>();
        /// <summary>
        /// Each condition is copied through its own Copy, so a null conditions array would throw
        /// here.
        /// </summary>
        public ResidentConditionChart Copy() => new ResidentConditionChart { residentId = residentId, conditions = conditions.Select(v => v.Copy()).ToArray() };
    }

    [Serializable] public sealed class PersonTransactionState
    {
        public ConflictWorld world = new ConflictWorld();
        public PersonEnforcementState enforcement = new PersonEnforcementState();
        public string[] ownedItemIds = Array.Empty<string>();
        public CareerMeters stats = new CareerMeters();
        public ShiftProgress progress = new ShiftProgress();
        public CareerVitals vitals = new CareerVitals();
        public ResidentRelationship[] relationships = Array.Empty<ResidentRelationship>();
        public ResidentKnowledgeRecord[] knowledge = Array.Empty<ResidentKnowledgeRecord>();
        public DevelopmentState development = new DevelopmentState();
        public GameCondition[] conditions = Array.Empty<GameCondition>();
        public ResidentConditionChart[] residentMarks = Array.Empty<ResidentConditionChart>();
        public DisciplineRecord discipline = new DisciplineRecord();
        public PersonTransactionState Copy() => new PersonTransactionState
        {
            world = world.Copy(), enforcement = enforcement.Copy(), ownedItemIds = (string[])ownedItemIds.Clone(),
            stats = stats.Copy(), progress = new ShiftProgress { xp = progress.xp, commissaryCredits = progress.commissaryCredits, decisions = progress.decisions },
            vitals = new CareerVitals { health = vitals.health, stamina = vitals.stamina, discipline = vitals.discipline, condition = vitals.condition, restrictions = (string[])vitals.restrictions.Clone() },
            relationships = relationships.Select(v => v.Copy()).ToArray(), knowledge = knowledge.Select(v => v.Copy()).ToArray(),
            development = development.Copy(), conditions = conditions.Select(v => v.Copy()).ToArray(),
            residentMarks = residentMarks.Select(v => v.Copy()).ToArray(), discipline = discipline.Copy()
        };
    }

    /// <summary>
    /// Carries per-request inputs: who acts, the day, moment and clock, the offline population and
    /// the IDs of connected residents.
    /// </summary>
    public sealed class PersonTransactionContext
    {
        public string role, actorId, playerName, worldSeed;
        public int day, momentIndex, intakeAge;
        public long nowMillis;
        public OperationStatus operations = new OperationStatus();
        public OfflinePopulationResident[] population = Array.Empty<OfflinePopulationResident>();
        public string[] connectedIds = Array.Empty<string>();
    }

    public sealed class PersonTransactionResult
    {
        /// <summary>
        /// Applied, duplicate and requiresHumanResponse default to false. The string and injury
        /// fields start non-null, while state, interaction, fight and report stay null until set.
        /// </summary>
        public bool applied, duplicate, requiresHumanResponse;
        public string message;
        public PersonTransactionState state;
        public PersonInteractionResult interaction;
        public FightRecord fight;
        public DisciplineOutcome report;
        public string practicedSkill = "";
        public string consumedOwnedItemId = "";
        public GameInjuryResult targetBurn = new GameInjuryResult();
        public GameInjuryResult playerInjury = new GameInjuryResult();
    }
}
