/*
 * Validates and applies the daily meal routine and the inmate side-hustle ledger for a career
 * session. The save checks reject a ledger in two ways: a missing ledger or a changed catalog
 * digest throws UnsupportedSaveVersionException, and a count, range or uniqueness breach throws
 * ArgumentException. ApplyRoutine buys commissary food or eats a pending meal, then writes meters,
 * vitals and sorted food stacks back into the state. ApplyHustle and SideHustleTurn share one
 * path: HustleNow snapshots the state into a HustleContext, SideHustleRules computes an outcome,
 * and MergeHustle copies it back. ApplyHustle also runs HustleLimit before the merge.
 */
namespace Bars.Gameplay
{
    using System;
    using System.Linq;

    public sealed partial class CareerSession
    {
        /// <summary>
        /// Returns normally only when every check passes. A missing rule set, a missing ledger or a
        /// digest differing from the loaded routine catalog is treated as an incompatible save, and
        /// any other broken rule is an ArgumentException.
        /// </summary>
        private static void ValidateRoutine(GameplayCatalog c, CareerState s)
        {
            var routine = s.routine;
            if (!c.HasRoutineRules || routine == null
                || routine.catalogDigest != c.routines.contentDigest)
            {
                throw new UnsupportedSaveVersionException();
            }
            // priorMealCount may be at most three meals for each earlier day, computed as a long:
            // on day 4 the cap is (4-1)*3 = 9. Completed keys must be distinct, at most three, and
            // each must be today's day, a colon and a catalog slot key. Food stacks need a known
            // id, a quantity from 1 to that food's lockerLimit, unique ids, and total food space
            // within lockerCapacity. Scores are at most nine, each 0 to 100.
            if (routine.mealDay != s.day
                || routine.priorMealCount < 0
                || routine.priorMealCount > (s.day - 1) * 3L
                || routine.completedMeals == null
                || routine.completedMeals.Length > 3
                || routine.completedMeals.Distinct().Count() != routine.completedMeals.Length
                || routine.completedMeals.Any(key =>
                    !c.routines.slots.Any(slot => key == s.day + ":" + slot.key))
                || routine.food == null
                || routine.food.Length > MaxOwnedItems
                || routine.food.Any(f => f == null || c.routines.Food(f.id) == null
                    || f.quantity < 1 || f.quantity > c.routines.Food(f.id).lockerLimit)
                || routine.food.Select(f => f.id).Distinct().Count() != routine.food.Length
                || MealRules.Space(c.routines, FoodInventory(routine)) > c.routines.lockerCapacity
                || routine.recentMealScores == null
                || routine.recentMealScores.Length > 9
                || routine.recentMealScores.Any(n => n < 0 || n > 100))
            {
                throw new ArgumentException("Invalid routine ledger");
            }
        }
        /// <summary>
        /// A null result means no meal is due now, or the career has no routine ledger. MealRules
        /// decides from the day, moment, completed keys and role.
        /// </summary>
        private MealRequirement PendingMeal(CareerState s)
        {
            if (s.routine == null)
            {
                return null;
            }
            return MealRules.Requirement(this.catalog.routines, s.day, s.momentIndex,
                s.routine.completedMeals, s.role);
        }
        /// <summary>
        /// Builds the display snapshot, or null without a routine ledger; the assignment is null
        /// when the institution, duty or assignment is absent.
        /// </summary>
        private CareerRoutineView RoutineView()
        {
            var routine = this.state.routine;
            if (routine == null)
            {
                return null;
            }
            var meal = this.PendingMeal(this.state);
            var assignment = this.state.institution?.duty?.assignment;
            var next = DutyRules.NextStop(assignment);
            // The tick is used for the route deadline below; it is derived from day and moment in
            // the same way as in HustleNow.
            var tick = NpcLifecycleRules.TickFor(this.state.day, this.state.momentIndex);
            // Locker space used adds owned property to food, the same sum buy-food tests. The
            // nutrition score is 45 with no history, otherwise the mean rounded half up: 70 and 81
            // average 75.5, plus 0.5, floored to 76. Food stacks are copied for the view. Route
            // fields are zero without an assignment, and remaining moments stop at zero once the
            // due tick has passed.
            return new CareerRoutineView
            {
                mealPending = meal != null,
                mealLabel = meal?.slot.label,
                serviceWindow = meal?.slot.serviceWindow,
                mealWave = PopulationRules.MealWave(this.state.residentSlot),
                emergencyDelivery = EmergencyRules.RequiresMealDelivery(this.catalog,
                    this.state.loop.operations, this.state.locationId),
                lockerCapacity = this.catalog.routines.lockerCapacity,
                lockerSpaceUsed = MealRules.Space(this.catalog.routines, FoodInventory(routine))
                    + PropertySpace(this.state),
                nutritionScore = routine.recentMealScores.Length == 0
                    ? 45
                    : (int)Math.Floor(routine.recentMealScores.Average() + 0.5),
                food = routine.food.Select(f => f.Copy()).ToArray(),
                dutyNow = DutyRules.Now(meal, assignment),
                nextStopName = next?.locationName,
                routeRule = DutyRules.RouteRule(),
                stopsWalked = assignment != null ? assignment.stops.Count(stop => stop.visited) : 0,
                stopCount = assignment != null ? assignment.stops.Length : 0,
                routeMomentsRemaining = assignment == null ? 0 : Math.Max(0, assignment.dueTick - tick),
            };
        }
        /// <summary>
        /// Any kind other than "buy-food" is handled as eating, with argument "chow" or "locker:"
        /// followed by ids. The ledger check and the segregation lock come first, so during
        /// restricted housing neither buying nor eating proceeds.
        /// </summary>
        private CommandResult ApplyRoutine(CareerState s, string kind, string argument)
        {
            if (s.routine == null)
            {
                return this.Result(CommandStatus.Invalid, "Routine rules are not available for this career.");
            }
            var routine = s.routine;
            var rules = this.catalog.routines;
            // The map from food id to quantity built here is changed by a purchase and handed to
            // MealRules.Locker when eating from the locker.
            var inventory = FoodInventory(routine);
            if (s.loop.segregationTurns > 0)
            {
                return this.Result(CommandStatus.Forbidden,
                    "Ordinary locker and meal choices are unavailable during the restricted-housing lock.");
            }
            if (kind == "buy-food")
            {
                // The commissary restriction is only looked up when a person record exists.
                var restriction = s.person == null
                    ? null
                    : DisciplineRules.RestrictionReason(s.person.discipline, "COMMISSARY", s.day);
                if (restriction != null)
                {
                    return this.Result(CommandStatus.Forbidden, restriction);
                }
                var food = rules.Food(argument);
                if (food == null)
                {
                    return this.Result(CommandStatus.Invalid, "Unknown commissary food.");
                }
                // held stays 0 when the locker has none of this food.
                inventory.TryGetValue(food.id, out var held);
                if (held >= food.lockerLimit)
                {
                    return this.Result(CommandStatus.Forbidden,
                        "The institution's quantity limit for this food has been reached.");
                }
                // The space test counts property as well as food: with capacity 20, food space 12
                // and property 6, a food of space 3 gives 21 and is refused.
                if (MealRules.Space(rules, inventory) + PropertySpace(s) + food.space > rules.lockerCapacity)
                {
                    return this.Result(CommandStatus.Forbidden, "There is not enough locker space for this food.");
                }
                // The message shows the shortfall: price 7 with 4 credits reads "You need 3 more
                // credits".
                if (s.credits < food.price)
                {
                    return this.Result(CommandStatus.Forbidden,
                        "You need " + (food.price - s.credits) + " more credits for " + food.name + ".");
                }
                // State changes only after every check has passed, so a refused purchase leaves
                // credits and locker alone. Stacks are rebuilt in ordinal id order with unique
                // ids, as ValidateRoutine expects.
                inventory[food.id] = held + 1;
                s.credits -= food.price;
                routine.food = inventory.OrderBy(e => e.Key, StringComparer.Ordinal)
                    .Select(e => new FoodStack { id = e.Key, quantity = e.Value })
                    .ToArray();
                return this.Result(CommandStatus.Applied,
                    food.name + " (" + food.serving + ") is now in your locker. Credits -" + food.price + ".");
            }
            // Eating needs a pending meal and no outstanding recovery turns.
            var meal = this.PendingMeal(s);
            if (meal == null || s.loop.recoveryTurns > 0)
            {
                return this.Result(CommandStatus.Forbidden,
                    "There is no available scheduled meal, or medical treatment must be completed first.");
            }
            var vitals = ShiftRules.NormalizeVitals(s.role, s.health, s.stamina, s.discipline);
            MealOutcome outcome;
            int nutrition;
            if (argument == "chow")
            {
                // Under an emergency that requires delivery, a tray comes to the current location,
                // and being at the staging location is passed as a flag. Otherwise ordinary chow
                // is seeded with the name, a bar and the upper-cased role, plus priorMealCount,
                // and the character is moved to the chow hall.
                var delivered = EmergencyRules.RequiresMealDelivery(this.catalog, s.loop.operations, s.locationId);
                outcome = delivered
                    ? MealRules.EmergencyTray(this.catalog, meal, routine.completedMeals, s.role, s.meters,
                        vitals, s.loop.operations, s.locationId == "movement-emergency-staging")
                    : MealRules.Chow(rules, meal, routine.completedMeals, s.role, s.meters, vitals,
                        s.name + "|" + s.role.ToUpperInvariant(), routine.priorMealCount);
                if (!delivered)
                {
                    s.locationId = "services-main-chow-hall";
                }
                // Discover runs after the possible move, so the chow hall location is covered.
                Discover(s);
                // Chow scores through the hall flag with no food-group counts.
                nutrition = MealRules.Nutrition(true, 0, 0, 0);
            }
            else if (argument.StartsWith("locker:", StringComparison.Ordinal))
            {
                // Ids after "locker:" are split on commas and passed through unchecked. Locker
                // rejects a bad selection with ArgumentException, which becomes Forbidden before
                // any state is written.
                var selected = argument.Substring(7).Split(',');
                try
                {
                    outcome = MealRules.Locker(rules, meal, routine.completedMeals, s.role, s.meters,
                        vitals, inventory, selected);
                }
                catch (ArgumentException ex)
                {
                    return this.Result(CommandStatus.Forbidden, ex.Message);
                }
                // The inventory left after eating replaces the food ledger, sorted by id.
                routine.food = outcome.remainingFoodInventory.OrderBy(e => e.Key, StringComparer.Ordinal)
                    .Select(e => new FoodStack { id = e.Key, quantity = e.Value })
                    .ToArray();
                // Each selected id counts toward its catalog group; a repeated id counts again and
                // an unknown id counts nowhere.
                nutrition = MealRules.Nutrition(false, Selected("Protein"), Selected("Meal bases"),
                    Selected("Snacks"));

                int Selected(string category)
                {
                    return selected.Count(id => rules.Food(id)?.group == category);
                }
            }
            else
            {
                return this.Result(CommandStatus.Invalid, "Choose chow or an explicit locker-food selection.");
            }
            // Completed keys come from the outcome. The score history keeps only the last nine,
            // matching the validation cap, so a tenth meal drops the oldest score.
            routine.completedMeals = outcome.completedMealKeys;
            routine.recentMealScores = routine.recentMealScores.Concat(new[] { nutrition }).TakeLast(9).ToArray();
            // The world action advances once per meal; meters and vitals are then replaced by the
            // outcome's values.
            AdvanceWorldAction(s);
            s.meters = outcome.stats;
            s.health = outcome.vitals.health;
            s.stamina = outcome.vitals.stamina;
            s.discipline = outcome.vitals.discipline;
            s.loop.lastHeadline = meal.slot.label + " completed";
            s.loop.lastNarrative = outcome.notice;
            return this.Result(CommandStatus.Applied, outcome.notice);
        }
        /// <summary>
        /// A fresh ledger is stamped with the current side-hustle catalog digest and the state's
        /// revision, so ValidateSideHustles accepts it while that catalog stays loaded.
        /// </summary>
        private static CareerSideHustleState CreateSideHustles(GameplayCatalog c, CareerState s)
        {
            return new CareerSideHustleState
            {
                sideHustleDigest = c.sideHustle.contentDigest,
                startedAtRevision = s.revision,
            };
        }
        /// <summary>
        /// Uses the same split as the routine check: no rules, no record or a changed digest is an
        /// incompatible save, and any ledger breach is an ArgumentException.
        /// </summary>
        private static void ValidateSideHustles(GameplayCatalog c, CareerState s)
        {
            var record = s.sideHustles;
            if (!c.HasSideHustleRules || record == null
                || record.sideHustleDigest != c.sideHustle.contentDigest)
            {
                throw new UnsupportedSaveVersionException();
            }
            var rules = c.sideHustle;
            var h = record.hustles;
            // startedAtRevision must lie between 0 and the current revision, and the notice,
            // container and arrays must all exist.
            if (record.startedAtRevision < 0
                || record.startedAtRevision > s.revision
                || record.lastNotice == null
                || record.lastNotice.Length > MaxCrewNotice
                || h == null
                || h.skills == null
                || h.products == null
                || h.projects == null
                || h.log == null)
            {
                throw new ArgumentException("Invalid side hustle ledger");
            }
            // Allowed skill ids come from every hustle; product ids come only from hustles that
            // have a product.
            var skillIds = rules.hustles.Select(x => x.skillId).ToHashSet(StringComparer.Ordinal);
            var productIds = rules.hustles.Where(x => x.HasProduct).Select(x => x.productItemId)
                .ToHashSet(StringComparer.Ordinal);
            var now = NpcLifecycleRules.TickFor(s.day, s.momentIndex);
            // Skills need a known id, a value from 0 to skillCap and unique ids. A project needs a
            // product recipe of at least two sessions, with sessionsDone short of the total (a
            // 3-session recipe allows 0, 1 or 2) and 0 ≤ startedTick ≤ lastTick ≤ now. Only one
            // project is allowed per hustle. Products need values from 1 to productLimit. A
            // non-inmate must have an entirely empty ledger.
            if (h.skills.Any(v => v == null || !skillIds.Contains(v.id)
                || v.value < 0 || v.value > rules.skillCap)
                || h.skills.Select(v => v == null ? null : v.id).Distinct(StringComparer.Ordinal).Count()
                    != h.skills.Length
                || h.projects.Any(p =>
                {
                    if (p == null)
                    {
                        return true;
                    }
                    var recipe = rules.Hustle(p.hustleId);
                    return recipe == null || !recipe.HasProduct || recipe.sessions < 2
                        || p.sessionsDone < 0 || p.sessionsDone >= recipe.sessions
                        || p.startedTick < 0 || p.lastTick < p.startedTick || p.lastTick > now;
                })
                || h.projects.Select(p => p == null ? null : p.hustleId)
                    .Distinct(StringComparer.Ordinal).Count() != h.projects.Length
                || h.products.Any(v => v == null || !productIds.Contains(v.id)
                    || v.value < 1 || v.value > rules.productLimit)
                || h.products.Select(v => v == null ? null : v.id)
                    .Distinct(StringComparer.Ordinal).Count() != h.products.Length
                || h.jobsCompleted < 0 || h.detections < 0
                || h.log.Length > rules.maxLog
                || h.log.Any(line => string.IsNullOrEmpty(line)
                    || line.Length > MaxOrganizationArgument)
                || (s.role != "Inmate" && (h.skills.Length != 0 || h.projects.Length != 0
                    || h.products.Length != 0 || h.earnings != 0 || h.jobsCompleted != 0
                    || h.detections != 0 || h.log.Length != 0)))
            {
                throw new ArgumentException("Invalid side hustle ledger");
            }
        }
        /// <summary>
        /// Returns 0 when there is no ledger or no stack with this product id.
        /// </summary>
        private static int HustleProduct(CareerState s, string productId)
        {
            return s.sideHustles?.hustles.products
                .FirstOrDefault(p => p.id == productId)?.value ?? 0;
        }
        /// <summary>
        /// Snapshots the session for SideHustleRules, reading person, world, loop, meters and
        /// routine without null checks. The item arrays are cloned so the rules work on their own
        /// arrays. Observation and officer presence come from enforcement coverage at the current
        /// location.
        /// </summary>
        internal static HustleContext HustleNow(GameplayCatalog c, CareerState s, long now)
        {
            var residents = StaffRoster(c, s);
            var residence = EnforcementRules.Coverage(c, s.locationId,
                s.world.actionSequence, residents, s.day, s.momentIndex);
            // Only roster members at the player's own location are offered to the rules as
            // residents here.
            var here = residents.Where(r => r.locationId == s.locationId).ToArray();
            var vitals = ShiftRules.NormalizeVitals(s.role, s.health, s.stamina, s.discipline);
            return new HustleContext
            {
                worldSeed = s.worldId,
                role = s.role,
                locationId = s.locationId,
                inventoryItemIds = (string[])s.world.inventoryItemIds.Clone(),
                actionSequence = s.world.actionSequence,
                notice = "",
                segregationTurns = s.loop.segregationTurns,
                segregationReleaseAtMillis = s.loop.segregationReleaseAtMillis,
                segregationReturnLocationId = s.loop.segregationReturnLocationId,
                recoveryTurns = s.loop.recoveryTurns,
                jacketWorn = s.person.jacket.worn,
                respect = s.meters.respect,
                heat = s.meters.heat,
                integrity = s.meters.integrity,
                xp = s.xp,
                level = c.LevelForXp(s.xp),
                credits = s.credits,
                decisions = s.actionsTaken,
                health = vitals.health,
                stamina = vitals.stamina,
                discipline = vitals.discipline,
                condition = vitals.condition,
                restrictions = vitals.restrictions,
                ownedItemIds = (string[])s.person.ownedItemIds.Clone(),
                lockerFood = s.routine.food.Select(f => new DevelopmentValue { id = f.id, value = f.quantity }).ToArray(),
                residentsHere = here.Select(r => new HustleResident
                {
                    id = r.id, role = r.role, slot = r.slot, ai = true
                }).ToArray(),
                literacy = DevelopmentRules.Value(s.person.development.skills, "LITERACY"),
                observed = residence.activelyObserved,
                officerPresent = residence.officerPresent,
                assignmentId = s.assignmentId ?? "",
                tick = NpcLifecycleRules.TickFor(s.day, s.momentIndex),
                nowMillis = now,
            };
        }
        /// <summary>
        /// The hustle state from the rules is stored even when the action did not apply; in that
        /// case nothing else changes.
        /// </summary>
        private static void MergeHustle(GameplayCatalog c, CareerState s, HustleOutcome o)
        {
            s.sideHustles.hustles = o.state;
            if (!o.applied)
            {
                return;
            }
            // Relationship changes reach only residents at the current location, before the
            // location is overwritten below, and only when social data exists. The checked
            // increment throws on overflow instead of wrapping.
            var here = StaffRoster(c, s).Where(r => r.locationId == s.locationId).ToArray();
            foreach (var change in o.relationshipChanges)
            {
                var resident = here.FirstOrDefault(r => r.id == change.residentId);
                if (resident != null && s.social != null)
                {
                    FavourRelationship(s, resident, r =>
                    {
                        r.affinity += change.affinity;
                        r.trust += change.trust;
                        r.tension += change.tension;
                        r.fear += change.fear;
                        r.respect += change.respect;
                        r.encounters = checked(r.encounters + 1);
                    });
                }
            }
            // The remaining fields are copied from the outcome. Respect, heat and integrity are
            // clamped to 0 to 99; the other values are taken as returned.
            s.locationId = o.locationId;
            s.world.inventoryItemIds = o.inventoryItemIds;
            s.world.actionSequence = o.actionSequence;
            s.loop.segregationTurns = o.segregationTurns;
            s.loop.segregationReleaseAtMillis = o.segregationReleaseAtMillis;
            s.loop.segregationReturnLocationId = o.segregationReturnLocationId;
            s.meters.respect = FavourRules.Clamp(o.respect, 0, 99);
            s.meters.heat = FavourRules.Clamp(o.heat, 0, 99);
            s.meters.integrity = FavourRules.Clamp(o.integrity, 0, 99);
            s.xp = o.xp;
            s.credits = o.credits;
            s.actionsTaken = o.decisions;
            s.health = o.health;
            s.stamina = o.stamina;
            s.discipline = o.discipline;
            // Stacks at zero or below are dropped and the rest are sorted by id, keeping every
            // quantity at least 1 as ValidateRoutine requires.
            s.routine.food = o.lockerFood.Where(v => v.value > 0)
                .OrderBy(v => v.id, StringComparer.Ordinal)
                .Select(v => new FoodStack { id = v.id, quantity = v.value })
                .ToArray();
            // Existing owned ids keep their order; only outcome ids not already owned are
            // appended.
            s.person.ownedItemIds = s.person.ownedItemIds.Concat(o.ownedItemIds
                .Where(id => !s.person.ownedItemIds.Contains(id))).ToArray();
            Discover(s);
            s.sideHustles.lastNotice = CrewNotice(o.notice);
        }
        /// <summary>
        /// Returns a refusal message or null. An unapplied outcome passes. Each returned food must
        /// be known and within its lockerLimit. Owned items count the distinct union of outcome and
        /// current ids: 10 owned plus two new ids gives 12, compared with MaxOwnedItems.
        /// </summary>
        private static string HustleLimit(GameplayCatalog c, CareerState s, HustleOutcome o)
        {
            if (!o.applied)
            {
                return null;
            }
            foreach (var food in o.lockerFood)
            {
                var definition = c.routines.Food(food.id);
                if (definition == null || food.value > definition.lockerLimit)
                {
                    return "The institution's quantity limit for this food has been reached.";
                }
            }
            return o.ownedItemIds.Concat(s.person.ownedItemIds).Distinct().Count()
                    > CareerSession.MaxOwnedItems
                ? "Owned property is at its limit of " + CareerSession.MaxOwnedItems + " items."
                : null;
        }

