/*
 * Defines the food and meal catalog and how a scheduled meal is resolved. Requirement decides
 * whether a non-officer owes a meal at the current moment. Chow then settles it with a
 * deterministic incident, EmergencyTray with a fixed tray allowed only when emergency rules report
 * disrupted chow movement, and Locker by eating selected foods from a copied inventory. Each
 * outcome adds the meal's day:slot key to a new completed list without duplicates and leaves the
 * inputs unchanged. Nutrition scores a meal and Space totals locker usage.
 */
namespace Bars.Gameplay;

[Serializable] public sealed class FoodDefinition { public string id, name, description, group, serving; public int price, mealPoints, lockerLimit, space; }
[Serializable] public sealed class MealSlot { public string key, label, serviceWindow; public int momentIndex; }
[Serializable] public sealed class MealIncident { public string title, narrative; public int respect, trust, integrity, heat, resolve, health, stamina, discipline; }
[Serializable]
public sealed class RoutineCatalog
{
    public int schemaVersion, lockerCapacity, mealPointsRequired;
    public string sourceVersion, contentDigest;
    public SourceDigest[] sources;
    public FoodDefinition[] food;
    public MealSlot[] slots;
    public MealIncident[] incidents;
    /// <summary>
    /// Returns null for an unknown id, which Locker turns into an error and Space treats as one
    /// unit of space.
    /// </summary>
    public FoodDefinition Food(string id) => food.FirstOrDefault(f => f.id == id);
    public void Validate()
    {
        // Requires exact counts, unique food ids, non-negative price and points, limit and space
        // of at least 1, and slot moments exactly 0, 2, 4 in that order. A null food, slots or
        // incidents array also fails.
        if (schemaVersion != 1 || contentDigest?.Length != 64 || food?.Length != 100 || slots?.Length != 3 ||
            incidents?.Length != 24 || lockerCapacity != 60 || mealPointsRequired != 4 || food.Select(f => f.id).Distinct().Count() != 100 ||
            food.Any(f => f.price < 0 || f.mealPoints < 0 || f.lockerLimit < 1 || f.space < 1) ||
            !slots.Select(s => s.momentIndex).SequenceEqual([0, 2, 4]))
            throw new ArgumentException("Unsupported routine catalog");
    }
}
/// <summary>
/// Day 3 with slot key k gives "3:k", which is the value stored in completed lists.
/// </summary>
public sealed class MealRequirement { public int day; public MealSlot slot; public string Key => day + ":" + slot.key; }
public sealed class MealOutcome { public string[] completedMealKeys; public CareerMeters stats; public CareerVitals vitals; public string notice; public MealIncident incident; public Dictionary<string,int> remainingFoodInventory; public int mealPoints; }
public static class MealRules
{
    public const string ChowHall = "services-main-chow-hall";
    /// <summary>
    /// Clamps into 0..max. Chow passes 99 for the meters.
    /// </summary>
    static int Bound(int n, int max = 100) => Math.Max(0, Math.Min(max, n));
    /// <summary>
    /// Distinct keeps a meal resolved twice from being listed twice.
    /// </summary>
    static string[] Completed(string[] prior, MealRequirement meal) => prior.Concat([meal.Key]).Distinct().ToArray();

    /// <summary>
    /// Returns null when no meal is due: officers never owe one, moments without a slot (such as 1
    /// or 3) have none, and already completed keys are skipped. Days below 1 are keyed as day 1.
    /// </summary>
    public static MealRequirement Requirement(RoutineCatalog c, int day, int moment, string[] completed, string role)
    {
        if (HelpRules.IsOfficer(role)) return null;
        var slot = c.slots.FirstOrDefault(s => s.momentIndex == moment);
        var meal = slot is null ? null : new MealRequirement { day = Math.Max(1, day), slot = slot };
        return meal is not null && completed.Contains(meal.Key) ? null : meal;
    }

    public static MealOutcome Chow(RoutineCatalog c, MealRequirement meal, string[] completed, string role,
        CareerMeters stats, CareerVitals vitals, string characterSeed, int historicalCount = 0)
    {
        // The seed includes how many meals were eaten, so successive meals get different
        // incidents, while replaying the same inputs picks the same one. checked throws if the
        // count overflows.
        var roll = ShiftRules.StableSeed(string.Concat(characterSeed, "|", meal.Key, "|", checked(completed.Length + historicalCount).ToString()));
        // Masking the sign bit keeps the remainder non-negative, so the index stays within the
        // incident array.
        var incident = c.incidents[(int)((roll & long.MaxValue) % c.incidents.Length)];
        return new MealOutcome
        {
            completedMealKeys = Completed(completed, meal),
            stats = new CareerMeters { respect = Bound(stats.respect + incident.respect, 99), trust = Bound(stats.trust + incident.trust, 99),
                integrity = Bound(stats.integrity + incident.integrity, 99), heat = Bound(stats.heat + incident.heat, 99), resolve = Bound(stats.resolve + incident.resolve, 99), purpose = stats.purpose },
            vitals = ShiftRules.NormalizeVitals(role, vitals.health + incident.health + 2, vitals.stamina + incident.stamina + 9, vitals.discipline + incident.discipline),
            notice = meal.slot.label + " at Main Chow Hall — " + incident.title + ". " + incident.narrative,
            incident = incident
        };
    }

