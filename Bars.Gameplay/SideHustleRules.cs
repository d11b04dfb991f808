/*
 * Decides what an inmate's side hustles do: which can run now, starting and working craft
 * projects, paid services, sales, broker offloads, job theft, and the per-moment fermentation
 * tick. Each public method takes the catalog, the saved SideHustleState and a HustleContext
 * snapshot, and returns a HustleOutcome rather than acting on the game directly. All chance comes
 * from Roll, a hash of the world seed, tick, action sequence and labels, so the same inputs always
 * give the same result. Actions check their preconditions, then call Detect, whose catch outcome
 * replaces the normal result when staff notice. Otherwise they build the result from Carry plus a
 * log line and raise actionSequence and decisions by one. Refusals go through Unchanged with
 * applied false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Bars.Gameplay
{
    /// <summary>
    /// Documented inmate money and its accountability. Every decision is a pure function of the
    /// catalog, the saved progress, and what the player is standing in this institution moment.
    /// The host persists and announces the result.
    /// </summary>
    public static class SideHustleRules
    {
        /// <summary>
        /// Reason reported when a hustle can be run.
        /// </summary>
        public const string Ready = "Ready.";

        /// <summary>
        /// Formats whole numbers with the invariant culture, so messages and log lines come out the
        /// same under any current culture.
        /// </summary>
        private static string N(long value)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lower-cases with invariant rules so catalog names can sit mid-sentence in messages.
        /// </summary>
        private static string Lower(string value)
        {
            return value.ToLowerInvariant();
        }

        /// <summary>
        /// Returns an English plural suffix: empty for exactly one, "s" otherwise, so zero and
        /// negative counts read as plural (Plural(0) gives "s").
        /// </summary>
        private static string Plural(int count)
        {
            return count == 1 ? "" : "s";
        }

        private static int Get(DevelopmentValue[] values, string id)
        {
            // Only the first entry with the id counts. An absent id reads as zero, so missing
            // products, skills or locker food behave like an empty count.
            var match = values.FirstOrDefault(v => v.id == id);
            return match == null ? 0 : match.value;
        }

        /// <summary>
        /// Returns a new array with id set to value: it appends an entry when the id is missing,
        /// otherwise it rebuilds the array and replaces the value of every entry with that id. Zero
        /// and negative values are kept; callers that want them gone filter afterwards, as Sell and
        /// ConsumeInputs do.
        /// </summary>
        private static DevelopmentValue[] Put(DevelopmentValue[] values, string id, int value)
        {
            if (!values.Any(v => v.id == id))
            {
                return values.Append(new DevelopmentValue { id = id, value = value }).ToArray();
            }
            // Every entry is re-created, so the result shares no DevelopmentValue objects with the
            // array passed in.
            return values.Select(v => new DevelopmentValue
            {
                id = v.id,
                value = v.id == id ? value : v.value
            }).ToArray();
        }

        /// <summary>
        /// The has-flags record whether a delta or detail was given, so the host can tell an absent
        /// delta from a delta of zero.
        /// </summary>
        private static HustleChange Change(string label, int? delta, string detail)
        {
            return new HustleChange
            {
                label = label,
                hasDelta = delta.HasValue,
                delta = delta ?? 0,
                hasDetail = detail != null,
                detail = detail ?? ""
            };
        }

        /// <summary>
        /// Deterministic roll in [0, 100): a ``|``-joined SHA-256 digest, the first six bytes,
        /// big-endian, modulo 100. Callers pass strings and whole-number ticks / action sequences.
        /// </summary>
        public static int Roll(params object[] parts)
        {
            // Integers and other IFormattable values are written with the invariant culture and
            // nulls as the text null. For example, Roll("seed", 12, null) always hashes the string
            // seed|12|null.
            string combined = string.Join("|", parts.Select(p =>
                p is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture)
                : p?.ToString() ?? "null"));
            byte[] hash;
            // SHA256 is disposable, so the using block releases it right after the single digest.
            using (var sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(combined));
            }
            // Six bytes give at most 2^48 - 1, which fits in a long without reaching the sign bit,
            // so the value and its remainder stay non-negative. If the first two bytes were 0x01
            // and 0x02, the value after two steps would be 1 * 256 + 2 = 258.
            long value = 0;
            for (int i = 0; i < 6; i++)
            {
                value = (value << 8) | hash[i];
            }
            // The remainder lies in 0..99, so callers hit a percent chance p with Roll(...) < p. A
            // final value of 258 would roll 58.
            return (int)(value % 100);
        }

        public static int Skill(SideHustleCatalog c, SideHustleState state, string skillId)
        {
            // Passes the stored skill, zero when never recorded, through FavourRules.Clamp with
            // bounds 0 and skillCap.
            return FavourRules.Clamp(Get(state.skills, skillId), 0, c.skillCap);
        }

        /// <summary>Immediate-job risk: higher skill and concealment lower it, with a floor.</summary>
        public static int DetectionChance(SideHustle hustle, int skill, int concealment)
        {
            // Integer arithmetic with a floor of 4. For example, detectionPercent 30, skill 4 and
            // concealment 5 give 30 - 6 - 5 = 19, and skill 3 subtracts 9 / 2 = 4. A hustle with
            // no base detection percent is never at risk here.
            return hustle.detectionPercent > 0
                ? Math.Max(4, hustle.detectionPercent - skill * 3 / 2 - concealment)
                : 0;
        }

        /// <summary>Passive detection grows with exposure and eases with property skill.</summary>
        public static int PassiveDetectionChance(SideHustleCatalog c, SideHustle hustle, int skill, int sessionsDone)
        {
            // Floor of 2 for passive hustles, zero for the rest, and negative sessions or skill
            // count as zero. For example, base 10, growth 5, two sessions done and skill 3 give 10
            // + 10 - 1 = 19.
            return hustle.passive
                ? Math.Max(2, c.passiveDetectionPercent + Math.Max(0, sessionsDone) * c.passiveRiskGrowthPercent - Math.Max(0, skill) / 2)
                : 0;
        }

        public static bool IsBroker(SideHustleCatalog c, HustleResident resident)
        {
            // Broker status is fixed per resident id: the roll of the id and the word broker must
            // be divisible by brokerPopulationDivisor. With a divisor of 5, the rolls 0, 5, ...,
            // 95 qualify, so about one AI inmate in five is a broker, the same ones every time.
            return resident.role == "Inmate" && resident.ai
                && (Roll(resident.id, "broker") % c.brokerPopulationDivisor == 0);
        }

        public static HustleResident BrokerHere(SideHustleCatalog c, HustleContext context)
        {
            // Null means no broker is in the room.
            HustleResident best = null;
            foreach (var resident in context.residentsHere.Where(r => IsBroker(c, r)))
            {
                // Among several brokers, the one with the ordinally smallest id wins, so the
                // choice does not depend on the order of residentsHere.
                if (best == null || string.CompareOrdinal(resident.id, best.id) < 0)
                {
                    best = resident;
                }
            }
            return best;
        }

        public static bool Fenceable(SideHustleCatalog c, string itemId)
        {
            // A product can be fenced only when some hustle both makes it and is flagged
            // contraband.
            return c.hustles.Any(h => h.productItemId == itemId && h.HasProduct && h.contraband);
        }

        public static (int payout, int gross, DevelopmentValue[] lines) BrokerOffer(
            SideHustleCatalog c, DevelopmentValue[] products)
        {
            // Keeps only catalog products with a positive count that can be fenced, sorted by
            // ordinal id so lines[0] and the message order are stable.
            var lines = products
                .Where(p => c.Product(p.id) != null && p.value > 0 && Fenceable(c, p.id))
                .OrderBy(p => p.id, StringComparer.Ordinal)
                .ToArray();
            // Gross is each product's tradeValue times the units held, summed over the lines.
            int gross = lines.Sum(p => c.Product(p.id).tradeValue * p.value);
            // Integer division truncates the payout: gross 45 with brokerDiscountPercent 30 pays
            // 45 * 70 / 100 = 31.
            int payout = gross * (100 - c.brokerDiscountPercent) / 100;
            return (payout, gross, lines.Select(p => new DevelopmentValue { id = p.id, value = p.value }).ToArray());
        }

        private static string InputSatisfied(HustleInput input, HustleContext context)
        {
            // Returns the id of the first listed item that meets the input, or null. ConsumeInputs
            // uses that id to decide which item to use up. "owned" needs the id among owned items,
            // "food" needs at least quantity units in the locker, and "found" and "kit" need the
            // id in property. Any other kind is never met.
            switch (input.kind)
            {
                case "owned":
                    return input.itemIds.FirstOrDefault(id => context.ownedItemIds.Contains(id));
                case "food":
                    return input.itemIds.FirstOrDefault(id => Get(context.lockerFood, id) >= input.quantity);
                case "found":
                case "kit":
                    return input.itemIds.FirstOrDefault(id => context.inventoryItemIds.Contains(id));
                default:
                    return null;
            }
        }

        private static string InputReason(HustleInput input)
        {
            // Text for an unmet input. Every kind other than owned and food, unknown kinds
            // included, is described as needing property.
            switch (input.kind)
            {
                case "owned":
                    return "Buy " + Lower(input.label) + " at the store.";
                case "food":
                    return "Needs " + Lower(input.label) + " in your locker.";
                default:
                    return "Needs " + Lower(input.label) + " in your property.";
            }
        }

        /// <summary>
        /// The laundry assignment supplies the machinery and soap, so a laundry worker's own
        /// inputs are not consumed. Every other craft still costs its own inputs.
        /// </summary>
        private static bool WorksLaundry(HustleContext context)
        {
            return context.assignmentId == "laundry-worker";
        }

        /// <summary>Items this institution moment can take within the assignment's reach; empty outside it.</summary>
        public static string[] JobTheftHaul(SideHustleCatalog c, HustleContext context)
        {
            // A haul with no roomIds can be reached from any location; otherwise the player must
            // stand in one of its rooms. The clone hands back a copy, so callers cannot change the
            // catalog's array.
            var haul = c.Haul(context.assignmentId);
            if (haul == null)
            {
                return Array.Empty<string>();
            }
            if (haul.roomIds.Length == 0 || haul.roomIds.Contains(context.locationId))
            {
                return (string[])haul.itemIds.Clone();
            }
            return Array.Empty<string>();
        }

        public static string JobTheftBlocker(SideHustleCatalog c, HustleContext context)
        {
            // The checks run from broadest to narrowest: no job, a job with nothing to take, then
            // the wrong room. Null means theft may go ahead. The room hint names only the first of
            // the haul's rooms.
            if (FamilyRules.KotlinBlank(context.assignmentId))
            {
                return "You need a facility job before you can steal from one.";
            }
            var haul = c.Haul(context.assignmentId);
            if (haul == null || haul.itemIds.Length == 0)
            {
                return "Your assignment does not put anything worth taking within reach.";
            }
            if (haul.roomIds.Length > 0 && !haul.roomIds.Contains(context.locationId))
            {
                return "You can only take from your assignment while you are working it. Go to "
                    + c.RoomName(haul.roomIds[0]) + ".";
            }
            return null;
        }

        /// <summary>Deterministic choice among the inmates in the room, for services and sales.</summary>
        private static HustleResident ClientHere(HustleContext context)
        {
            // OrderBy is stable, so inmates sharing a slot keep their residentsHere order. Null
            // when no inmate is present.
            return context.residentsHere.Where(r => r.role == "Inmate").OrderBy(r => r.slot).FirstOrDefault();
        }

        public static HustleAvailability[] Availability(SideHustleCatalog c, SideHustleState state, HustleContext context)
        {
            // The branches below form a priority list: the first failing check sets the reason,
            // and a hustle is available only when the reason is exactly Ready. A project already
            // under way is judged before the product limit, literacy, level, client and inputs,
            // because its inputs were taken when it started.
            return c.hustles.Select(hustle =>
            {
                var project = state.projects.FirstOrDefault(p => p.hustleId == hustle.id);
                // Services have no product and report a count of zero.
                int productCount = hustle.HasProduct ? Get(state.products, hustle.productItemId) : 0;
                int skill = Skill(c, state, hustle.skillId);
                string reason;
                if (context.role != "Inmate")
                {
                    reason = "Side hustles are inmate business.";
                }
                else if (context.segregationTurns > 0)
                {
                    reason = "Nothing runs from a segregation cell.";
                }
                else if (context.recoveryTurns > 0)
                {
                    reason = "Finish medical treatment first.";
                }
                else if (project != null && hustle.passive)
                {
                    // A fermenting batch can never be worked by hand. For example, sessions 4 with
                    // 1 done reads "3 moments left".
                    reason = "Batch fermenting: " + N(hustle.sessions - project.sessionsDone) + " moment"
                        + Plural(hustle.sessions - project.sessionsDone) + " left.";
                }
                else if (project != null && context.stamina < hustle.staminaCost)
                {
                    reason = "You need " + N(hustle.staminaCost) + " stamina to keep working.";
                }
                else if (project != null)
                {
                    // A running hand-worked project with enough stamina is Ready, which Start
                    // turns into a Work session.
                    reason = Ready;
                }
                else if (productCount >= c.productLimit)
                {
                    // The limit applies per product id. A product the catalog does not know falls
                    // back to the word product.
                    reason = "Sell some "
                        + (c.Product(hustle.productItemId ?? "") == null ? "product" : Lower(c.Product(hustle.productItemId).name))
                        + " before making more.";
                }
                else if (context.stamina < hustle.staminaCost)
                {
                    reason = "You need " + N(hustle.staminaCost) + " stamina.";
                }
                else if (hustle.minimumLiteracy > 0 && context.literacy < hustle.minimumLiteracy)
                {
                    reason = "Needs literacy " + N(hustle.minimumLiteracy) + " from Development.";
                }
                else if (hustle.minimumLevel > 0 && context.level < hustle.minimumLevel)
                {
                    reason = "Needs the Broker rank (level " + N(hustle.minimumLevel) + ").";
                }
                else if (hustle.needsClient && ClientHere(context) == null)
                {
                    reason = "No resident here to serve.";
                }
                else if (hustle.id == "laundry" && WorksLaundry(context))
                {
                    reason = Ready;
                }
                else if (hustle.id == "job-theft")
                {
                    // Job theft is judged by JobTheftBlocker instead of by its inputs.
                    reason = JobTheftBlocker(c, context) ?? Ready;
                }
                else
                {
                    // Reports only the first unmet input in catalog order. A hustle with no inputs
                    // is Ready.
                    reason = hustle.inputs.Select(i => new { Input = i, Met = InputSatisfied(i, context) != null })
                        .Where(x => !x.Met)
                        .Select(x => InputReason(x.Input))
                        .FirstOrDefault() ?? Ready;
                }

                // For example, a three-session craft with one session done reads WORK SESSION 2/3.
                // Single-session crafts say MAKE IT and services RUN IT.
                string actionLabel = project != null && hustle.passive ? "FERMENTING"
                    : project != null ? "WORK SESSION " + N(project.sessionsDone + 1) + "/" + N(hustle.sessions)
                    : hustle.HasProduct && hustle.sessions > 1 ? "START PROJECT"
                    : hustle.HasProduct ? "MAKE IT"
                    : "RUN IT";

                // Mirrors the reason logic so the checklist agrees with it. Laundry workers see
                // one met line, job theft shows one line that is met exactly when JobTheftBlocker
                // returns null, and every other hustle lists one line per input.
                var inputStatus = hustle.id == "laundry" && WorksLaundry(context)
                    ? new[] { new HustleInputStatus { label = "Laundry assignment (soap supplied)", met = true } }
                    : hustle.id == "job-theft"
                    ? new[] { new HustleInputStatus { label = c.Haul(context.assignmentId) != null ? "Assignment reach" : "A facility job", met = JobTheftBlocker(c, context) == null } }
                    : hustle.inputs.Select(i => new HustleInputStatus { label = i.label, met = InputSatisfied(i, context) != null }).ToArray();
                return new HustleAvailability
                {
                    hustleId = hustle.id,
                    available = reason == Ready,
                    reason = reason,
                    hasProject = project != null,
                    productCount = productCount,
                    skill = skill,
                    actionLabel = actionLabel,
                    inputStatus = inputStatus
                };
            }).ToArray();
        }

        /// <summary>
        /// Result for a refused or empty action: everything carried over, applied false, and only
        /// the headline and notice set for the player.
        /// </summary>
        private static HustleOutcome Unchanged(SideHustleState state, HustleContext context, string headline, string notice)
        {
            var carried = Carry(state, context);
            carried.applied = false;
            carried.headline = headline;
            carried.notice = notice;
            return carried;
        }

        /// <summary>Carried fields that stay put when nothing happens.</summary>
        private static HustleOutcome Carry(SideHustleState state, HustleContext context)
        {
            // Starts every outcome from the current snapshot, with the state passed through Copy
            // and the arrays cloned, so builders set only what changed. Owned items, change lists,
            // relationship changes and the detected and segregated flags are not set here and are
            // left to each caller.
            return new HustleOutcome
            {
                state = state.Copy(),
                locationId = context.locationId,
                inventoryItemIds = (string[])context.inventoryItemIds.Clone(),
                actionSequence = context.actionSequence,
                worldNotice = context.notice,
                segregationTurns = context.segregationTurns,
                segregationReleaseAtMillis = context.segregationReleaseAtMillis,
                segregationReturnLocationId = context.segregationReturnLocationId,
                respect = context.respect,
                heat = context.heat,
                integrity = context.integrity,
                xp = context.xp,
                credits = context.credits,
                decisions = context.decisions,
                health = context.health,
                stamina = context.stamina,
                discipline = context.discipline,
                condition = context.condition,
                restrictions = (string[])context.restrictions.Clone(),
                lockerFood = context.lockerFood.Select(v => new DevelopmentValue { id = v.id, value = v.value }).ToArray()
            };
        }

        /// <summary>
        /// Writes the vitals from a Spend or NormalizeVitals result onto the outcome, replacing the
        /// carried ones.
        /// </summary>
        private static void Vitals(HustleOutcome o, CareerVitals v)
        {
            o.health = v.health;
            o.stamina = v.stamina;
            o.discipline = v.discipline;
            o.condition = v.condition;
            o.restrictions = v.restrictions;
        }

        private static CareerVitals Spend(HustleContext context, int staminaCost)
        {
            // Only stamina changes before ShiftRules.NormalizeVitals; health and discipline go in
            // as they stand.
            return ShiftRules.NormalizeVitals("Inmate", context.health, context.stamina - staminaCost, context.discipline);
        }

        private static SideHustleState AppendLog(SideHustleCatalog c, SideHustleState state, string line)
        {
            var updated = state.Copy();
            // The newest line goes first and the log is cut to maxLog. With maxLog 3, log [b, a]
            // plus c gives [c, b, a], and adding d then gives [d, c, b].
            updated.log = new[] { line }.Concat(state.log).Take(c.maxLog).ToArray();
            return updated;
        }

        private static HustleProject[] Without(HustleProject[] projects, HustleProject project)
        {
            // Matches by value on all four fields, not by reference, so a project read from an
            // earlier copy of the state still finds its counterpart. Only the first match is
            // removed, and every remaining project is copied.
            int index = Array.FindIndex(projects, p => p.hustleId == project.hustleId
                && p.sessionsDone == project.sessionsDone && p.startedTick == project.startedTick && p.lastTick == project.lastTick);
            if (index >= 0)
            {
                return projects.Where((p, i) => i != index).Select(p => p.Copy()).ToArray();
            }
            // With no match, the list comes back whole.
            return projects.Select(p => p.Copy()).ToArray();
        }

        /// <summary>Consumes food inputs from locker bookkeeping and found inputs from property.</summary>
        private static (DevelopmentValue[] food, string[] found) ConsumeInputs(
            SideHustle hustle, HustleContext context)
        {
            // Works on fresh copies of the locker and property lists. Owned and kit inputs are
            // checked but never used up.
            var food = context.lockerFood.Select(v => new DevelopmentValue { id = v.id, value = v.value }).ToArray();
            var found = new List<string>(context.inventoryItemIds);
            foreach (var input in hustle.inputs)
            {
                // Each input is tested against the original context, not the partly consumed
                // lists, so two inputs naming the same food are each judged against the starting
                // count.
                var satisfied = InputSatisfied(input, context);
                if (satisfied == null)
                {
                    continue;
                }
                if (input.kind == "food")
                {
                    // For example, 3 units in the locker and quantity 2 leave 1; the count never
                    // goes below zero.
                    food = Put(food, satisfied, Math.Max(0, Get(food, satisfied) - input.quantity));
                }
                else if (input.kind == "found")
                {
                    // List.Remove drops a single occurrence, so duplicate property ids keep their
                    // other copies.
                    found.Remove(satisfied);
                }
            }
            // Food entries that reached zero are dropped from the locker.
            return (food.Where(v => v.value > 0).ToArray(), found.ToArray());
        }

        /// <summary>
        /// Starts a hustle, or advances one already under way (starting an existing project
        /// works its next session instead).
        /// </summary>
        public static HustleOutcome Start(SideHustleCatalog c, SideHustleState state, string hustleId, HustleContext context)
        {
            var hustle = c.Hustle(hustleId);
            if (hustle == null)
            {
                return Unchanged(state, context, "Unknown hustle", "Choose a listed side hustle.");
            }
            // Computes availability for every hustle and picks out this one, so Start applies
            // exactly the checks the host displayed.
            var options = Availability(c, state, context);
            var status = options.First(a => a.hustleId == hustleId);
            // A running hand-worked project goes to Work before the availability verdict, and Work
            // applies its own checks. A running passive batch instead fails availability with its
            // fermenting reason.
            if (status.hasProject && !hustle.passive)
            {
                return Work(c, state, hustleId, context);
            }
            if (!status.available)
            {
                return Unchanged(state, context, "Not available", status.reason);
            }

            // Job theft uses no inputs and goes straight to its own resolver.
            if (hustle.id == "job-theft")
            {
                return ResolveJobTheft(c, state, hustle, context);
            }

            // Inputs are taken on this copy before the job resolves. A catch in ResolveService or
            // CompleteCraft is built from the copy, so the used items stay gone even when the
            // player is caught.
            var started = context.Copy();
            // A laundry worker keeps their own inputs, since the assignment supplies them.
            if (!(hustle.id == "laundry" && WorksLaundry(context)))
            {
                var (food, found) = ConsumeInputs(hustle, context);
                started.lockerFood = food;
                started.inventoryItemIds = found;
            }

            // Services pay out at once.
            if (!hustle.HasProduct)
            {
                return ResolveService(c, state, hustle, started);
            }
            // Single-session crafts finish now. Passing true makes CompleteCraft spend stamina and
            // roll detection.
            if (hustle.sessions <= 1)
            {
                return CompleteCraft(c, state, hustle, started, true);
            }

            // A multi-session project starts at zero sessions done, with both ticks set to the
            // current tick. Starting spends no stamina and rolls no detection; those come with
            // each Work session.
            var updated = state.Copy();
            updated.projects = updated.projects.Append(new HustleProject
            {
                hustleId = hustle.id,
                sessionsDone = 0,
                startedTick = context.tick,
                lastTick = context.tick
            }).ToArray();
            string message = hustle.passive
                ? "You started a hidden " + Lower(hustle.name) + " with "
                    + string.Join(", ", hustle.inputs.Where(i => i.kind == "food").Select(i => Lower(i.label)))
                    + ". It ferments on its own over " + N(hustle.sessions) + " institution moments; keep the mug where searches will not find it."
                : hustle.name + " is under way. Each work session costs " + N(hustle.staminaCost)
                    + " stamina, and " + N(hustle.sessions) + " sessions finish the piece.";
            // Carry uses the started context so the used inputs show in the outcome, while stamina
            // stays as it was.
            var outcome = Carry(AppendLog(c, updated, "Started " + Lower(hustle.name) + "."), started);
            outcome.applied = true;
            outcome.actionSequence = started.actionSequence + 1;
            outcome.worldNotice = message;
            outcome.decisions = context.decisions + 1;
            outcome.headline = hustle.name + " started";
            outcome.notice = message;
            outcome.changes = new[] { Change("Project", null, hustle.passive ? "Fermenting for " + N(hustle.sessions) + " moments" : "0/" + N(hustle.sessions) + " sessions done") };
            return outcome;
        }

        public static HustleOutcome Work(SideHustleCatalog c, SideHustleState state, string hustleId, HustleContext context)
        {
            var hustle = c.Hustle(hustleId);
            if (hustle == null)
            {
                return Unchanged(state, context, "Unknown hustle", "Choose a listed side hustle.");
            }
            // Takes the first project for this hustle. Start does not append a second one while a
            // project exists, because it routes that case to Work or refuses it.
            var project = state.projects.FirstOrDefault(p => p.hustleId == hustleId);
            if (project == null)
            {
                return Unchanged(state, context, "No project", "Start " + Lower(hustle.name) + " before working on it.");
            }
            // The checks here repeat part of Availability because Start calls Work before the
            // availability verdict.
            if (hustle.passive)
            {
                return Unchanged(state, context, "Still fermenting", "The batch finishes on its own; check back after the next institution moment.");
            }
            if (context.segregationTurns > 0)
            {
                return Unchanged(state, context, "Locked down", "Nothing runs from a segregation cell.");
            }
            if (context.stamina < hustle.staminaCost)
            {
                return Unchanged(state, context, "Too tired", "You need " + N(hustle.staminaCost) + " stamina to keep working.");
            }

            // Detection comes before any cost, so a caught session spends no stamina and loses the
            // whole project and product through Detect.
            var caught = Detect(c, state, hustle, context, "work");
            if (caught != null)
            {
                return caught;
            }

            int done = project.sessionsDone + 1;
            var spent = Spend(context, hustle.staminaCost);
            // For example, sessions 3 with sessionsDone 2 gives done 3, which finishes the piece.
            if (done >= hustle.sessions)
            {
                // On the final session the project is removed and CompleteCraft gets a context
                // whose vitals already include this session's cost. Passing false stops it from
                // spending stamina or rolling detection a second time.
                var cleared = state.Copy();
                cleared.projects = Without(state.projects, project);
                var readyContext = context.Copy();
                readyContext.health = spent.health;
                readyContext.stamina = spent.stamina;
                readyContext.discipline = spent.discipline;
                readyContext.condition = spent.condition;
                readyContext.restrictions = spent.restrictions;
                return CompleteCraft(c, cleared, hustle, readyContext, false);
            }

            var advanced = state.Copy();
            // lastTick moves to the current tick and startedTick is kept. Other projects are
            // copied unchanged.
            advanced.projects = state.projects.Select(p => p.hustleId == hustleId
                ? new HustleProject { hustleId = p.hustleId, sessionsDone = done, startedTick = p.startedTick, lastTick = context.tick }
                : p.Copy()).ToArray();
            string message = "You put another session into " + Lower(hustle.name) + ": "
                + N(done) + " of " + N(hustle.sessions) + " done.";
            var outcome = Carry(AppendLog(c, advanced, message), context);
            outcome.applied = true;
            outcome.actionSequence = context.actionSequence + 1;
            outcome.worldNotice = message;
            // An intermediate session earns 3 XP; the finishing session earns CompleteCraft's 8
            // instead.
            outcome.xp = context.xp + 3;
            outcome.decisions = context.decisions + 1;
            Vitals(outcome, spent);
            outcome.headline = "Session complete";
            outcome.notice = message;
            outcome.changes = new[]
            {
                Change("Project", null, N(done) + "/" + N(hustle.sessions) + " sessions done"),
                Change("Stamina", -hustle.staminaCost, null),
                Change("Career XP", 3, null)
            };
            return outcome;
        }

        /// <summary>Finishes a craft: the product, skill and completed-job count are updated together.</summary>
        private static HustleOutcome CompleteCraft(SideHustleCatalog c, SideHustleState state, SideHustle hustle,
            HustleContext context, bool sessionsStarted)
        {
            string productId = hustle.productItemId;
            // True is the single-session path from Start, where stamina and a make-stage detection
            // are handled here. False means the caller already handled both. The spent vitals are
            // applied only after a clean roll, so a catch leaves stamina as it was.
            var spent = sessionsStarted ? Spend(context, hustle.staminaCost) : null;
            var caught = sessionsStarted ? Detect(c, state, hustle, context, "make") : null;
            if (caught != null)
            {
                return caught;
            }

            int skill = Skill(c, state, hustle.skillId);
            // Skill rises by one per finished craft and stops at skillCap. For example, skill 9
            // with cap 10 becomes 10; at 10 it stays, and no skill line is added.
            int nextSkill = Math.Min(skill + 1, c.skillCap);
            string productName = c.Product(productId)?.name ?? productId;
            var updated = state.Copy();
            // The product limit is not checked again here; Availability enforces it before a
            // start.
            updated.products = Put(state.products, productId, Get(state.products, productId) + 1);
            updated.skills = Put(state.skills, hustle.skillId, nextSkill);
            updated.jobsCompleted = state.jobsCompleted + 1;
            string notice = hustle.name + " paid off: " + Lower(productName)
                + " is in your property, ready to sell to a resident in the room."
                + (hustle.contraband ? " Keep it hidden; it is contraband." : "");
            var outcome = Carry(AppendLog(c, updated, "Finished " + Lower(productName) + "."), context);
            outcome.applied = true;
            outcome.actionSequence = context.actionSequence + 1;
            outcome.worldNotice = notice;
            // Heat is clamped to the 0..20 range used throughout this class.
            outcome.heat = FavourRules.Clamp(context.heat + hustle.heatGain, 0, 20);
            outcome.xp = context.xp + 8;
            outcome.decisions = context.decisions + 1;
            if (spent != null)
            {
                Vitals(outcome, spent);
            }
            outcome.headline = productName + " finished";
            outcome.notice = notice;
            var changes = new List<HustleChange>();
            changes.Add(Change("Property", 1, productName));
            if (nextSkill != skill)
            {
                changes.Add(Change(hustle.skillLabel + " skill", nextSkill - skill, N(nextSkill) + "/" + N(c.skillCap)));
            }
            if (hustle.heatGain > 0)
            {
                changes.Add(Change("Heat", hustle.heatGain, "Contraband in your property"));
            }
            changes.Add(Change("Career XP", 8, null));
            outcome.changes = changes.ToArray();
            return outcome;
        }

        /// <summary>
        /// The documented theft gamble. Detection and consequences run through the same
        /// detection and segregation machinery as every other caught job.
        /// </summary>
        private static HustleOutcome ResolveJobTheft(SideHustleCatalog c, SideHustleState state, SideHustle hustle, HustleContext context)
        {
            // The blocker is checked again so this resolver keeps its own precondition whoever
            // calls it.
            string blocker = JobTheftBlocker(c, context);
            if (blocker != null)
            {
                return Unchanged(state, context, "Out of reach", blocker);
            }
            var haul = JobTheftHaul(c, context);
            if (haul.Length == 0)
            {
                return Unchanged(state, context, "Out of reach", "Your assignment does not put anything worth taking within reach right now.");
            }

            // Theft uses the work stage, so it is only at risk while observed or with an officer
            // present.
            var caught = Detect(c, state, hustle, context, "work");
            if (caught != null)
            {
                // Only the headline and notice are rewritten; worldNotice keeps Detect's text.
                caught.headline = "Caught taking from the job";
                caught.notice = caught.notice + " Your supervisor now counts what leaves the area, and the assignment itself is on the line.";
                return caught;
            }

            int skill = Skill(c, state, hustle.skillId);
            int pick = Roll(context.worldSeed, hustle.id, context.tick, context.assignmentId, context.actionSequence, "haul");
            // Skill widens how far into the haul list the pick can reach. For example, with 5
            // items and cap 10, skill 0 gives 2 * 5 / 12 = 0, clamped to 1, so only the first item
            // is ever taken. Skill 10 gives 12 * 5 / 12 = 5, so the whole list is in reach.
            int range = FavourRules.Clamp((skill + 2) * haul.Length / (c.skillCap + 2), 1, haul.Length);
            // pick is below 100, so pick * range / 100 is below range. For example, range 3 and
            // pick 70 give 210 / 100 = 2, the third item.
            string itemId = haul[pick * range / 100];
            var item = c.HaulItem(itemId);
            string itemName = item.name;
            int nextSkill = Math.Min(skill + 1, c.skillCap);
            var spent = Spend(context, hustle.staminaCost);
            // Falls back to "your assignment" when the catalog has no display name for the job.
            string assignment = c.assignmentNames
                .FirstOrDefault(a => a.id == context.assignmentId)?.name ?? "your assignment";
            string message = "You took " + Lower(itemName) + " off " + assignment
                + " and walked it out without being stopped. Nobody counted it today; "
                + "a supervisor who counts tomorrow will find the shortage.";

            var updated = state.Copy();
            updated.skills = Put(state.skills, hustle.skillId, nextSkill);
            updated.jobsCompleted = state.jobsCompleted + 1;
            var outcome = Carry(AppendLog(c, updated, "Took " + Lower(itemName) + " from work."), context);
            outcome.applied = true;
            // Items that are neither food nor owned join property once, with no duplicate ids.
            // Owned items go out through ownedItemIds, and food raises the locker count further
            // down.
            if (!item.food && !item.owned && !context.inventoryItemIds.Contains(itemId))
            {
                outcome.inventoryItemIds = context.inventoryItemIds.Append(itemId).ToArray();
            }
            outcome.actionSequence = context.actionSequence + 1;
            outcome.worldNotice = message;
            outcome.ownedItemIds = item.owned ? new[] { itemId } : Array.Empty<string>();
            outcome.heat = FavourRules.Clamp(context.heat + hustle.heatGain, 0, 20);
            // Theft costs one integrity, clamped to 0..20.
            outcome.integrity = FavourRules.Clamp(context.integrity - 1, 0, 20);
            outcome.xp = context.xp + 7;
            outcome.decisions = context.decisions + 1;
            Vitals(outcome, spent);
            if (item.food)
            {
                outcome.lockerFood = Put(context.lockerFood, itemId, Get(context.lockerFood, itemId) + 1);
            }
            outcome.headline = itemName + " taken";
            outcome.notice = message;
            outcome.changes = new[]
            {
                Change("Property", 1, itemName),
                Change("Heat", hustle.heatGain, "Shortages get noticed"),
                Change("Integrity", -1, null),
                Change("Stamina", -hustle.staminaCost, null),
                Change("Career XP", 7, null)
            };
            return outcome;
        }

        private static HustleOutcome ResolveService(SideHustleCatalog c, SideHustleState state, SideHustle hustle, HustleContext context)
        {
            // The client is the lowest-slot inmate present, the same one Availability checked for.
            var client = ClientHere(context);
            if (client == null)
            {
                return Unchanged(state, context, "No client", "No resident here to serve.");
            }
            var caught = Detect(c, state, hustle, context, "service");
            if (caught != null)
            {
                return caught;
            }

            int skill = Skill(c, state, hustle.skillId);
            // The roll includes the client id and actionSequence, so different clients and
            // repeated jobs in one tick pay differently.
            int roll = Roll(context.worldSeed, hustle.id, context.tick, client.id, context.actionSequence, "pay");
            // Pay is base plus a share of payRange, plus skill. For example, basePay 4, payRange
            // 20, roll 50 and skill 2 give cards 4 + 10 - 6 + 2 = 10, other services 4 + 10 + 4 =
            // 18, and laundry worked on shift 6 more, 24. Cards can come out negative.
            int earned = hustle.id == "cards"
                ? hustle.basePay + roll * hustle.payRange / 100 - 6 + skill
                : hustle.id == "laundry"
                ? hustle.basePay + roll * hustle.payRange / 100 + skill * 2 + (WorksLaundry(context) ? 6 : 0)
                : hustle.basePay + roll * hustle.payRange / 100 + skill * 2;
            int nextSkill = Math.Min(skill + 1, c.skillCap);
            var spent = Spend(context, hustle.staminaCost);
            // Paperwork builds trust and affinity. Cards that take the client's money add tension,
            // while a losing or even table adds affinity. Tattoos add respect and affinity, and
            // any other service adds 2 affinity.
            var relationship = hustle.id == "paperwork"
                ? new HustleRelationshipChange { residentId = client.id, trust = 2, affinity = 1 }
                : hustle.id == "cards"
                ? (earned > 0 ? new HustleRelationshipChange { residentId = client.id, tension = 1 }
                    : new HustleRelationshipChange { residentId = client.id, affinity = 1 })
                : hustle.id == "tattoo"
                ? new HustleRelationshipChange { residentId = client.id, respect = 1, affinity = 1 }
                : new HustleRelationshipChange { residentId = client.id, affinity = 2 };
            // Credits never go below zero, while earnings, the headline and the Credits change
            // record the full earned value.
            int credits = Math.Max(0, context.credits + earned);

            string story;
            switch (hustle.id)
            {
                case "spread":
                    story = "You cooked a spread and the people around you ate. "
                        + (earned > 0 ? "It earned " + N(earned) + " credits" : "It earned nothing") + ", and they remember who fed them.";
                    break;
                case "paperwork":
                    story = "You drafted paperwork for a resident who could not. It paid "
                        + N(earned) + " credits and earned real trust.";
                    break;
                case "cards":
                    story = earned >= 0
                        ? "You ran the card table and the house came out " + N(earned) + " credits ahead. The losers noticed."
                        : "You ran the card table and the house lost " + N(-earned) + " credits. Nobody minds a bank that pays out.";
                    break;
                case "tattoo":
                    story = "You inked a resident with the concealed set. It paid " + N(earned) + " credits and the room saw the work.";
                    break;
                case "gambling":
                    story = earned >= 0
                        ? "You sat down and played your own money. You got up " + N(earned)
                            + " credits ahead, and the people who lost it watched you do it."
                        : "You sat down and played your own money. It cost you " + N(-earned)
                            + " credits, and losing in front of the room is its own kind of debt.";
                    break;
                case "laundry":
                    story = WorksLaundry(context)
                        ? "You ran their laundry through on your shift and handed it back folded. It paid "
                            + N(earned) + " credits, and working the machines you already run means it cost you nothing but the time."
                        : "You washed, dried, and folded somebody else's laundry with your own soap. It paid "
                            + N(earned) + " credits and it is honest money.";
                    break;
                default:
                    story = "The job paid " + N(earned) + " credits.";
                    break;
            }

            var updated = state.Copy();
            updated.skills = Put(state.skills, hustle.skillId, nextSkill);
            updated.earnings = state.earnings + earned;
            updated.jobsCompleted = state.jobsCompleted + 1;
            // The log line shows an explicit plus sign for zero or positive pay, so a loss reads
            // as, for example, "Cards: -3 CR."
            var outcome = Carry(AppendLog(c, updated, hustle.name + ": " + (earned >= 0 ? "+" : "") + N(earned) + " CR."), context);
            outcome.applied = true;
            outcome.actionSequence = context.actionSequence + 1;
            outcome.worldNotice = story;
            outcome.respect = context.respect + hustle.respectGain;
            outcome.heat = FavourRules.Clamp(context.heat + hustle.heatGain, 0, 20);
            outcome.xp = context.xp + 6;
            outcome.credits = credits;
            outcome.decisions = context.decisions + 1;
            Vitals(outcome, spent);
            outcome.headline = hustle.name + ": " + (earned >= 0 ? "+" + N(earned) : N(earned)) + " credits";
            outcome.notice = story;
            var changes = new List<HustleChange>();
            changes.Add(Change("Credits", earned, "Now " + N(credits)));
            if (hustle.respectGain > 0)
            {
                changes.Add(Change("Respect", hustle.respectGain, null));
            }
            if (hustle.heatGain > 0)
            {
                changes.Add(Change("Heat", hustle.heatGain, null));
            }
            if (nextSkill != skill)
            {
                changes.Add(Change(hustle.skillLabel + " skill", nextSkill - skill, N(nextSkill) + "/" + N(c.skillCap)));
            }
            changes.Add(Change("Stamina", -hustle.staminaCost, null));
            changes.Add(Change("Career XP", 6, null));
            outcome.changes = changes.ToArray();
            outcome.relationshipChanges = new[] { relationship };
            return outcome;
        }

        /// <summary>Sells one quantity of a crafted product to the resident in the same room.</summary>
        public static HustleOutcome Sell(SideHustleCatalog c, SideHustleState state, string productId, HustleContext context)
        {
            // Both the catalog product and the first hustle that makes it must exist.
            var product = c.Product(productId);
            var hustle = product == null ? null : c.hustles.FirstOrDefault(h => h.HasProduct && h.productItemId == productId);
            if (product == null || hustle == null)
            {
                return Unchanged(state, context, "Unknown product", "Choose a product from your hustle inventory.");
            }
            // The stock check comes before the role and segregation checks, so a player with
            // nothing to sell hears that first.
            if (Get(state.products, productId) <= 0)
            {
                return Unchanged(state, context, "Nothing to sell", "You have no " + Lower(product.name) + " to sell.");
            }
            if (context.role != "Inmate")
            {
                return Unchanged(state, context, "Inmate business", "Side hustles are inmate business.");
            }
            if (context.segregationTurns > 0)
            {
                return Unchanged(state, context, "Locked down", "Nothing sells from a segregation cell.");
            }
            var client = ClientHere(context);
            if (client == null)
            {
                return Unchanged(state, context, "No buyer", "No resident here to buy it.");
            }
            // Only contraband sales risk detection. The sold id is passed so the catch names and
            // confiscates it.
            if (hustle.contraband)
            {
                var caught = Detect(c, state, hustle, context, "sell", productId);
                if (caught != null)
                {
                    return caught;
                }
            }

            int skill = Skill(c, state, hustle.skillId);
            int roll = Roll(context.worldSeed, productId, context.tick, client.id, context.actionSequence, "sale");
            // Same formula as a standard service, without a stamina cost or skill gain. For
            // example, basePay 10, payRange 30, roll 40 and skill 3 give 10 + 12 + 6 = 28.
            int earned = hustle.basePay + roll * hustle.payRange / 100 + skill * 2;
            int credits = context.credits + earned;
            string body = "You sold " + Lower(product.name) + " for " + N(earned) + " credits."
                + (hustle.contraband ? " The buyer knows where it came from, and so does anyone who was watching."
                    : " The buyer will remember who made it.");
            var updated = state.Copy();
            // Removes one unit and drops the entry once it reaches zero.
            updated.products = Put(state.products, productId, Get(state.products, productId) - 1)
                .Where(v => v.value > 0).ToArray();
            updated.earnings = state.earnings + earned;
            var outcome = Carry(AppendLog(c, updated, "Sold " + Lower(product.name) + ": +" + N(earned) + " CR."), context);
            outcome.applied = true;
            outcome.actionSequence = context.actionSequence + 1;
            outcome.worldNotice = body;
            // Contraband sales add 1 respect and 2 heat; legal ones add neither.
            outcome.respect = context.respect + (hustle.contraband ? 1 : 0);
            outcome.heat = FavourRules.Clamp(context.heat + (hustle.contraband ? 2 : 0), 0, 20);
            outcome.xp = context.xp + 5;
            outcome.credits = credits;
            outcome.decisions = context.decisions + 1;
            outcome.headline = "Sold " + Lower(product.name) + ": +" + N(earned) + " credits";
            outcome.notice = body;
            var changes = new List<HustleChange>();
            changes.Add(Change("Credits", earned, "Now " + N(credits)));
            if (hustle.contraband)
            {
                changes.Add(Change("Respect", 1, "Contraband business"));
                changes.Add(Change("Heat", 2, null));
            }
            changes.Add(Change("Career XP", 5, null));
            outcome.changes = changes.ToArray();
            outcome.relationshipChanges = new[]
            {
                hustle.contraband
                    ? new HustleRelationshipChange { residentId = client.id, trust = 1, affinity = 1 }
                    : new HustleRelationshipChange { residentId = client.id, affinity = 1 }
            };
            return outcome;
        }

        /// <summary>
        /// Hands over every owned unit of fenceable product to the broker at a discount. Needs the
        /// broker standing in the room.
        /// </summary>
        public static HustleOutcome OffloadToBroker(SideHustleCatalog c, SideHustleState state, HustleContext context)
        {
            if (context.role != "Inmate")
            {
                return Unchanged(state, context, "Inmate business", "Side hustles are inmate business.");
            }
            if (context.segregationTurns > 0)
            {
                return Unchanged(state, context, "Locked down", "Nothing moves from a segregation cell.");
            }
            // The broker must be in the room; BrokerHere gives a fixed pick among several.
            var broker = BrokerHere(c, context);
            if (broker == null)
            {
                return Unchanged(state, context, "No broker here", "No broker in this room. Find one and bring it to him.");
            }
            var (payout, gross, lines) = BrokerOffer(c, state.products);
            int units = lines.Sum(l => l.value);
            // Zero units covers holding nothing, or holding only products that cannot be fenced.
            if (units <= 0)
            {
                return Unchanged(state, context, "Nothing to move", "You are not holding anything a broker would take.");
            }
            // Detection uses the catalog's broker hustle when there is one; without it the offload
            // cannot be caught.
            var hustle = c.Hustle("broker");
            if (hustle != null)
            {
                // lines[0], the ordinally first product, names the goods in the catch message and
                // joins the confiscated ids.
                var caught = Detect(c, state, hustle, context, "sell", lines[0].id);
                if (caught != null)
                {
                    // A catch strips every offered product from both state and property, beyond
                    // what Detect itself confiscated.
                    caught.state.products = caught.state.products.Where(p => lines.All(l => l.id != p.id)).ToArray();
                    caught.inventoryItemIds = caught.inventoryItemIds.Where(id => lines.All(l => l.id != id)).ToArray();
                    return caught;
                }
            }

            int skill = Skill(c, state, "broker");
            // Broker skill adds 3 credits per point on top of the discounted payout. For example,
            // payout 31 and skill 2 give 37. The broker skill itself does not rise here.
            int earned = payout + skill * 3;
            int credits = context.credits + earned;
            string lineText = string.Join(", ", lines.Select(l =>
                N(l.value) + " × " + (c.Product(l.id) == null ? l.id : Lower(c.Product(l.id).name))));
            string body = "You handed over " + lineText + " in one movement. The broker paid " + N(earned)
                + " credits — " + N(c.brokerDiscountPercent) + "% under the " + N(gross)
                + " it was worth on the tier — and it stopped being your problem the moment it left your hands.";
            var updated = state.Copy();
            // All offered products leave the state; products that could not be fenced stay.
            updated.products = state.products
                .Where(p => lines.All(l => l.id != p.id)).Select(p => new DevelopmentValue { id = p.id, value = p.value }).ToArray();
            updated.earnings = state.earnings + earned;
            var outcome = Carry(AppendLog(c, updated, "Offloaded " + N(units) + " piece" + Plural(units) + " to a broker: +" + N(earned) + " CR."), context);
            outcome.applied = true;
            outcome.actionSequence = context.actionSequence + 1;
            outcome.worldNotice = body;
            // Offloading lowers heat by brokerHeatRelief, clamped at zero.
            outcome.heat = FavourRules.Clamp(context.heat - c.brokerHeatRelief, 0, 20);
            outcome.xp = context.xp + 6;
            outcome.credits = credits;
            outcome.decisions = context.decisions + 1;
            outcome.headline = "Offloaded to a broker: +" + N(earned) + " credits";
            outcome.notice = body;
            outcome.changes = new[]
            {
                Change("Credits", earned, "Now " + N(credits)),
                Change("Heat", -c.brokerHeatRelief, "Nothing left in your locker"),
                Change("Career XP", 6, null)
            };
            outcome.relationshipChanges = new[]
            {
                new HustleRelationshipChange { residentId = broker.id, trust = 1, respect = 1 }
            };
            return outcome;
        }

        private static HustleContext ContextAfter(HustleContext context, HustleOutcome outcome)
        {
            // Builds the next step's context from an outcome so chained steps in AdvanceMoment see
            // earlier moves, locks, property, heat and vitals. Credits, XP, decisions and locker
            // food are not copied over and stay as in the original context. A null outcome gives a
            // plain copy.
            var advanced = context.Copy();
            if (outcome == null)
            {
                return advanced;
            }
            advanced.locationId = outcome.locationId;
            advanced.inventoryItemIds = (string[])outcome.inventoryItemIds.Clone();
            advanced.actionSequence = outcome.actionSequence;
            advanced.notice = outcome.worldNotice;
            advanced.segregationTurns = outcome.segregationTurns;
            advanced.segregationReleaseAtMillis = outcome.segregationReleaseAtMillis;
            advanced.segregationReturnLocationId = outcome.segregationReturnLocationId;
            advanced.respect = outcome.respect;
            advanced.heat = outcome.heat;
            advanced.integrity = outcome.integrity;
            advanced.health = outcome.health;
            advanced.stamina = outcome.stamina;
            advanced.discipline = outcome.discipline;
            advanced.condition = outcome.condition;
            advanced.restrictions = (string[])outcome.restrictions.Clone();
            return advanced;
        }

        /// <summary>
        /// Runs once per institution moment. Each hidden batch faces a cell-search roll, then
        /// ferments one more step and finishes once its sessions are done.
        /// </summary>
        public static HustleOutcome AdvanceMoment(SideHustleCatalog c, SideHustleState state, HustleContext context)
        {
            // Only projects whose hustle exists and is passive take part; hand-worked projects are
            // left alone.
            var passive = state.projects
                .Where(p =>
                {
                    var h = c.Hustle(p.hustleId);
                    return h != null && h.passive;
                })
                .ToArray();
            if (passive.Length == 0)
            {
                // Null tells the host there is nothing to report this moment.
                return null;
            }

            var working = state;
            HustleOutcome outcome = null;
            foreach (var project in passive)
            {
                var hustle = c.Hustle(project.hustleId);
                if (hustle == null)
                {
                    continue;
                }
                int skill = Skill(c, working, hustle.skillId);
                // The search roll depends only on the world seed, hustle id and tick. The chance
                // grows with sessions already fermented and eases with skill.
                if (Roll(context.worldSeed, hustle.id, context.tick, "cell-search")
                    < PassiveDetectionChance(c, hustle, skill, project.sessionsDone))
                {
                    // The search stage sets Detect's chance to 100, so a hit on the search roll is
                    // always a catch. The batch and its products are confiscated and the loop
                    // moves on without advancing it.
                    var caught = Detect(c, working, hustle, ContextAfter(context, outcome), "search");
                    if (caught != null)
                    {
                        working = caught.state;
                        outcome = caught;
                        continue;
                    }
                }

                int done = project.sessionsDone + 1;
                if (done >= hustle.sessions)
                {
                    var cleared = working.Copy();
                    cleared.projects = Without(working.projects, project);
                    // Passing false means a finished batch spends no stamina and rolls no
                    // make-stage detection.
                    var finished = CompleteCraft(c, cleared, hustle, ContextAfter(context, outcome), false);
                    working = finished.state;
                    finished.headline = "Hooch batch ready";
                    finished.notice = "The hidden batch finished fermenting. " + finished.notice;
                    outcome = finished;
                }
                else
                {
                    // A batch that is not yet done moves one step in the working state, with
                    // lastTick at the current tick.
                    var advanced = working.Copy();
                    advanced.projects = working.projects.Select(p => p.hustleId == project.hustleId
                        ? new HustleProject { hustleId = p.hustleId, sessionsDone = done, startedTick = p.startedTick, lastTick = context.tick }
                        : p.Copy()).ToArray();
                    working = advanced;
                }
            }

            // When several batches produce outcomes, only the last is returned. Each was built
            // from the working state and ContextAfter of the one before, so it includes the
            // earlier effects.
            if (outcome != null)
            {
                return outcome;
            }
            // applied is false even though the state here carries the advanced session counts.
            var quiet = Carry(working, context);
            quiet.applied = false;
            quiet.headline = "Batch fermenting";
            quiet.notice = "The hidden batch keeps fermenting.";
            return quiet;
        }

        /// <summary>
        /// Rolls whether staff catch the hustle. A catch confiscates the project and its products,
        /// raises heat and discipline, records the detection, and contraband may also earn a
        /// segregation lock.
        /// </summary>
        private static HustleOutcome Detect(SideHustleCatalog c, SideHustleState state, SideHustle hustle,
            HustleContext context, string stage, string productId = null)
        {
            // Hands-on stages are at risk only when the player is observed or an officer is
            // present; a cell search needs no witness.
            if (stage != "search" && !(context.observed || context.officerPresent))
            {
                return null;
            }
            // A worn jacket adds jacketConcealmentPoints of concealment. A chance of zero or less
            // means staff cannot catch this hustle.
            int chance = stage == "search" ? 100
                : DetectionChance(hustle, Skill(c, state, hustle.skillId), context.jacketWorn ? c.jacketConcealmentPoints : 0);
            if (chance <= 0)
            {
                return null;
            }
            // Stage and actionSequence in the roll keep separate actions in the same tick
            // independent.
            if (Roll(context.worldSeed, hustle.id, stage, context.tick, context.actionSequence, "detect") >= chance)
            {
                return null;
            }

            // Confiscates the hustle's own product and any product passed in, counted once if they
            // are the same id.
            var lostIds = new[] { hustle.HasProduct ? hustle.productItemId : null, productId }
                .Where(id => id != null).Distinct().ToArray();
            int lost = lostIds.Sum(id => Get(state.products, id));
            // Only contraband can earn segregation, on a separate roll against
            // segregationOnDetectionPercent.
            bool segregated = hustle.contraband
                && Roll(context.worldSeed, hustle.id, stage, context.tick, "segregation") < c.segregationOnDetectionPercent;
            // The cell comes from its own roll through GameplayCatalog.SegregationRange; it is
            // computed even when no lock follows.
            string cell = GameplayCatalog.SegregationRange(c.segregationRanges,
                Roll(context.worldSeed, hustle.id, context.tick, "cell"));

            var updated = state.Copy();
            // Every project for this hustle is removed, not only the one being worked.
            updated.projects = state.projects.Where(p => p.hustleId != hustle.id).Select(p => p.Copy()).ToArray();
            updated.products = state.products.Where(p => !lostIds.Contains(p.id)).Select(p => new DevelopmentValue { id = p.id, value = p.value }).ToArray();
            updated.detections = state.detections + 1;
            var text = new StringBuilder(stage == "search"
                ? "A cell search turned up the hidden " + Lower(hustle.name) + "."
                : stage == "sell"
                ? "Staff saw the " + (c.Product(productId ?? "") == null ? "product" : Lower(c.Product(productId).name)) + " change hands."
                : "Staff caught the " + Lower(hustle.name) + " in progress.");
            text.Append(" Everything tied to it was confiscated");
            if (lost > 0)
            {
                text.Append(" (" + N(lost) + " item" + Plural(lost) + ")");
            }
            text.Append(", heat rose, and the incident went on your record.");
            if (segregated)
            {
                text.Append(" You were escorted to " + c.RoomName(cell) + " for a " + N(c.segregationLockMinutes) + "-minute segregation lock.");
            }
            var outcome = Carry(AppendLog(c, updated, "Caught: " + Lower(hustle.name) + "."), context);
            outcome.applied = true;
            outcome.detected = true;
            outcome.segregated = segregated;
            // Confiscated ids are also stripped from property.
            outcome.inventoryItemIds = context.inventoryItemIds.Where(id => !lostIds.Contains(id)).ToArray();
            outcome.actionSequence = context.actionSequence + 1;
            if (segregated)
            {
                // A lock moves the player to the cell for 3 turns, sets the release time from
                // nowMillis, and remembers the current location for the return.
                outcome.locationId = cell;
                outcome.segregationTurns = 3;
                outcome.segregationReleaseAtMillis = context.nowMillis + c.segregationLockMillis;
                outcome.segregationReturnLocationId = context.locationId;
            }
            outcome.worldNotice = text.ToString();
            outcome.heat = FavourRules.Clamp(context.heat + 4, 0, 20);
            outcome.decisions = context.decisions + 1;
            // A catch adds one discipline through NormalizeVitals; stamina is not spent.
            Vitals(outcome, ShiftRules.NormalizeVitals("Inmate", context.health, context.stamina, context.discipline + 1));
            if (segregated)
            {
                outcome.condition = "In segregation";
                outcome.restrictions = new[] { "Restricted housing", "Movement, locker, combat, and development unavailable until the lock ends" };
            }
            outcome.headline = segregated ? "Caught and locked down" : "Caught by staff";
            outcome.notice = text.ToString();
            var changes = new List<HustleChange>();
            changes.Add(Change("Heat", 4, null));
            changes.Add(Change("Discipline", 1, null));
            // Crafting hustles always list the confiscation, even with a delta of zero when
            // nothing was held.
            if (lost > 0 || hustle.HasProduct)
            {
                changes.Add(Change("Confiscated", -lost, "Project and products lost"));
            }
            if (segregated)
            {
                changes.Add(Change("Segregation", null, N(c.segregationLockMinutes) + "-minute lock"));
            }
            outcome.changes = changes.ToArray();
            return outcome;
        }

        public static string Summary(SideHustleCatalog c, SideHustleState state)
        {
            // Projects whose hustle is missing from the catalog count as open, not fermenting.
            int passive = state.projects.Count(p => c.Hustle(p.hustleId)?.passive == true);
            int open = state.projects.Length - passive;
            // For example, 2 products, 1 passive batch, no open projects and 40 earned give "2
            // products to sell • 1 batch fermenting • 40 CR earned".
            var parts = new List<string> { N(state.ProductCount) + " product" + Plural(state.ProductCount) + " to sell" };
            if (passive > 0)
            {
                parts.Add(N(passive) + " batch fermenting");
            }
            if (open > 0)
            {
                parts.Add(N(open) + " project" + Plural(open) + " open");
            }
            parts.Add(N(state.earnings) + " CR earned");
            return string.Join(" • ", parts);
        }
    }
}
