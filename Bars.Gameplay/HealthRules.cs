/*
 * Works out one simulated day of a resident's health. NextDay carries forward or rolls an
 * institution-wide outbreak, advances the resident's conditions (aging the timed ones and possibly
 * adding chronic or acute ones), then turns the result into a recovery amount, updated vitals and
 * a notice. Every chance and choice comes from Roll or Pick, which hash a key built from the seed,
 * day and fixed labels instead of drawing from a random generator. HealthCatalog supplies the
 * tuning values and is checked by Validate against the condition catalog. SickCall and
 * CompleteAdvance stand apart from the daily step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bars.Gameplay;

[System.Serializable] public sealed class HealthCatalog
{
    public int schemaVersion;
    public int outbreakMinimumDays;
    public int outbreakMaximumDays;
    public int baseDailyHealthRecovery;
    public double baseAcuteChancePercent;
    public double outbreakPeakChancePercent;
    public int seasonalMedicalDemand;
    public int yearInPrisonDays;
    public int maximumAge;
    public string sourceVersion;
    public string contentDigest;
    public string conditionDigest;
    public string[] crowdedRoomNames;
    public SourceDigest[] sources;

    /// <summary>
    /// Throws ArgumentException unless the schema is 1, the digests are 64 characters long, the
    /// condition digest and source version equal the condition catalog's, and every tuning number
    /// equals the exact value written here. It also needs exactly 15 distinct, non-blank crowded
    /// room names and 4 sources with distinct non-blank paths and 64-character hashes. The
    /// null-conditional length checks come first, so the later Distinct and Any calls never run on
    /// a null array.
    /// </summary>
    public void Validate(ConditionCatalog conditions)
    {
        if (schemaVersion != 1 || contentDigest?.Length != 64 || conditionDigest != conditions.contentDigest ||
            sourceVersion != conditions.sourceVersion || outbreakMinimumDays != 6 || outbreakMaximumDays != 14 ||
            baseDailyHealthRecovery != 8 || baseAcuteChancePercent != .8 || outbreakPeakChancePercent != 34 ||
            seasonalMedicalDemand != 5 || yearInPrisonDays != 30 || maximumAge != 100 || crowdedRoomNames?.Length != 15 ||
            crowdedRoomNames.Distinct().Count() != 15 || crowdedRoomNames.Any(string.IsNullOrWhiteSpace) ||
            sources?.Length != 4 || sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64) ||
            sources.Select(s => s.path).Distinct().Count() != 4)
            throw new ArgumentException("Unsupported health rules catalog");
    }
}
/// <summary>
/// When present is false there is no outbreak, and the other fields keep their defaults. Copy is a
/// shallow clone, which is enough here because every field is a value type or a string.
/// </summary>
[System.Serializable] public sealed class GameOutbreak
{
    public bool present;
    public string conditionId = "";
    public string conditionName = "";
    public int startedOnDay;
    public int totalDays;
    public int daysRemaining;
    public double intensity;
    public GameOutbreak Copy() => (GameOutbreak)MemberwiseClone();
}
[System.Serializable] public sealed class GameConditionAdvance
{
    public GameCondition[] conditions;
    public GameCondition[] acquired;
    public GameCondition[] resolved;
    public double frailty;
    public double resilience;
    public int recoveryPenalty;
    public int dailyHealth;
    public int staminaCeiling;
}
[System.Serializable] public sealed class GameSickCallResult
{
    public bool seen;
    public string code;
    public string summary;
    public string conditionId = "";
    public string conditionName = "";
    public int shortenedBy;
    public GameCondition[] conditions;
}
[System.Serializable] public sealed class GameHealthDay
{
    public GameOutbreak outbreak;
    public GameConditionAdvance advance;
    public int recovery;
    public CareerVitals vitals;
    public string notice;
}
public static class HealthRules
{
    /// <summary>
    /// Clamps n into lo..hi; if lo exceeds hi the result is lo.
    /// </summary>
    static int Bound(int n, int lo, int hi) => Math.Max(lo, Math.Min(hi, n));
    /// <summary>
    /// Rounds half up: 2.5 gives 3 and -2.5 gives -2.
    /// </summary>
    static int Round(double n) => (int)Math.Floor(n + .5);
    /// <summary>
    /// Invariant culture makes a number such as 0.5 format the same on every machine, so the hashed
    /// key and the roll do not depend on locale.
    /// </summary>
    static string Key(object[] parts) => string.Join("|", parts.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture)));
    /// <summary>
    /// Turns the hashed key into a percentage from 0.00 to 99.99 in steps of 0.01. Callers test
    /// Roll &lt; chance, so a 1.2 percent chance passes for 120 of the 10000 buckets.
    /// </summary>
    static double Roll(params object[] parts) => ConditionRules.StableHash(Key(parts)) % 10000 / 100.0;
    /// <summary>
    /// Weighted choice: the cursor is a hashed fraction of the total weight, reduced by each weight
    /// in turn. With weights 1 and 3 and bucket 5000, the cursor starts at 2, becomes 1 after the
    /// first entry and -2 after the second, so the second entry is picked. An empty array gives
    /// null.
    /// </summary>
    static GameConditionDefinition Pick(GameConditionDefinition[] definitions, params object[] parts)
    {
        if (definitions.Length == 0) return null;
        double total = definitions.Sum(d => d.weight), cursor = ConditionRules.StableHash(Key(parts)) % 10000 / 10000.0 * total;
        foreach (var d in definitions) { cursor -= d.weight; if (cursor <= 0) return d; }
        return definitions[^1];
    }
    /// <summary>
    /// Equals 1.0 at conditioning 0 and nutrition 50. Both inputs are clamped to 0..100 and the sum
    /// is rounded to two decimals. Conditioning 100 with nutrition 100 gives 1 + 0.5 + 0.25 = 1.75;
    /// conditioning 0 with nutrition 0 gives 0.75.
    /// </summary>
    public static double BodyResilience(int conditioning = 0, int nutrition = 50) =>
        Round((1 + Bound(conditioning, 0, 100) / 200.0 + (Bound(nutrition, 0, 100) - 50) / 200.0) * 100) / 100.0;
    /// <summary>
    /// Averages the last nine scores, rounds half up and clamps to 0..100. A null or empty list
    /// gives the fallback, so [40, 50, 61] gives 50 and null gives 45.
    /// </summary>
    public static int NutritionScore(int[] recent, int fallback = 45)
    {
        var used = (recent ?? []).TakeLast(9).ToArray();
        return used.Length == 0 ? fallback : Bound(Round((double)used.Sum() / used.Length), 0, 100);
    }
    /// <summary>
    /// A triangle over the outbreak's length that peaks at 1.0 at the midpoint and never drops
    /// below 0.15. For a total of 10, elapsed 5 gives 1.0, elapsed 2 gives 0.4, and elapsed 0 gives
    /// 0.15.
    /// </summary>
    public static double OutbreakIntensity(int elapsed, int total)
    {
        total = Math.Max(1, total); elapsed = Bound(elapsed, 0, total); double midpoint = total / 2.0;
        return Round(Math.Max(.15, 1 - Math.Abs(elapsed - midpoint) / midpoint) * 100) / 100.0;
    }
    /// <summary>
    /// Rebuilds an outbreak from its parts. An unknown or non-contagious condition gives an empty
    /// outbreak, and so does an outbreak whose elapsed days have reached the clamped total. Started
    /// on day 3 with 10 days, on day 8 it has 5 days remaining and intensity 1.0.
    /// </summary>
    public static GameOutbreak NormalizeOutbreak(HealthCatalog h, ConditionCatalog c, string id, int started, int total, int day)
    {
        var definition = c.Definition(id); if (definition == null || !definition.contagious) return new GameOutbreak();
        started = Math.Max(1, started); total = Bound(total, h.outbreakMinimumDays, h.outbreakMaximumDays);
        int elapsed = Math.Max(0, day - started);
        if (elapsed >= total) return new GameOutbreak();
        return new GameOutbreak { present = true, conditionId = definition.id, conditionName = definition.name, startedOnDay = started, totalDays = total, daysRemaining = total - elapsed, intensity = OutbreakIntensity(elapsed, total) };
    }
    public static GameOutbreak NormalizeOutbreak(HealthCatalog h, ConditionCatalog c, GameOutbreak outbreak, int day) =>
        outbreak != null && outbreak.present ? NormalizeOutbreak(h, c, outbreak.conditionId, outbreak.startedOnDay, outbreak.totalDays, day) : new GameOutbreak();
    /// <summary>
    /// A new outbreak starts only when the roll is below 1.2. A declared outbreak always starts,
    /// because no roll reaches 100. The kind is a weighted pick among contagious acute conditions.
    /// The length adds a roll-scaled share of the inclusive span to the minimum, so a roll of 99.99
    /// on a 6..14 span gives 6 + floor(0.9999 * 9) = 14.
    /// </summary>
    public static GameOutbreak RollOutbreak(HealthCatalog h, ConditionCatalog c, string seed, int day, bool declared = false)
    {
        if (Roll(seed, "outbreak", day) >= (declared ? 100 : 1.2)) return new GameOutbreak();
        var definition = Pick([.. c.conditions.Where(d => d.kind == "ACUTE" && d.contagious && d.weight > 0)], seed, "outbreak-kind", day);
        if (definition == null) return new GameOutbreak();
        int total = h.outbreakMinimumDays + (int)Math.Floor(Roll(seed, "outbreak-length", day) / 100 * (h.outbreakMaximumDays - h.outbreakMinimumDays + 1));
        return NormalizeOutbreak(h, c, definition.id, day, total, day);
    }
    /// <summary>
    /// Adds three parts and floors the total at 0. The first is each chronic condition's
    /// recoveryPenalty from its definition, with unknown ids adding 0. The second is round((frailty
    /// - 1) * 4), never negative. The third is half of the medical demand above 5, with demand
    /// clamped to 1..10. For example, frailty 1.5 and demand 8 give 2 + 2 = 4 plus any chronic
    /// penalties.
    /// </summary>
    public static int RecoveryPenalty(ConditionCatalog c, GameCondition[] conditions, double frailty, int medicalDemand = 5) =>
        Math.Max(0, ConditionRules.NormalizeConditions(conditions).Where(v => v.kind == "CHRONIC").Sum(v => c.Definition(v.id)?.recoveryPenalty ?? 0) +
            Math.Max(0, Round((frailty - 1) * 4)) + Round(Math.Max(0, Bound(medicalDemand, 1, 10) - 5) / 2.0));
    /// <summary>
    /// Resilience above 1 adds round((resilience - 1) * 6), with resilience floored at 0.5, and the
    /// result is always at least 1. Base 8, resilience 1.75 and penalty 4 give 8 + 5 - 4 = 9.
    /// </summary>
    public static int DailyRecovery(ConditionCatalog c, GameCondition[] conditions, double frailty, int medicalDemand = 5, double resilience = 1, int baseRecovery = 8) =>
        Math.Max(1, Math.Max(0, baseRecovery) + Round((Math.Max(.5, resilience) - 1) * 6) - RecoveryPenalty(c, conditions, frailty, medicalDemand));
    /// <summary>
    /// Runs in a fixed order: age the existing conditions, then try each chronic definition, then
    /// try at most one acute condition. The later steps read heldIds, so a condition already held
    /// is never added twice.
    /// </summary>
    public static GameConditionAdvance Advance(HealthCatalog h, ConditionCatalog c, string seed, string id, int day, int age,
        GameCondition[] conditions, GameOutbreak outbreak = null, bool crowded = false, int medicalDemand = 5, int conditioning = 0, int nutrition = 50)
    {
        double frailty = ConditionRules.AgeFrailty(age), resilience = BodyResilience(conditioning, nutrition);
        var before = ConditionRules.NormalizeConditions(conditions);
        // Taken from the chronic conditions held before today, so a chronic condition gained today
        // does not raise the severity of today's acute one.
        int severityBonus = before.Where(v => v.kind == "CHRONIC").Sum(v => c.Definition(v.id)?.severityBonus ?? 0);
        var held = new List<GameCondition>(); var resolved = new List<GameCondition>(); var acquired = new List<GameCondition>();
        foreach (var v in before)
        {
            if (v.kind == "CHRONIC") { held.Add(v.Copy()); continue; }
            // Any condition that is not chronic counts down, and one with a single day left
            // resolves today instead of reaching 0. Entries are copied before the decrement, so
            // the list from NormalizeConditions is left unchanged.
            if (v.daysRemaining - 1 <= 0) { resolved.Add(v.Copy()); continue; }
            var next = v.Copy(); next.daysRemaining--; held.Add(next);
        }
        var heldIds = held.Select(v => v.id).ToHashSet();
        foreach (var d in c.conditions.Where(d => d.kind == "CHRONIC"))
        {
            // Divides the yearly percentage by 30 to get a daily chance, so 3 percent a year
            // becomes 0.1 per day. Zero-chance definitions, conditions already held and residents
            // below minimumAge are skipped.
            if (d.yearlyChancePercent <= 0 || heldIds.Contains(d.id) || age < d.minimumAge || Roll(seed, id, "chronic", d.id, day) >= d.yearlyChancePercent / 30.0) continue;
            var added = ConditionRules.NormalizeCondition(c, d.id, day, 0, Math.Min(10, 3 + Round(frailty * 2)), source: "age");
            if (added != null) { held.Add(added); heldIds.Add(added.id); acquired.Add(added.Copy()); }
        }
        // Outbreak pressure applies only while the resident does not already have the outbreak's
        // condition.
        bool outbreakMissing = outbreak != null && outbreak.present && !heldIds.Contains(outbreak.conditionId);
        double chance = h.baseAcuteChancePercent * frailty;
        // During an outbreak, peak 34 with intensity 0.5, frailty 1 and a crowded room gives 34 *
        // 0.5 * 1.35 = 22.95 percent. Resilience 1.5 then lowers it to 15.3. Without an outbreak,
        // crowding multiplies the base chance by 1.2.
        if (outbreakMissing) chance = h.outbreakPeakChancePercent * outbreak.intensity * frailty * (crowded ? 1.35 : .8);
        else if (crowded) chance *= 1.2;
        chance /= resilience;
        // No new acute condition is added while one is still held after aging.
        if (held.All(v => v.kind != "ACUTE") && Roll(seed, id, "acute", day) < chance)
        {
            var definition = outbreakMissing ? c.Definition(outbreak.conditionId) : Pick([.. c.conditions.Where(d => d.kind == "ACUTE" && d.weight > 0 && !heldIds.Contains(d.id))], seed, id, "acute-kind", day);
            if (definition != null && !heldIds.Contains(definition.id))
            {
                // The length adds a roll-scaled share of the inclusive day span to the minimum,
                // plus round((frailty - 1) * 3). It is capped at maximumDays + 4 and is never
                // below 1. Severity is round(2 + 2 * frailty + severityBonus), capped at 10.
                int length = (int)Math.Floor(Roll(seed, id, "acute-length", day) / 100 * (definition.maximumDays - definition.minimumDays + 1));
                int cap = Math.Min(definition.maximumDays + 4, definition.minimumDays + length + Round((frailty - 1) * 3));
                var added = ConditionRules.NormalizeCondition(c, definition.id, day, Math.Max(1, cap), Math.Min(10, Round(2 + frailty * 2 + severityBonus)), source: outbreakMissing ? "outbreak" : "institution");
                if (added != null) { held.Add(added); heldIds.Add(added.id); acquired.Add(added.Copy()); }
            }
        }
        // Daily health adds up every definition's dailyHealth. The stamina ceiling is the lowest
        // ceiling among the held conditions, or 100 when none applies, and never more than 100.
        var conditionsAfter = ConditionRules.NormalizeConditions([.. held]);
        return new GameConditionAdvance
        {
            conditions = conditionsAfter,
            acquired = [.. acquired],
            resolved = [.. resolved],
            frailty = frailty,
            resilience = resilience,
            recoveryPenalty = RecoveryPenalty(c, conditionsAfter, frailty, medicalDemand),
            dailyHealth = conditionsAfter.Sum(v => c.Definition(v.id)?.dailyHealth ?? 0),
            staminaCeiling = Math.Min(100, (conditionsAfter.Select(v => c.Definition(v.id)?.staminaCeiling ?? 100).DefaultIfEmpty(100)).Min())
        };
    }
    /// <summary>
    /// Matches by id only. It is true when every acquired condition appears in the result and every
    /// prior condition is either still held or listed as resolved.
    /// </summary>
    public static bool CompleteAdvance(GameCondition[] before, GameConditionAdvance result)
    {
        var normalized = ConditionRules.NormalizeConditions(before);
        return result.acquired.All(a => result.conditions.Any(v => v.id == a.id)) &&
            normalized.All(v => result.conditions.Any(n => n.id == v.id) || result.resolved.Any(r => r.id == v.id));
    }
    /// <summary>
    /// Only untreated conditions count. With no such condition the resident is not rolled for and
    /// the list comes back unchanged.
    /// </summary>
    public static GameSickCallResult SickCall(ConditionCatalog c, string seed, string id, int day, int age,
        GameCondition[] conditions, int medicalDemand = 5, bool shortage = false)
    {
        var held = ConditionRules.NormalizeConditions(conditions);
        var acute = held.Where(v => v.kind == "ACUTE" && !v.treated).ToArray();
        var chronic = held.Where(v => v.kind == "CHRONIC" && !v.treated).ToArray();
        if (acute.Length == 0 && chronic.Length == 0)
            return new GameSickCallResult { code = "nothing_to_report", summary = "Nothing on your chart needs the clinic today.", conditions = held };
        // The chance starts at 90, loses 7 per point of clamped demand and 20 during a shortage,
        // and gains twice the worst acute severity. It is then clamped to 5..95. Demand 5 with
        // severity 4 gives 90 - 35 + 8 = 63.
        double chance = Math.Max(5, Math.Min(95, 90 - Bound(medicalDemand, 1, 10) * 7 - (shortage ? 20 : 0) + (acute.Length == 0 ? 0 : acute.Max(v => v.severity) * 2)));
        if (Roll(seed, id, "sick-call", day) >= chance)
            return new GameSickCallResult { code = "not_seen", conditions = held,
                summary = shortage ? "Health services is running short-staffed. Your slip was logged and the list did not move."
                                   : "The list was long. Your slip was logged and you were told to submit another one." };
        // Treats the most severe untreated acute condition, otherwise the first untreated chronic
        // one.
        var target = acute.OrderByDescending(v => v.severity).FirstOrDefault() ?? chronic[0];
        // Halves the remaining days, rounded half up, less round(frailty - 1), and takes off at
        // least 1 day. With 7 days left and frailty 1 it takes off 4 days. Chronic conditions get
        // 0.
        int shortened = target.kind == "ACUTE" ? Math.Max(1, Round(target.daysRemaining / 2.0) - Round(ConditionRules.AgeFrailty(age) - 1)) : 0;
        // Every held entry with the target's id is marked treated. An acute entry keeps at least
        // one day, and a chronic entry's daysRemaining is set to 0.
        foreach (var v in held.Where(v => v.id == target.id)) { v.treated = true; v.daysRemaining = v.kind == "ACUTE" ? Math.Max(1, v.daysRemaining - shortened) : 0; }
        return new GameSickCallResult { seen = true, code = "treated", conditionId = target.id, conditionName = target.name, shortenedBy = shortened,
            conditions = ConditionRules.NormalizeConditions(held),
            summary = target.kind == "ACUTE" ? "You were seen for " + target.name.ToLowerInvariant() + ". " + (shortened > 0 ? "Treatment took " + shortened + " day" + (shortened == 1 ? "" : "s") + " off it." : "You were given fluids and told to come back if it gets worse.")
                      : target.name + " was reviewed and put on the chart. It does not go away." };
    }
    /// <summary>
    /// Reports a single event, in this order of priority: a new acute condition, then a new chronic
    /// one, then the first resolved one, otherwise an empty string. An acute condition matching the
    /// current outbreak gets the institution-wide wording.
    /// </summary>
    public static string DayNotice(GameConditionAdvance advance, GameOutbreak outbreak)
    {
        var acute = advance.acquired.FirstOrDefault(c => c.kind == "ACUTE");
        var chronic = advance.acquired.FirstOrDefault(c => c.kind == "CHRONIC");
        var passed = advance.resolved.FirstOrDefault();
        if (acute == null)
            return chronic != null ? "Medical put " + chronic.name.ToLowerInvariant() + " on your chart. " + chronic.symptoms :
                passed != null ? "The " + passed.name.ToLowerInvariant() + " has passed." : "";
        return acute.id == (outbreak != null && outbreak.present ? outbreak.conditionId : null) ? "You caught " + acute.name.ToLowerInvariant() + ". It is going through the whole institution. " + acute.symptoms :
            "You woke up with " + acute.name.ToLowerInvariant() + ". " + acute.symptoms;
    }
    /// <summary>
    /// An ongoing outbreak is carried forward; only when none is present is a new one rolled for
    /// this day, and it affects the same day's Advance. A blank name is replaced by "resident" in
    /// the roll keys. Crowding comes from the room's short name being in the catalog list. Recovery
    /// plus the conditions' daily health goes to Recover under the stamina ceiling.
    /// </summary>
    public static GameHealthDay NextDay(HealthCatalog h, ConditionCatalog c, string seed, string name, int intakeAge, int nextDay,
        GameCondition[] before, GameOutbreak priorOutbreak, string roomShortName, string role, CareerVitals vitals, int medicalDemand, int conditioning, int[] recentMealScores)
    {
        var outbreak = NormalizeOutbreak(h, c, priorOutbreak, nextDay);
        if (!outbreak.present) outbreak = RollOutbreak(h, c, seed, nextDay);
        var advance = Advance(h, c, seed, string.IsNullOrWhiteSpace(name) ? "resident" : name, nextDay,
            WorldConditionRules.AgeAt(intakeAge, nextDay), before, outbreak,
            roomShortName != null && h.crowdedRoomNames.Contains(roomShortName), medicalDemand, conditioning, NutritionScore(recentMealScores));
        int recovery = DailyRecovery(c, advance.conditions, advance.frailty, medicalDemand, advance.resilience, h.baseDailyHealthRecovery);
        return new GameHealthDay { outbreak = outbreak, advance = advance, recovery = recovery,
            vitals = WorldRules.Recover(role, vitals, recovery + advance.dailyHealth, advance.staminaCeiling), notice = DayNotice(advance, outbreak) };
    }
}