    public static MealOutcome EmergencyTray(GameplayCatalog c, MealRequirement meal, string[] completed, string role,
        CareerMeters stats, CareerVitals vitals, OperationStatus status, bool atStaging)
    {
        // The staging location is passed only when atStaging is true. Otherwise an empty location
        // is checked, and the call throws unless the emergency rules require delivery.
        if (!EmergencyRules.RequiresMealDelivery(c, status, atStaging ? "movement-emergency-staging" : ""))
            throw new ArgumentException("Emergency tray delivery requires disrupted chow movement.");
        // An active status names the operation and its phase; otherwise the notice explains the
        // staging hold.
        var where = status.Active ? "during " + status.title.ToLowerInvariant() : "while you remained accounted for at Emergency Staging";
        var control = status.Active
            ? "the institution remains in " + status.phase.ToLowerInvariant()
            : "staff kept you out of Main Chow Hall until staging released your movement";
        return new MealOutcome
        {
            completedMealKeys = Completed(completed, meal),
            stats = stats.Copy(),
            vitals = ShiftRules.NormalizeVitals(role, vitals.health + 1, vitals.stamina + 7, vitals.discipline),
            notice = meal.slot.label + " was delivered as a sealed emergency tray " + where +
                     ". You ate without entering Main Chow Hall; staff logged the delivery and " + control + "."
        };
    }

    public static MealOutcome Locker(RoutineCatalog c, MealRequirement meal, string[] completed, string role,
        CareerMeters stats, CareerVitals vitals, Dictionary<string, int> inventory, string[] selected)
    {
        // One to eight picks are allowed, and repeated ids count as separate servings.
        if (selected is null || selected.Length is < 1 or > 8) throw new ArgumentException("Choose one to eight locker foods.");
        var foods = selected.Select(id => c.Food(id) ?? throw new ArgumentException("Unknown locker food.")).ToArray();
        // Every pick must carry meal points and the sum must reach mealPointsRequired; for
        // example, two 2-point foods make exactly 4.
        if (foods.Any(f => f.mealPoints <= 0)) throw new ArgumentException("Only meal-capable foods can satisfy a scheduled meal.");
        var points = foods.Sum(f => f.mealPoints);
        if (points < c.mealPointsRequired) throw new ArgumentException("A locker meal needs at least four meal points.");
        // Works on a copy, so a throw partway through the loop leaves the caller's inventory
        // unchanged.
        var remaining = new Dictionary<string, int>(inventory);
        var grouped = selected.GroupBy(id => id).Select(g => (id: g.Key, n: g.Count())).ToArray();
        foreach (var item in grouped)
        {
            // Example: holding 3 and choosing 2 leaves 1, while choosing all 2 of 2 removes the
            // key entirely.
            if (!remaining.TryGetValue(item.id, out var have) || have < item.n) throw new ArgumentException("The locker does not contain that selection.");
            if (have == item.n) remaining.Remove(item.id); else remaining[item.id] = have - item.n;
        }
        // Repeated foods are shown with a count, such as "2 × " before the name.
        var names = string.Join(", ", grouped.Select(e => (e.n > 1 ? e.n + " × " : "") + c.Food(e.id).name));
        return new MealOutcome
        {
            completedMealKeys = Completed(completed, meal), stats = stats.Copy(), remainingFoodInventory = remaining, mealPoints = points,
            vitals = ShiftRules.NormalizeVitals(role, vitals.health + 1, vitals.stamina + Math.Min(8, 2 + points), vitals.discipline),
            notice = "You ate " + names + " for " + meal.slot.label + " (" + points + " meal points). You avoided chow movement and its social risk, but locker food restored less stamina than a full tray."
        };
    }

    /// <summary>
    /// Chow always scores 58. Otherwise it is the count-weighted average of 90, 45 and 15, rounded
    /// half up. Example: 1 protein and 1 base give 67.5, which rounds to 68. Negative counts become
    /// 0, and no items give 30.
    /// </summary>
    public static int Nutrition(bool chow, int protein = 0, int bases = 0, int snacks = 0)
    {
        if (chow) return 58;
        protein = Math.Max(0, protein); bases = Math.Max(0, bases); snacks = Math.Max(0, snacks);
        var count = checked(protein + bases + snacks);
        return count == 0 ? 30 : Bound((int)Math.Floor((protein * 90.0 + bases * 45.0 + snacks * 15.0) / count + 0.5));
    }
    /// <summary>
    /// Each entry adds space times count: an item with space 2 held 3 times adds 6. Unknown ids
    /// count as 1 per unit, and negative counts add nothing.
    /// </summary>
    public static int Space(RoutineCatalog c, Dictionary<string, int> inventory)
        => inventory.Sum(e => (c.Food(e.Key)?.space ?? 1) * Math.Max(0, e.Value));
}
