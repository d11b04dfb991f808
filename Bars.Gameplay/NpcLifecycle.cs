/*
 * Holds the NPC lifecycle data (catalog, per-resident records, whole-run state and per-tick
 * totals) and the officer roster math. Roster answers are deterministic: ServerRoll hashes seed
 * parts with SHA-256 into a number from 0 to 1. Offset uses it to pick a weekday shift per
 * officer, RosteredOff marks two of every seven days off, and Worked adds overtime on those off
 * days when a second roll falls below a fixed share. LifecycleCatalog.Validate requires the
 * catalog's roster values to match these constants.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Bars.Gameplay;

[Serializable]
public sealed class LifecycleCatalog
{
    public int schemaVersion, simulationVersion, rosterDaysInWeek, rosterWorkDaysPerWeek;
    public int rosterShiftHours, rosterOvertimeHoursPerEmployeeYear;
    public string sourceVersion, contentDigest;
    public SourceDigest[] sources;

    public void Validate()
    {
        // A null digest or null sources also fails, since the null-conditional length is then not
        // 64.
        if (schemaVersion != 1 || simulationVersion != 2 || contentDigest?.Length != 64 || sources is null || sources.Length < 6)
            throw new ArgumentException("Unsupported lifecycle catalog");
        // The roster fields must equal the OfficerRosterRules constants, so the catalog cannot
        // change the roster math.
        if (rosterDaysInWeek != 7 || rosterWorkDaysPerWeek != 5 || rosterShiftHours != 8 || rosterOvertimeHoursPerEmployeeYear != 432)
            throw new ArgumentException("The lifecycle catalog's officer roster is not the one this port applies");
    }
}

// Each officer's 7-day roster is shifted by that officer's own offset.
// Coverage overtime on rostered-off days is layered on top.
public static class OfficerRosterRules
{
    public const int DaysInWeek = 7, WorkDaysPerWeek = 5, ShiftHours = 8, OvertimeHoursPerEmployeeYear = 432;
    public const string OffTheFloor = "";

    /// <summary>
    /// 432 / (2 × 8 × 52 = 832) ≈ 0.519, so a rostered-off day is worked about half the time.
    /// </summary>
    public static double OvertimeShareOfDaysOff
        => OvertimeHoursPerEmployeeYear / (double)((DaysInWeek - WorkDaysPerWeek) * ShiftHours * 52);

    /// <summary>
    /// Parts are joined with a NUL separator, so ("ab","c") and ("a","bc") hash differently. The
    /// first four bytes, read big-endian as a uint and divided by uint.MaxValue, give a value from
    /// 0 to 1 inclusive.
    /// </summary>
    public static double ServerRoll(params string[] parts)
    {
        using var hash = SHA256.Create();
        var bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\0", parts)));
        return ((uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3])) / 4294967295.0;
    }

    /// <summary>
    /// The roll times 7 truncates to 0..7. A roll of exactly 1.0 gives 7, which the Min clamps to
    /// 6.
    /// </summary>
    public static int Offset(string seed, string officerId)
        => Math.Max(0, Math.Min(DaysInWeek - 1, (int)(ServerRoll(seed, officerId, "roster") * DaysInWeek)));

    /// <summary>
    /// The double modulo keeps negative days in 0..6. Positions 5 and 6 are off. Example: with
    /// offset 3, day 4 maps to 0 (working) and day 2 maps to 5 (off).
    /// </summary>
    public static bool RosteredOff(string seed, string officerId, int day)
        => (((day + Offset(seed, officerId)) % DaysInWeek) + DaysInWeek) % DaysInWeek >= WorkDaysPerWeek;

    /// <summary>
    /// The day is part of the overtime key, formatted invariantly, so each off day rolls on its own
    /// and the current culture cannot change the result.
    /// </summary>
    public static bool Worked(string seed, string officerId, int day)
        => !RosteredOff(seed, officerId, day)
           || ServerRoll(seed, officerId, "overtime", day.ToString(CultureInfo.InvariantCulture)) < OvertimeShareOfDaysOff;
}

[Serializable]
public sealed class NpcLifecycleRecord
{
    public string residentId, role, assignmentId, locationId;
    public int slot, mealMask, commissaryCredits, careerXp, discipline;
    public int shiftsCompleted, mealsCompleted;
    public int lastProcessedTick = -1, day = 1, momentIndex = -1, fatigue = 10, health = 100;
    public string lastMealKey = "";
    public int lastEarnedCredits, lastEarnedXp;
    public bool promotedThisTick;
    public int socialTrust, socialTension, socialIncidents;
    public string organizationId = "", lastCounterpartId = "", lastIncidentType = "";
    public int lastSocialIncidentTick = -1;
    public bool organizationChangedThisTick;
    public string lastSummary = "Awaiting the institution schedule.";
    public string segregationRoomId = "";
    public int segregationUntilTick = -1;
    /// <summary>
    /// MemberwiseClone is enough here because every field is a string, int or bool, so the copy
    /// shares nothing mutable.
    /// </summary>
    public NpcLifecycleRecord Copy() => (NpcLifecycleRecord)MemberwiseClone();
}

[Serializable]
public sealed class NpcLifecycleState
{
    public int simulationVersion = 2, lastProcessedTick = -1;
    public string worldSeed = "";
    public NpcLifecycleRecord[] records = Array.Empty<NpcLifecycleRecord>();
    /// <summary>
    /// Each record is copied, so changing the new state leaves the old one's records untouched.
    /// </summary>
    public NpcLifecycleState Copy() => new()
    {
        simulationVersion = simulationVersion, lastProcessedTick = lastProcessedTick, worldSeed = worldSeed,
        records = records.Select(r => r.Copy()).ToArray()
    };
}

[Serializable]
public sealed class NpcLifecycleAggregate
{
    public int day, momentIndex, simulatedResidents, processedResidents, boundedBatches, mealsResolved;
    public int inmateJobsCompleted, officerDutiesCompleted, creditsEarned, xpEarned, promotions;
    public int residentsAtChow, averageFatigue, residentsInjured, disciplineCases;
    public int socialIncidents, organizationChanges;
    public string momentTitle;
}

public sealed class NpcLifecycleAdvance
{
    public NpcLifecycleState state;
    public NpcLifecycleAggregate aggregate;
}
