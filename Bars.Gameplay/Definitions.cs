/*
 * Builds the turn-by-turn rules of a shift: a repeatable choice of daily objectives, clamped
 * vitals with a named condition, the legal actions for a role and moment with their projected
 * effects, and the resolution of one chosen action. Actions builds each action's impact from
 * catalog specs, optionally replaces it with an event response, adjusts it for an environment,
 * then passes it through Preview to project vitals and objective rewards. Resolve rebuilds that
 * same list so the chosen action carries the same numbers, then applies them through Advance. The
 * remaining classes hold side hustle data, which SideHustleCatalog.Validate checks against fixed
 * constants and the gameplay catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bars.Gameplay;

public static class ShiftRules
{
    /// <summary>
    /// The six meter names used to read and bump impacts by name; the order matters where the first
    /// matching axis wins.
    /// </summary>
    private static readonly string[] Axes = { "respect", "trust", "integrity", "heat", "resolve", "purpose" };
    /// <summary>
    /// Ordered from lowest to highest, so raising risk is index arithmetic capped at 2, which is
    /// HIGH.
    /// </summary>
    private static readonly string[] Risks = { "LOW", "WATCH", "HIGH" };
    /// <summary>
    /// Clamps into 0..maximum, e.g. Bound(140) is 100, Bound(-3) is 0 and Bound(12, 10) is 10.
    /// </summary>
    private static int Bound(int value, int maximum = 100) => Math.Max(0, Math.Min(maximum, value));

    public static long StableSeed(string value)
    {
        // Polynomial hash with multiplier 31; unchecked lets overflow wrap, and the result depends
        // only on the characters, so orderings built from it repeat across runs, unlike
        // string.GetHashCode, which .NET randomizes per process.
        unchecked { long seed = 1125899906842597; foreach (char c in value) seed = seed * 31 + c; return seed; }
    }

    /// <summary>
    /// Returns at most three objectives: the first role template in hashed order, then common
    /// templates that add a new metric, then any unused common templates; with a small pool fewer
    /// than three come back.
    /// </summary>
    public static DailyObjective[] DailyObjectives(ShiftCatalog catalog, string role, int day)
    {
        // Days below 1 become day 1, so day 0 gives the same ids and ordering as day 1.
        day = Math.Max(1, day);
        if (role is not ("Inmate" or "Officer")) throw new ArgumentException("Unknown career role");
        // Role and day in the seed reshuffle the order each day and per role; the "role|" and
        // "common|" tags keep the two orderings independent.
        string seed = $"northstar|{role.ToUpperInvariant()}|{day}|";
        var selected = catalog.objectiveTemplates.Where(t => t.role == role).OrderBy(t => StableSeed(seed + "role|" + t.key)).Take(1).ToList();
        var pool = catalog.objectiveTemplates.Where(t => t.role == "").OrderBy(t => StableSeed(seed + "common|" + t.key)).ToArray();
        // First pass skips common templates whose metric is already chosen, e.g. a second ACTIONS
        // objective when the role template tracks ACTIONS.
        foreach (var t in pool) if (selected.Count < 3 && selected.All(s => s.metric != t.metric)) selected.Add(t);
        // Second pass fills remaining slots by key alone, so metrics may repeat when too few
        // distinct ones exist.
        foreach (var t in pool) if (selected.Count < 3 && selected.All(s => s.key != t.key)) selected.Add(t);
        return selected.Select(t => new DailyObjective { id = $"obj_{day}_{t.key}", templateId = t.key, title = t.title, description = t.description, metric = t.metric, target = t.target, rewardXp = t.rewardXp, rewardCredits = t.rewardCredits }).ToArray();
    }

    /// <summary>
    /// Clamps health and stamina to 0..100 and discipline to 0..10 before judging; the condition
    /// takes the first match in order: Critical, Injured, Exhausted, review or Restricted, Under
    /// review, Ready.
    /// </summary>
    public static CareerVitals NormalizeVitals(string role, int health, int stamina, int discipline)
    {
        health = Bound(health); stamina = Bound(stamina); discipline = Bound(discipline, 10);
        var restrictions = new List<string>();
        if (health <= 35) restrictions.Add("Medical restriction");
        if (stamina <= 20) restrictions.Add("Exhausted");
        if (discipline >= 8) restrictions.Add(role == "Officer" ? "Administrative review" : "Restricted movement");
        // Restrictions and condition can differ: health 50 with stamina 10 yields condition
        // Injured but only the Exhausted restriction.
        string condition = health <= 25 ? "Critical" : health <= 55 ? "Injured" : stamina <= 20 ? "Exhausted" : discipline >= 8 ? role == "Officer" ? "Administrative review" : "Restricted" : discipline >= 5 ? "Under review" : "Ready";
        return new CareerVitals { health = health, stamina = stamina, discipline = discipline, restrictions = restrictions.ToArray(), condition = condition };
    }

    public static ShiftAction[] Actions(ShiftCatalog shifts, GameplayCatalog catalog, string role, int moment, int day, string assignmentId, CareerVitals vitals, DailyObjective[] objectives, ObjectiveMetrics metrics, EventCatalog? events = null, PrisonEvent? context = null, GameplayEnvironment? environment = null)
    {
        var assignment = catalog.Assignment(assignmentId);
        // Rejects an assignment of the other role, a moment outside 0..4 and day 0; a missing
        // assignment fails the role check.
        if (role is not ("Inmate" or "Officer") || assignment?.role != role || moment < 0 || moment > 4 || day < 1) throw new ArgumentException("Invalid shift context");
        if (context != null && events == null) throw new ArgumentException("Event catalog is required");
        // The index counts only actions matching this role and moment, and picks the event
        // response, so Resolve must build the same filtered list.
        return shifts.actions.Where(s => s.role == role && s.moment == moment).Select((spec, index) => {
            // Only the first focus axis of the day that this spec raises gets +1.
            string? bonus = shifts.Condition(day).focus.FirstOrDefault(axis => spec.Get(axis) > 0);
            var impact = new ShiftImpact { respect = spec.Get("respect") + (bonus == "respect" ? 1 : 0), trust = spec.Get("trust") + (bonus == "trust" ? 1 : 0), integrity = spec.Get("integrity") + (bonus == "integrity" ? 1 : 0), heat = spec.Get("heat") + (bonus == "heat" ? 1 : 0), resolve = spec.Get("resolve") + (bonus == "resolve" ? 1 : 0), purpose = spec.Get("purpose") + (bonus == "purpose" ? 1 : 0), conditionBonus = bonus?.ToUpperInvariant() };
            // Heat is left out of the positive total, and negative axes add nothing.
            int positive = Axes.Where(a => a != "heat").Sum(a => Math.Max(0, impact.Get(a)));
            // Heat 3 or any integrity loss gives HIGH; heat 1 or 2 otherwise gives WATCH.
            impact.risk = impact.heat >= 3 || impact.integrity < 0 ? "HIGH" : impact.heat > 0 ? "WATCH" : "LOW";
            // Example: respect 3 (with bonus) and trust 1 give positive 4, so XP is 6 + 8 + 3,
            // plus 3 when an assignment focus axis is raised, 20 in all.
            impact.baseXpReward = 6 + positive * 2 + (bonus != null ? 3 : 0) + (assignment.focusAxes.Any(a => impact.Get(a) > 0) ? 3 : 0);
            // The day part stops growing at day 11; day 4 for an Officer with no pay bonus gives
            // 10 + 3 + 2 = 15.
            impact.basePayReward = 10 + Bound(day - 1, 10) + (role == "Officer" ? 2 : 0) + assignment.payBonus;
            var label = spec.label; var description = spec.description;
            if (context != null)
            {
                var response = events!.Response(context.eventType, context.domainLabel, role, index);
                label = EventRules.Render(response.label, context); description = EventRules.Render(response.description, context);
                // Event values replace all six axes, dropping the day bonus, while the XP and pay
                // already computed from the spec stay.
                impact.respect = response.respect; impact.trust = response.trust; impact.integrity = response.integrity;
                impact.heat = response.heat; impact.resolve = response.resolve; impact.purpose = response.purpose;
                // Risk becomes the higher of the response risk and the event's own risk.
                impact.risk = ShiftRules.Risks[Math.Max(Array.IndexOf(ShiftRules.Risks, response.risk), Array.IndexOf(ShiftRules.Risks, context.risk))];
            }
            if (environment != null)
            {
                // The first environment focus axis, in any case, that the impact already raises
                // gets +1.
                var axis = environment.focusAxes.Select(a => a.ToLowerInvariant()).FirstOrDefault(a => ShiftRules.Axes.Contains(a) && impact.Get(a) > 0);
                if (axis == "respect") impact.respect++; else if (axis == "trust") impact.trust++; else if (axis == "integrity") impact.integrity++;
                else if (axis == "heat") impact.heat++; else if (axis == "resolve") impact.resolve++; else if (axis == "purpose") impact.purpose++;
                // Environment bonuses may be negative; rewards are floored at zero.
                impact.baseXpReward = Math.Max(0, impact.baseXpReward + environment.xpBonus);
                impact.basePayReward = Math.Max(0, impact.basePayReward + environment.payDelta);
                // Only positive risk steps apply, capped at HIGH.
                impact.risk = ShiftRules.Risks[Math.Min(2, Array.IndexOf(ShiftRules.Risks, impact.risk) + Math.Max(0, environment.riskStep))];
                impact.environmentBonus = axis?.ToUpperInvariant(); impact.environmentSummary = environment.summary;
            }
            return Preview(new ShiftAction { key = spec.key, label = label, description = description, impact = impact }, role, vitals, objectives, metrics, environment);
        }).ToArray();
    }

    /// <summary>
    /// Projects vitals and objective rewards for one action, filling the rest of its impact in
    /// place, and returns the same instance.
    /// </summary>
    private static ShiftAction Preview(ShiftAction action, string role, CareerVitals vitals, DailyObjective[] objectives, ObjectiveMetrics metrics, GameplayEnvironment? environment)
    {
        vitals = NormalizeVitals(role, vitals.health, vitals.stamina, vitals.discipline);
        var impact = action.impact;
        // A hindered career raises risk one step and loses 2 XP, never below 2, before any strain
        // is figured.
        bool hindered = vitals.health < 40 || vitals.stamina < 20 || vitals.discipline >= 8;
        impact.risk = Risks[Math.Min(2, Array.IndexOf(Risks, impact.risk) + (hindered ? 1 : 0))];
        impact.baseXpReward = Math.Max(2, impact.baseXpReward - (hindered ? 2 : 0));
        int riskStrain = impact.risk == "HIGH" ? 16 : impact.risk == "WATCH" ? 10 : 6;
        // Resolve offsets strain by up to 4: WATCH with resolve 3 costs 7 stamina, HIGH with
        // resolve 0 costs 16, and the cost is never below 2.
        int stamina = -Math.Max(2, riskStrain - Bound(impact.resolve, 4));
        // Care-related keys heal 2 when below full; otherwise HIGH costs 8 health, WATCH costs 2
        // and LOW heals 1 when below 100.
        int health = Regex.IsMatch(action.key, @"medical|injury|first-aid|care|triage", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) && vitals.health < 100 ? 2 : impact.risk == "HIGH" ? -8 : impact.risk == "WATCH" ? -2 : vitals.health < 100 ? 1 : 0;
        // Losing integrity adds 2 discipline; Inmates add 2 more at heat 3 and above, 1 for lower
        // heat or HIGH risk, while Officers add 1 only at HIGH.
        int discipline = (impact.integrity < 0 ? 2 : 0) + (role == "Inmate" ? impact.heat >= 3 ? 2 : impact.heat > 0 || impact.risk == "HIGH" ? 1 : 0 : impact.risk == "HIGH" ? 1 : 0);
        // Low-risk trust or integrity gains lower discipline by one; the clamp below keeps it at
        // zero or above.
        if ((impact.trust > 0 || impact.integrity > 0) && impact.risk == "LOW") discipline--;
        if (environment != null) { health += role == "Inmate" ? environment.inmateHealthDelta : environment.officerHealthDelta; stamina += role == "Inmate" ? environment.inmateStaminaDelta : environment.officerStaminaDelta; discipline += role == "Inmate" ? environment.inmateDisciplineDelta : environment.officerDisciplineDelta; }
        var projected = NormalizeVitals(role, vitals.health + health, vitals.stamina + stamina, vitals.discipline + discipline);
        // Changes are measured after clamping, so health 99 with +2 shows +1.
        impact.vitalChanges = new VitalChanges { health = projected.health - vitals.health, stamina = projected.stamina - vitals.stamina, discipline = projected.discipline - vitals.discipline };
        impact.nextCondition = projected.condition;
        var advanced = Advance(objectives, metrics, action);
        // Compares by index with the incoming objectives so only objectives completed by this
        // action pay out.
        var completed = advanced.Item1.Where((o, i) => o.completed && !objectives[i].completed).ToArray();
        impact.objectiveRewardXp = completed.Sum(o => o.rewardXp); impact.objectiveRewardCredits = completed.Sum(o => o.rewardCredits); impact.objectiveCompletions = completed.Select(o => o.id).ToArray();
        impact.xpReward = impact.baseXpReward + impact.objectiveRewardXp; impact.payReward = impact.basePayReward + impact.objectiveRewardCredits;
        return action;
    }

    /// <summary>
    /// Counts one more action into the metrics returned by value.Copy() and recomputes every
    /// objective's progress against them.
    /// </summary>
    private static (DailyObjective[], ObjectiveMetrics) Advance(DailyObjective[] objectives, ObjectiveMetrics value, ShiftAction action)
    {
        // checked makes overflow throw OverflowException here instead of wrapping.
        var m = value.Copy(); var impact = action.impact; m.actions = checked(m.actions + 1); m.xpEarned = checked(m.xpEarned + Math.Max(0, impact.baseXpReward));
        // Only gains count; a negative trust, integrity or resolve subtracts nothing.
        m.lowRiskActions += impact.risk == "LOW" ? 1 : 0; m.trustGained += Math.Max(0, impact.trust); m.integrityGained += Math.Max(0, impact.integrity); m.resolveGained += Math.Max(0, impact.resolve);
        // Keys are kept distinct, so VARIETY counts different actions, not repeats.
        m.constructiveActions += impact.trust > 0 || impact.integrity > 0 ? 1 : 0; m.uniqueActions = m.uniqueActions.Concat(new[] { action.key }).Distinct().ToArray();
        // Progress is capped at target, and |= keeps an objective completed once it was.
        return (objectives.Select(o => { var c = o.Copy(); c.progress = Math.Min(c.target, Metric(m, o.metric)); c.completed |= c.progress >= c.target; return c; }).ToArray(), m);
    }

    /// <summary>
    /// An objective with any other metric name throws when progress is computed.
    /// </summary>
    public static int Metric(ObjectiveMetrics m, string metric) => metric switch { "ACTIONS" => m.actions, "XP_EARNED" => m.xpEarned, "LOW_RISK_ACTIONS" => m.lowRiskActions, "TRUST_GAINED" => m.trustGained, "INTEGRITY_GAINED" => m.integrityGained, "RESOLVE_GAINED" => m.resolveGained, "VARIETY" => m.uniqueActions.Length, "CONSTRUCTIVE_ACTIONS" => m.constructiveActions, _ => throw new ArgumentException("Unknown objective metric") };
    /// <summary>
    /// An event title replaces the moment title, e.g. "Day 3 • &lt;title&gt; • &lt;assignment&gt;:
    /// &lt;headline&gt;".
    /// </summary>
    public static string Memory(ShiftCatalog shifts, GameplayCatalog catalog, int moment, int day, string assignmentId, string headline, PrisonEvent? context = null) => $"Day {day} • {context?.title ?? shifts.moments[moment].title} • {catalog.Assignment(assignmentId).name}: {headline}";

    /// <summary>
    /// Rebuilds the legal actions with the same inputs as Actions, so the applied numbers equal the
    /// preview; meters are clamped to 0..99, progress sums are checked, and vitals reuse the
    /// projected changes.
    /// </summary>
    public static ShiftResolution Resolve(ShiftCatalog shifts, GameplayCatalog catalog, string role, int moment, int day, string assignmentId, string key, CareerMeters stats, ShiftProgress progress, CareerVitals vitals, DailyObjective[] objectives, ObjectiveMetrics metrics, EventCatalog? events = null, PrisonEvent? context = null, GameplayEnvironment? environment = null)
    {
        var actions = Actions(shifts, catalog, role, moment, day, assignmentId, vitals, objectives, metrics, events, context, environment);
        var action = actions.FirstOrDefault(a => a.key == key) ?? throw new ArgumentException("Action is not legal for this role and shift moment.");
        var impact = action.impact; var advanced = Advance(objectives, metrics, action);
        var spec = shifts.actions.Single(a => a.key == key);
        // Uses the action's position in the rebuilt list, the same index Actions used to choose
        // the event response.
        var response = context == null ? null : events!.Response(context.eventType, context.domainLabel, role, Array.IndexOf(actions, action));
        return new ShiftResolution { action = action, headline = response == null ? spec.headline : EventRules.Render(response.headline, context!), narrative = (response == null ? spec.narrative : EventRules.Render(response.narrative, context!)) + (environment == null ? "" : " " + environment.summary), stats = new CareerMeters { respect = Bound(stats.respect + impact.respect, 99), trust = Bound(stats.trust + impact.trust, 99), integrity = Bound(stats.integrity + impact.integrity, 99), heat = Bound(stats.heat + impact.heat, 99), resolve = Bound(stats.resolve + impact.resolve, 99), purpose = Bound(stats.purpose + impact.purpose, 99) }, progress = new ShiftProgress { xp = checked(progress.xp + impact.xpReward), commissaryCredits = checked(progress.commissaryCredits + impact.payReward), decisions = checked(progress.decisions + 1) }, vitals = ShiftRules.NormalizeVitals(role, vitals.health + impact.vitalChanges.health, vitals.stamina + impact.vitalChanges.stamina, vitals.discipline + impact.vitalChanges.discipline), objectives = advanced.Item1, metrics = advanced.Item2 };
    }
}

[Serializable]
public sealed class HustleInput
{
    public string kind; public string label;
    /// <summary>
    /// Validate requires at least one id per input.
    /// </summary>
    public string[] itemIds = Array.Empty<string>();
    /// <summary>
    /// Validate requires at least 1.
    /// </summary>
    public int quantity = 1;
}

[Serializable]
public sealed class SideHustle
{
    public string id, name, tagline, description, category, skillId, skillLabel;
    public bool contraband, passive, needsClient;
    public string productItemId = "";
    public int sessions, basePay, payRange, staminaCost, respectGain, heatGain, detectionPercent;
    public int minimumLiteracy, minimumLevel;
    public HustleInput[] inputs = Array.Empty<HustleInput>();
    /// <summary>
    /// A null or empty product id means the hustle makes no product.
    /// </summary>
    public bool HasProduct => !string.IsNullOrEmpty(productItemId);
}

[Serializable]
public sealed class HustleProduct
{
    public string id, name, category, description;
    public int combatPower, tradeValue, detectionRisk;
}

[Serializable]
public sealed class HustleHaul
{
    public string assignmentId;
    public string[] itemIds = Array.Empty<string>();
    public string[] roomIds = Array.Empty<string>();
}

[Serializable]
public sealed class HustleHaulItem
{
    public string id, name;
    public bool food, owned;
}

[Serializable]
public sealed class HustleNamedId { public string id, name; }

[Serializable]
public sealed class SideHustleCatalog
{
    public int schemaVersion, skillCap, maxLog, productLimit;
    public int passiveDetectionPercent, passiveRiskGrowthPercent;
    public int brokerRankLevel, brokerDiscountPercent, brokerHeatRelief, brokerPopulationDivisor;
    public int segregationOnDetectionPercent, jacketConcealmentPoints;
    public int segregationLockMinutes; public long segregationLockMillis;
    public string sourceVersion, contentDigest;
    public SourceDigest[] sources;
    public string[] segregationRanges;
    public HustleProduct[] items;
    public HustleHaul[] hauls;
    public HustleHaulItem[] haulItems;
    public HustleNamedId[] assignmentNames, roomNames;
    public SideHustle[] hustles;

    /// <summary>
    /// These lookups return null for an unknown id, while RoomName throws InvalidOperationException
    /// instead.
    /// </summary>
    public SideHustle Hustle(string id) => hustles.FirstOrDefault(h => h.id == id);
    public HustleProduct Product(string id) => items.FirstOrDefault(i => i.id == id);
    public HustleHaul Haul(string assignmentId) => hauls.FirstOrDefault(h => h.assignmentId == assignmentId);
    public HustleHaulItem HaulItem(string id) => haulItems.FirstOrDefault(i => i.id == id);
    public string RoomName(string id) => roomNames.First(r => r.id == id).name;

    /// <summary>
    /// Throws one ArgumentException for any mismatch; the || chain short-circuits, so the null
    /// checks on each array come before it is used, e.g. items before Product.
    /// </summary>
    public void Validate(GameplayCatalog game)
    {
        string[] ids = { "artwork", "crochet", "spread", "paperwork", "cards", "hooch", "candy", "candy-loaded", "laundry", "barber", "tickets", "cell-cleaning", "radio-repair", "gambling", "job-theft", "tattoo-kit", "tattoo", "broker" };
        string[] kinds = { "owned", "food", "found", "kit" };
        // Demands exact constants (60 minutes matching 3,600,000 ms), hustle ids in this exact
        // order, 30 unique items, 13 hauls on Inmate assignments with known rooms, haul items
        // equal to the distinct haul item ids in ordinal order, and names for every haul's
        // assignment, first room and segregation range.
        if (schemaVersion != 1 || sources == null || sources.Length != 2 || string.IsNullOrEmpty(contentDigest) || skillCap != 10 || maxLog != 8 || productLimit != 6 || passiveDetectionPercent != 6 || passiveRiskGrowthPercent != 4 || brokerRankLevel != 5 || brokerDiscountPercent != 40 || brokerHeatRelief != 4 || brokerPopulationDivisor != 12 || segregationOnDetectionPercent != 55 || jacketConcealmentPoints != 12 || segregationLockMinutes != 60 || segregationLockMillis != 3600000 || segregationRanges == null || segregationRanges.Length != 2 || items == null || items.Length != 30 || items.Select(i => i.id).Distinct().Count() != items.Length || items.Any(i => string.IsNullOrEmpty(i.name) || i.tradeValue < 0) || hustles == null || !hustles.Select(h => h.id).SequenceEqual(ids) || hustles.Any(h => string.IsNullOrEmpty(h.name) || h.sessions < 1 || h.staminaCost < 0 || h.payRange < 0 || h.detectionPercent < 0 || h.inputs == null || h.inputs.Any(i => i.itemIds == null || i.itemIds.Length == 0 || !kinds.Contains(i.kind) || string.IsNullOrEmpty(i.label) || i.quantity < 1) || (h.HasProduct && Product(h.productItemId) == null) || (h.passive && (!h.HasProduct || h.sessions < 2))) || hustles.Single(h => h.id == "broker").minimumLevel != brokerRankLevel || hauls == null || hauls.Length != 13 || hauls.Any(h => h.itemIds.Length == 0 || h.roomIds.Length == 0 || game.Assignment(h.assignmentId)?.role != "Inmate" || h.roomIds.Any(r => game.Room(r) == null)) || haulItems == null || !hauls.SelectMany(h => h.itemIds).Distinct().OrderBy(i => i, StringComparer.Ordinal).SequenceEqual(haulItems.Select(i => i.id)) || haulItems.Any(i => string.IsNullOrEmpty(i.name)) || assignmentNames == null || assignmentNames.Any(a => game.Assignment(a.id)?.role != "Inmate" || string.IsNullOrEmpty(a.name)) || hauls.Any(h => assignmentNames.All(a => a.id != h.assignmentId)) || roomNames == null || roomNames.Any(r => game.Room(r.id) == null || string.IsNullOrEmpty(r.name)) || hauls.Any(h => roomNames.All(r => r.id != h.roomIds[0])) || segregationRanges.Any(c => roomNames.All(r => r.id != c))) throw new ArgumentException("Invalid side hustle catalog");
    }
}

[Serializable]
public sealed class HustleProject
{
    public string hustleId;
    public int sessionsDone, startedTick, lastTick;
    /// <summary>
    /// MemberwiseClone copies every field here, since all are strings or ints.
    /// </summary>
    public HustleProject Copy() => (HustleProject)MemberwiseClone();
}