        /// <summary>
        /// Accepts "offload" alone, or "start" or "sell" with a bar and an id of 1 to MaxStaffLabel
        /// characters; "start|" is rejected. The format is checked before the role, so a malformed
        /// command from a non-inmate gets Invalid rather than Forbidden.
        /// </summary>
        private CommandResult ApplyHustle(CareerState s, string argument, CareerCommandTime time)
        {
            if (!this.catalog.HasSideHustleRules || s.sideHustles == null
                || s.person == null || s.loop == null || s.world == null || s.routine == null)
            {
                return this.Result(CommandStatus.Invalid, "Side hustles are not available for this career.");
            }
            if (time == null || time.now <= 0)
            {
                return this.Result(CommandStatus.Invalid, "Side hustles require the authority clock.");
            }
            var parts = argument.Split('|');
            if (!(parts[0] == "offload" && parts.Length == 1
                || ((parts[0] == "start" || parts[0] == "sell") && parts.Length == 2
                    && parts[1].Length > 0 && parts[1].Length <= MaxStaffLabel)))
            {
                return this.Result(CommandStatus.Invalid, "Start a listed hustle, sell a product, or offload to a broker.");
            }
            if (s.role != "Inmate")
            {
                return this.Result(CommandStatus.Forbidden, HustleOfficerNotice);
            }
            var context = HustleNow(this.catalog, s, time.now);
            var rules = this.catalog.sideHustle;
            var state = s.sideHustles.hustles;
            // The first part picks the rule; anything past the format check that is neither start
            // nor sell is the offload.
            var outcome = parts[0] == "start" ? SideHustleRules.Start(rules, state, parts[1], context)
                : parts[0] == "sell" ? SideHustleRules.Sell(rules, state, parts[1], context)
                : SideHustleRules.OffloadToBroker(rules, state, context);
            // The notice is built before the applied test, so a refusal reports the rules' own
            // explanation.
            var notice = CrewNotice(outcome.headline + ". " + outcome.notice);
            if (!outcome.applied)
            {
                return this.Result(CommandStatus.Forbidden, notice);
            }
            // Limits are checked before merging, so a refused outcome leaves the whole state, the
            // hustle ledger included, unchanged.
            var limit = HustleLimit(this.catalog, s, outcome);
            if (limit != null)
            {
                return this.Result(CommandStatus.Forbidden, limit);
            }
            MergeHustle(this.catalog, s, outcome);
            return this.Result(CommandStatus.Applied, notice);
        }
        /// <summary>
        /// Returns an empty string unless a project with a passive recipe exists and AdvanceMoment
        /// yields an outcome. The outcome is then merged, and the first passive project's brewing
        /// sound plays as FOUND when detected, FINISHED when applied, else FERMENTING. The headline
        /// is returned only when the outcome applied.
        /// </summary>
        private string SideHustleTurn(CareerState s, long now)
        {
            var record = s.sideHustles;
            if (record == null || s.person == null || s.world == null || s.routine == null
                || !record.hustles.projects.Any(p => this.catalog.sideHustle.Hustle(p.hustleId)?.passive == true))
            {
                return "";
            }
            var project = record.hustles.projects.FirstOrDefault(p =>
                this.catalog.sideHustle.Hustle(p.hustleId)?.passive == true);
            var context = HustleNow(this.catalog, s, now);
            var outcome = SideHustleRules.AdvanceMoment(this.catalog.sideHustle, record.hustles, context);
            if (outcome == null)
            {
                return "";
            }
            MergeHustle(this.catalog, s, outcome);
            if (project != null)
            {
                Hear(InstitutionSoundRules.Brewing(this.catalog, project.hustleId,
                        outcome.detected ? "FOUND" : outcome.applied ? "FINISHED" : "FERMENTING"),
                    InstitutionHaptics.BrewStage, false);
            }
            return !outcome.applied ? "" : outcome.headline + ".";
        }
    }
}
