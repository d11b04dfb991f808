/*
 * Keeps a zero-health resident in the game by moving them to a health observation bay. Stabilize
 * first copies the world, meters, progress and vitals into a new outcome so the caller's objects
 * are never changed. Only when health is at or below zero does it overwrite vitals, charge
 * credits, relocate the resident and reset the room simulation. MedicalWorld.Copy also copies the
 * room simulation, so the outcome world does not share it with the input.
 */
namespace Bars.Gameplay;

[Serializable]
public sealed class MedicalWorld
{
    public string locationId, notice;
    public int hospitalVisits, recoveryTurns;
    public RoomSimulationState roomSimulation = new();
    public MedicalWorld Copy() => new()
    {
        locationId = locationId, notice = notice, hospitalVisits = hospitalVisits, recoveryTurns = recoveryTurns,
        roomSimulation = roomSimulation.Copy()
    };
}

[Serializable]
public sealed class MedicalOutcome
{
    public MedicalWorld world;
    public CareerMeters stats;
    public ShiftProgress progress;
    public CareerVitals vitals;
    public string notice;
}

public static class MedicalRules
{
    // At zero health the resident is moved to health observation rather
    // than killed off.
    public static MedicalOutcome Stabilize(MedicalWorld world, string role, CareerMeters stats,
                                           ShiftProgress progress, CareerVitals vitals, string notice)
    {
        // The restrictions array is cloned so that later edits to the outcome cannot reach the
        // input vitals.
        var outcome = new MedicalOutcome
        {
            world = world.Copy(), stats = stats.Copy(),
            progress = new ShiftProgress { xp = progress.xp, commissaryCredits = progress.commissaryCredits, decisions = progress.decisions },
            vitals = new CareerVitals
            {
                health = vitals.health, stamina = vitals.stamina, discipline = vitals.discipline, condition = vitals.condition,
                restrictions = (string[])vitals.restrictions.Clone()
            },
            notice = notice
        };
        if (vitals.health <= 0)
        {
            // Resets health to 32 and stamina to 15 and raises discipline by one, capped at 10,
            // then passes these through the role's normalization.
            outcome.vitals = ShiftRules.NormalizeVitals(role, 32, 15, Math.Min(10, vitals.discipline + 1));
            outcome.vitals.condition = "Hospitalized";
            outcome.vitals.restrictions = ["Observation Bay", "Movement restricted"];
            // Charges up to 25 credits: 40 credits leave 15, and 10 credits leave 0, so a
            // non-negative balance never goes below zero.
            outcome.progress.commissaryCredits -= Math.Min(25, progress.commissaryCredits);
            outcome.world.locationId = "health-observation-bay";
            // checked makes a visit count already at int.MaxValue throw instead of wrapping.
            outcome.world.hospitalVisits = checked(world.hospitalVisits + 1);
            outcome.world.recoveryTurns = 2;
            // A fresh room state for the bay replaces whatever simulation the resident had before.
            outcome.world.roomSimulation = new RoomSimulationState { locationId = "health-observation-bay" };
            outcome.notice += " Your health reached zero, so staff moved you to Health Services instead of ending the career. Complete two treatment actions before you can leave.";
        }
        // Runs in both branches, so the world notice always matches the outcome notice, including
        // the appended hospital text.
        outcome.world.notice = outcome.notice;
        return outcome;
    }
}
