/*
 * Serializable data shapes for a persisted career and for the shift content it is played against.
 * CareerState is the root object that the save store encodes and versions by revision, holding
 * per-system state objects, meters and command receipts. CareerView holds the fields shown to the
 * player, and CommandResult carries a command's outcome with receipt, sounds and haptics.
 * ShiftCatalog checks fixed content counts and picks the day's condition and a role's rank. The
 * Copy methods are memberwise clones, with one clone of an array where a copy must not share it.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class CareerMeters
    {
        /// <summary>
        /// New careers start at respect 2, trust 2, integrity 3, resolve 3, purpose 2 and heat 0.
        /// </summary>
        public int respect = 2, trust = 2, integrity = 3, resolve = 3, purpose = 2, heat;
        /// <summary>
        /// Axis names are matched exactly and case-sensitively; any other name reads as 0.
        /// </summary>
        public int Get(string axis) { return axis == "respect" ? respect : axis == "trust" ? trust : axis == "integrity" ? integrity : axis == "heat" ? heat : axis == "resolve" ? resolve : axis == "purpose" ? purpose : 0; }
        /// <summary>
        /// A memberwise clone is a full copy here because every field is an int.
        /// </summary>
        public CareerMeters Copy() { return (CareerMeters)MemberwiseClone(); }
    }
    [Serializable] public sealed class CommandReceipt { public string commandId, kind, argument, message; public long revision; }
    [Serializable]
    public sealed class CareerState
    {
        /// <summary>
        /// Starts at 1 for newly created state.
        /// </summary>
        public int schemaVersion = 1;
        public string catalogVersion, catalogDigest, careerId, worldId, role, name, locationId, mode = "offline", assignmentId;
        public CharacterProfile character;
        public int residentSlot;
        public int day = 1, momentIndex, xp, credits, actionsTaken, discipline, health = 100, stamina = 100;
        /// <summary>
        /// Save requires 0 for a new career and exactly one more than the stored value on each
        /// later write.
        /// </summary>
        public long revision;
        public FixedWindow window; public CareerLoopState loop; public CareerRoutineState routine;
        public CareerWorldState world; public CareerPopulationState population; public CareerSocialState social; public CareerInstitutionState institution; public CareerRoomState room; public CareerChartState chart; public CareerPersonState person; public CareerCellState cell; public CareerLongHorizonState longHorizon;
        public CareerCrewState crew;
        public CareerCrewCommandState crewCommand;
        public CareerStaffConductState staffConduct;
        public CareerPropertyState property;
        public CareerEstateState estate;
        public CareerFavourState favour;
        public CareerYardState yard;
        public CareerFamilyState family;
        public CareerAppointmentState appointments;
        public CareerIntoxicantState intoxicants;
        public CareerKinshipState kinship;
        public CareerPregnancyState pregnancy;
        public CareerHobbyCraftState hobbyCraft;
        public CareerSideHustleState sideHustles;
        public CareerMakeupState makeup;
        /// <summary>
        /// These four fields start non-null; the per-system states above stay null until assigned.
        /// </summary>
        public CareerMeters meters = new CareerMeters();
        public WorkRecord work = new WorkRecord();
        public string[] discoveredRooms = Array.Empty<string>();
        public CommandReceipt[] receipts = Array.Empty<CommandReceipt>();
        public OfficerAttendanceRecord officerAttendance = new OfficerAttendanceRecord();
    }
    /// <summary>A save written by an unsupported version: it is left where it is and not replaced.</summary>
    public sealed class UnsupportedSaveVersionException : Exception
    {
        public UnsupportedSaveVersionException() : base("This save was written by an unsupported version. It has not been replaced.") { }
    }
    public sealed class CareerView
    {
        public string name, role, locationId, assignmentId, lastReceipt;
        public int day, momentIndex, level, credits, health, stamina, discipline, residentSlot;
        public long revision, deadline;
        public CareerMeters meters;
        public CharacterProfile character;
        public string[] discoveredRooms;
        public CareerLoopView loop; public CareerRoutineView routine; public CareerWorldView world; public CareerPopulationView population; public CareerInstitutionView institution; public CareerRoomView room; public CareerChartView chart; public CareerPersonView person; public CareerCellView cell; public CareerLongHorizonView longHorizon;
        public CareerCrewView crew;
        public CareerCrewCommandView crewCommand;
        public CareerStaffConductView staffConduct;
        public CareerPropertyView property;
        public CareerEstateView estate;
        public CareerFavourView favour;
        public CareerCoatView coat;
        public CareerYardView yard;
        public CareerFamilyView family;
        public CareerAppointmentView appointments;
        public CareerIntoxicantView intoxicants;
        public CareerKinshipView kinship;
        public CareerPregnancyView pregnancy;
        public CareerHobbyCraftView hobbyCraft;
        public CareerSideHustleView sideHustles;
        public CareerMakeupView makeup;
        public CareerWeatherView weather;
    }
    public sealed class CommandResult
    {
        public CommandStatus status;
        public string message;
        public CommandReceipt receipt;
        public FightRecord fight;
        // Sounds and haptic patterns for the shell to play in response to this command.
        public string[] sounds = Array.Empty<string>();
        public long[][] haptics = Array.Empty<long[]>();
    }
    [Serializable]
    public class ShiftDelta
    {
        public int respect, trust, integrity, heat, resolve, purpose;
        /// <summary>
        /// Reads axes by the same exact names as CareerMeters.Get, returning 0 for unknown ones.
        /// </summary>
        public int Get(string axis) { return axis == "respect" ? respect : axis == "trust" ? trust : axis == "integrity" ? integrity : axis == "heat" ? heat : axis == "resolve" ? resolve : axis == "purpose" ? purpose : 0; }
    }
    [Serializable]
    public sealed class ShiftDefinition : ShiftDelta
    {
        public string role, key, label, description, headline, narrative;
        public int moment;
    }
    [Serializable]
    public sealed class ObjectiveTemplate
    {
        public string key, title, description, metric, role;
        public int target, rewardXp, rewardCredits;
    }
    [Serializable]
    public sealed class InstitutionCondition
    {
        public string id, title, summary;
        public string[] focus;
    }
    [Serializable]
    public sealed class ShiftMoment { public string id, schedule, title, destination, pressure; }
    [Serializable]
    public sealed class ShiftRank { public string role, name; public int level; }
    [Serializable]
    public sealed class ShiftCatalog
    {
        public int schemaVersion; public string sourceVersion, contentDigest; public SourceDigest[] sources;
        public ShiftDefinition[] actions; public ObjectiveTemplate[] objectiveTemplates;
        public InstitutionCondition[] conditions; public ShiftMoment[] moments; public ShiftRank[] ranks;
        public void Validate()
        {
            // The catalog must match these exact counts, and the digest must be 64 characters
            // long, or it is rejected.
            if (schemaVersion != 1 || contentDigest?.Length != 64 || actions?.Length != 30 || objectiveTemplates?.Length != 16 || conditions?.Length != 7 || moments?.Length != 5 || ranks?.Length != 18)
                throw new ArgumentException("Unsupported shift catalog");
            // Two roles times five moments times three choices comes to 30. With exactly 30
            // actions, this forces every action to belong to one of these roles and to moments
            // 0–4.
            foreach (var role in new[] { "Inmate", "Officer" })
                for (int moment = 0; moment < 5; moment++)
                    if (actions.Count(a => a.role == role && a.moment == moment) != 3) throw new ArgumentException("Missing shift choices");
            // Action keys and template keys must each be unique.
            if (actions.Select(a => a.key).Distinct().Count() != 30 || objectiveTemplates.Select(t => t.key).Distinct().Count() != 16)
                throw new ArgumentException("Duplicate shift identity");
        }
        /// <summary>
        /// Conditions cycle by day: day 1 and day 8 both pick index 0 of the seven. Days below 1
        /// count as day 1.
        /// </summary>
        public InstitutionCondition Condition(int day) { return conditions[(Math.Max(1, day) - 1) % conditions.Length]; }
        /// <summary>
        /// Picks the highest rank at or below the level, with levels under 1 treated as 1. First
        /// throws InvalidOperationException if the role has no such rank.
        /// </summary>
        public string Rank(string role, int level) { return ranks.Where(r => r.role == role && r.level <= Math.Max(1, level)).OrderByDescending(r => r.level).First().name; }
    }
    [Serializable]
    public sealed class DailyObjective
    {
        public string id, templateId, title, description, metric; public int target, rewardXp, rewardCredits, progress; public bool completed;
        public DailyObjective Copy() { return (DailyObjective)MemberwiseClone(); }
    }
    [Serializable]
    public sealed class ObjectiveMetrics
    {
        public int day = 1, actions, xpEarned, lowRiskActions, trustGained, integrityGained, resolveGained, constructiveActions;
        public string[] uniqueActions = Array.Empty<string>();
        /// <summary>
        /// The action list is cloned, so adding to the copy's list leaves the original's unchanged.
        /// </summary>
        public ObjectiveMetrics Copy() { var copy = (ObjectiveMetrics)MemberwiseClone(); copy.uniqueActions = (string[])uniqueActions.Clone(); return copy; }
    }
    [Serializable]
    public sealed class CareerVitals { public int discipline, health = 100, stamina = 100; public string condition = "Ready"; public string[] restrictions = Array.Empty<string>(); }
    [Serializable]
    public sealed class VitalChanges
    {
        public int health, stamina, discipline;
    }
    [Serializable]
    public sealed class GameplayEnvironment
    {
        public int riskStep, inmateHealthDelta, officerHealthDelta, inmateStaminaDelta, officerStaminaDelta, inmateDisciplineDelta, officerDisciplineDelta, xpBonus, payDelta;
        public string[] focusAxes = Array.Empty<string>();
        public string weatherEffect, eventLead, summary;
        /// <summary>
        /// Months 12, 1 and 2 are Winter, 3–5 Spring, 6–8 Summer and 9–11 Fall; Winter and Summer
        /// share the resolve and trust focus. Example: month 4 gives summary "Spring seasonal
        /// fallback • Focus: trust and integrity."
        /// </summary>
        public static GameplayEnvironment Seasonal(int denverMonth)
        {
            if (denverMonth < 1 || denverMonth > 12) throw new ArgumentOutOfRangeException(nameof(denverMonth));
            var season = denverMonth == 12 || denverMonth <= 2 ? "Winter" : denverMonth <= 5 ? "Spring" : denverMonth <= 8 ? "Summer" : "Fall";
            string[] focus = season == "Spring" ? new[] { "trust", "integrity" } : season == "Fall" ? new[] { "integrity", "resolve" } : new[] { "resolve", "trust" };
            return new GameplayEnvironment { focusAxes = focus, xpBonus = 2, weatherEffect = "No live weather penalty is applied.", eventLead = season + " changes where residents gather and which duties carry pressure.", summary = season + " seasonal fallback • Focus: " + string.Join(" and ", focus) + "." };
        }
    }
    [Serializable]
    public sealed class ShiftImpact : ShiftDelta
    {
        public int baseXpReward, basePayReward, xpReward, payReward, objectiveRewardXp, objectiveRewardCredits;
        public string risk = "LOW", nextCondition = "Ready", conditionBonus, environmentBonus, environmentSummary;
        public VitalChanges vitalChanges = new VitalChanges();
        public string[] objectiveCompletions = Array.Empty<string>();
    }
    [Serializable]
    public sealed class ShiftAction { public string key, label, description; public ShiftImpact impact; }
    [Serializable]
    public sealed class ShiftProgress
    {
        public int xp, commissaryCredits, decisions;
    }
    public sealed class ShiftResolution
    {
        public ShiftAction action;
        public CareerMeters stats;
        public ShiftProgress progress;
        public CareerVitals vitals;
        public DailyObjective[] objectives;
        public ObjectiveMetrics metrics;
        public string headline, narrative;
    }
}
