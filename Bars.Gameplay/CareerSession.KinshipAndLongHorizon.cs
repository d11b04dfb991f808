/*
 * Runs the daily intoxicant and kinship turns, applies the kin and lifetime-goal commands, builds
 * the player-facing views for those systems, and checks loaded save sections for kinship, lifetime
 * goals and the career loop. Turn and command methods pass the CareerState to static rule classes,
 * get back an outcome or new state, and then merge it into the save: vitals, credits, heat,
 * discipline and notices. Validators throw UnsupportedSaveVersionException when a section's stored
 * content digest no longer matches the catalog, and ArgumentException when the section's contents
 * contradict each other or the rest of the save. View builders read the session's own state field,
 * not the state passed to the turn methods.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Bars.Gameplay
{
    public sealed partial class CareerSession
    {
        /// <summary>
        /// Returns a headline for the day's intoxicant turn, or "" when nothing is worth reporting.
        /// It advances the timer, applies any withdrawal bite, then rolls at most one detection:
        /// first for being seen intoxicated, then for each held tool. A detection confiscates items
        /// and writes a strong discipline occurrence.
        /// </summary>
        private string IntoxicantDayTurn(CareerState s, string commandId)
        {
            // Only inmates with an intoxicant section and a person record take part; every other
            // career gets an empty headline and no change.
            if (s.role != "Inmate" || s.intoxicants == null || s.person == null) return "";
            var intoxicants = catalog.intoxicants;
            // The advanced state is stored at once, so time passing and wearing off are kept even
            // when nothing is detected and the method returns early.
            var advanced = IntoxicantRules.AdvanceMoment(intoxicants, s.intoxicants.state, s.day);
            s.intoxicants.state = advanced.state;
            var headline = advanced.hasNotice ? advanced.notice : "";
            // Withdrawal only drains stamina; NormalizeVitals then brings health, stamina and
            // discipline back into the role's bounds, so a large bite cannot push stamina below
            // its floor.
            var bite = IntoxicantRules.WithdrawalBite(intoxicants, advanced.state);
            if (bite > 0)
            {
                var vitals = ShiftRules.NormalizeVitals(s.role, s.health, s.stamina - bite, s.discipline);
                s.health = vitals.health;
                s.stamina = vitals.stamina;
                s.discipline = vitals.discipline;
            }
            if (advanced.hasNotice)
                s.intoxicants.lastNotice = CrewNotice(advanced.notice);
            var room = catalog.Room(s.locationId);
            // Crowd cover counts only in a yard location and only when the catalog has yard rules;
            // everywhere else it is 0.
            var yardCrowd = catalog.HasYardRules && YardRules.IsYard(catalog.yard, s.locationId)
                ? YardRules.CrowdCover(catalog.yard, YardNow(s)) : 0;
            // A single officer among the residents at the player's location is enough to count as
            // officer presence for both the notice and the search chances.
            var officerPresent = FavourResidentsHere(s).Any(r => r.role == "Officer");
            var tick = NpcLifecycleRules.TickFor(s.day, s.momentIndex);
            IntoxicantOutcome outcome = null;
            // Being seen is only checked while the player is intoxicated; when sober, only held
            // tools can be found.
            if (advanced.state.Intoxicated)
            {
                var noticeChance = IntoxicantRules.NoticeChance(intoxicants, advanced.state, officerPresent, yardCrowd);
                // The roll is fixed by time and place, not random: with tick 5 and a four-letter
                // room short name it is (185 + 44) % 100 = 29, so the player is caught when the
                // notice chance is above 29.
                var noticeRoll = (tick * 37 + room.shortName.Length * 11) % 100;
                if (noticeRoll < noticeChance)
                    outcome = IntoxicantRules.Caught(intoxicants, advanced.state, s.day, s.world?.inventoryItemIds);
            }
            // Each item still held has a chance to turn up in a search of the room
            // you are standing in.
            if (outcome == null && s.world != null)
            {
                // Tools are checked in the order HeldParaphernalia returns them, and the loop
                // stops at the first one found, so one turn produces at most one outcome.
                var held = IntoxicantRules.HeldParaphernalia(intoxicants, s.world.inventoryItemIds);
                for (int i = 0; i < held.Length && outcome == null; i++)
                {
                    // Each tool gets its own roll from its index, so two held tools in the same
                    // room and moment do not share one result.
                    var foundRoll = IntoxicantRules.FoundRoll(tick, i, room.shortName.Length);
                    // The chance depends on the tool and on the same officer and crowd figures
                    // used for the intoxication notice.
                    var foundChance = IntoxicantRules.FoundChance(intoxicants, held[i], officerPresent, yardCrowd);
                    if (foundRoll < foundChance)
                        outcome = IntoxicantRules.Found(intoxicants, s.intoxicants.state, held[i], s.day);
                }
            }
            // With nothing detected, only the timer headline (possibly "") is reported and no
            // discipline record is written.
            if (outcome == null) return headline;
            // The outcome's state replaces the advanced one, so any reset made on detection is
            // what gets saved.
            s.intoxicants.state = outcome.state;
            // Confiscation touches inventory, so it is skipped when the career has no world
            // section.
            if (s.world != null) Confiscate(s, outcome.confiscated);
            MergeIntoxicant(s, outcome);
            // The occurrence is seeded with the world id and the command id, so the same command
            // in the same world gives the same record; strong marks it as a serious entry.
            var written = DisciplineRules.WriteOccurrence(catalog.discipline, s.person.discipline,
                outcome.shotCode, s.day, s.momentIndex, room.shortName, strong: true,
                seed: s.worldId, commandId: commandId);
            // The discipline record is replaced only when the rules report the write as applied;
            // otherwise the old record stays.
            if (written.applied) s.person.discipline = written.record;
            // The timer headline, if any, comes first and a single space joins the two parts; with
            // no timer headline the result is just the detection headline plus a full stop.
            return (headline == "" ? "" : headline + " ") + outcome.headline + ".";
        }
        /// <summary>
        /// Builds the intoxicant panel, or null when the save or catalog lacks this system or the
        /// career loop is missing. Officers get a panel with only the officer block text and empty
        /// lists. Inmates get a summary, one view per catalog item and tool, and the newest log
        /// lines.
        /// </summary>
        private CareerIntoxicantView IntoxicantView()
        {
            var section = state.intoxicants;
            if (section == null || !catalog.HasIntoxicantRules || state.loop == null) return null;
            // Any role other than "Inmate" is treated as an officer here.
            var officer = state.role != "Inmate";
            if (officer)
                return new CareerIntoxicantView
                {
                    summary = "",
                    block = IntoxicantOfficerBlock,
                    lastNotice = "",
                    items = Array.Empty<IntoxicantItemView>(),
                    log = Array.Empty<string>(),
                };
            var rules = catalog.intoxicants;
            var x = section.state;
            // A non-null block is a reason the player cannot act now; it turns off every canTake
            // and canGet below, while the block text itself is shown as "" when null.
            var block = IntoxicantBlock(state);
            return new CareerIntoxicantView
            {
                visible = true,
                summary = IntoxicantRules.Summary(rules, x),
                credits = state.credits,
                dependence = x.dependence,
                timesUsed = x.timesUsed,
                creditsSpent = x.creditsSpent,
                intoxicated = x.Intoxicated,
                impairment = x.impairment,
                momentsLeft = x.momentsLeft,
                hooked = x.dependence >= rules.dependenceBites,
                block = block ?? "",
                lastNotice = section.lastNotice,
                items = rules.items.Select(item =>
                {
                    // Brewed items are paid for with the player's own hustle product rather than
                    // credits, so affordability checks for at least one unit of that product.
                    var brewed = IntoxicantRules.IsBrewed(rules, item.id);
                    var affordable = brewed
                        ? HustleProduct(state, rules.brewedProductId) > 0
                        : state.credits >= item.price;
                    // ToolFor picks a held tool that can serve the item; satisfied is true when
                    // the item needs nothing or such a tool is found.
                    var tool = IntoxicantRules.ToolFor(rules, item, state.world?.inventoryItemIds);
                    var satisfied = item.needs.Length == 0 || tool != null;
                    return new IntoxicantItemView
                    {
                        id = item.id,
                        name = item.name,
                        kind = item.kind,
                        kindLabel = item.kindLabel,
                        subType = item.subType,
                        description = item.description,
                        heat = "+" + item.heat + " heat",
                        danger = item.heat >= 20,
                        meta = item.subType + " • " +
                            (brewed
                                ? "from your own batch • runs " + item.duration + " moments"
                                : item.price + " credits • about " + IntoxicantRules.CoffeeEquivalent(rules, item.id) + " coffees • runs " + item.duration + " moments"),
                        effects = "Health " + item.healthDelta + " • stamina " + item.staminaDelta +
                            " • shows on you " + item.impairment + "/100 • hooks " + item.hookStrength,
                        needs = item.needs.Length == 0
                            ? ""
                            : "Needs " + IntoxicantRules.NeedsText(rules, item) + " • " +
                                (tool != null
                                    ? "you would use your " + tool.name.ToLowerInvariant() +
                                        " (health " + tool.useHealthDelta + ")"
                                    : "you have nothing to take it with"),
                        canTake = block == null && affordable && satisfied && !x.Intoxicated,
                        button = brewed ? "Pour one" : "Buy and take it",
                        unavailable = !affordable
                            ? (brewed ? "You have no batch. It has to be brewed first." : "You cannot afford this.")
                            : "",
                    };
                }).ToArray(),
                tools = rules.paraphernalia.Select(tool =>
                {
                    // A tool counts as held when its id appears in the inventory by exact ordinal
                    // match; with no world section nothing is held.
                    var held = state.world != null && state.world.inventoryItemIds.Contains(tool.id, StringComparer.Ordinal);
                    var affordable = state.credits >= tool.price;
                    return new IntoxicantToolView
                    {
                        id = tool.id,
                        name = tool.name,
                        kind = tool.kind,
                        kindLabel = tool.kindLabel,
                        make = tool.makeLabel,
                        description = tool.description,
                        meta = tool.makeLabel + " • " + tool.price + " credits • about " +
                            IntoxicantRules.CoffeeEquivalent(rules, tool.id) + " coffees",
                        heat = "+" + tool.heat + " heat",
                        risk = "Found in a search " + tool.detectionRisk + "/10 • each use: health " + tool.useHealthDelta,
                        held = held,
                        canGet = block == null && !held && affordable,
                        unavailable = held ? "In your property. It is kept, not used up, and it can be found on you."
                                   : !affordable ? "You cannot afford this."
                                   : "",
                    };
                }).ToArray(),
                log = x.log.Skip(Math.Max(0, x.log.Length - 8)).Reverse().ToArray(),
            };
        }
        /// <summary>
        /// Records the kinship catalog digest and the save revision at creation, which
        /// ValidateKinship later compares against the catalog and the current revision.
        /// </summary>
        private static CareerKinshipState CreateKinship(GameplayCatalog c, CareerState s) =>
            new CareerKinshipState { kinshipDigest = c.kinship.contentDigest, startedAtRevision = s.revision };
        /// <summary>
        /// Throws when the stored kinship ledger cannot belong to this catalog or contradicts the
        /// save. It checks the family members against the NPC lifecycle records and requires the
        /// open request to be either fully blank or a well-formed current request.
        /// </summary>
        private static void ValidateKinship(GameplayCatalog c, CareerState s)
        {
            var k = s.kinship;
            // A digest mismatch means the kinship content changed since the save was written; that
            // is reported as an unsupported save rather than as corrupt data.
            if (!c.HasKinshipRules || k == null || k.kinshipDigest != c.kinship.contentDigest)
                throw new UnsupportedSaveVersionException();
            var rules = c.kinship;
            var f = k.family;
            // Members must be residents known to the NPC lifecycle; with no population section the
            // set is empty, so any member at all makes the ledger invalid.
            var residents = (s.population?.lifecycle?.records ?? Array.Empty<NpcLifecycleRecord>())
                .Select(a => a.residentId).ToHashSet(StringComparer.Ordinal);
            // Besides bounds, members must be unique by resident id, have a known role, closeness
            // between 0 and MaxOwnedItems, and a joining day between daysBeforeAnyoneReadsYou and
            // today. An empty family must have all counters at zero, no act day and no request.
            if (k.startedAtRevision < 0 || k.startedAtRevision > s.revision
                || !BoundedVisibleText(k.lastNotice, MaxCrewNotice, false)
                || f == null || f.members == null || f.openRequest == null
                || f.members.Length > rules.maxMembers
                || f.members.Select(m => m == null ? null : m.residentId).Distinct(StringComparer.Ordinal).Count() != f.members.Length
                || rules.Role(f.playerRole) == null || f.interventions < 0 || f.refusals < 0 || f.kept < 0
                || f.lastActDay < 0 || f.lastActDay > s.day
                || f.members.Any(m => m == null || !residents.Contains(m.residentId) || !BoundedVisibleText(m.name, 160, true)
                    || rules.Role(m.role) == null || m.closeness < 0 || m.closeness > MaxOwnedItems
                    || m.joinedDay < rules.daysBeforeAnyoneReadsYou || m.joinedDay > s.day)
                || (f.members.Length == 0 && (f.lastActDay != 0 || f.hasRequest
                    || f.interventions != 0 || f.refusals != 0 || f.kept != 0)))
                throw new ArgumentException("Invalid kinship ledger");
            // openRequest is never null once the checks above pass, even when no request stands,
            // so the blank form must be checked field by field.
            var r = f.openRequest;
            // A request with hasRequest false must have every field empty or zero; a false flag
            // left on an old filled request is rejected.
            var none = !f.hasRequest && r.id == "" && r.fromResidentId == "" && r.fromName == ""
                && r.detail == "" && r.askedDay == 0 && r.credits == 0;
            var who = f.members.FirstOrDefault(m => m.residentId == r.fromResidentId);
            // A live request must come from a current member under the same name, ask for 10, 15,
            // 20 or 25 credits, and be dated within the allowed days. With askedDay 12 and 15
            // credits, the id must start "kin_ask_12_" and the detail must read exactly "<name>
            // needs 15 credits and did not want to ask."
            var asking = f.hasRequest && who != null && r.fromName == who.name
                && (r.credits == 10 || r.credits == 15 || r.credits == 20 || r.credits == 25)
                && r.askedDay >= rules.daysBeforeAnyoneReadsYou && r.askedDay <= s.day
                && BoundedVisibleText(r.id, MaxStaffLabel, true) && r.id.StartsWith("kin_ask_" + r.askedDay + "_", StringComparison.Ordinal)
                && r.detail == r.fromName + " needs " + r.credits + " credits and did not want to ask.";
            // The request must match exactly one of the two forms, blank or asking; anything in
            // between fails.
            if (!none && !asking) throw new ArgumentException("Invalid kinship request");
        }
        /// <summary>Merges one kinship outcome into the save.</summary>
        private static void MergeKin(CareerState s, KinOutcome outcome)
        {
            // The family from the outcome replaces the stored one whole rather than being merged
            // member by member.
            s.kinship.family = outcome.kinship;
            if (outcome.creditsDelta != 0)
                s.credits = Math.Max(0, checked(s.credits + outcome.creditsDelta));
            if (outcome.heatDelta != 0)
                s.meters.heat = FavourRules.Clamp(s.meters.heat + outcome.heatDelta, 0, 99);
            if (outcome.staminaDelta != 0 || outcome.healthDelta != 0)
            {
                // Health and stamina changes go through the role's NormalizeVitals together, so
                // both land inside its bounds.
                var v = ShiftRules.NormalizeVitals(s.role, s.health + outcome.healthDelta, s.stamina + outcome.staminaDelta, s.discipline);
                s.health = v.health;
                s.stamina = v.stamina;
                s.discipline = v.discipline;
            }
            var open = s.person.discipline.OpenShot;
            // When kin took the write-up, the open shot is swapped for a copy marked EXPUNGED with
            // the kin finding; every other shot stays in place. Nothing changes when there is no
            // open shot.
            if (outcome.act == "TOOK_THE_WRITE_UP" && open != null)
                s.person.discipline.shots = s.person.discipline.shots.Select(sh =>
                {
                    if (sh.id != open.id) return sh;
                    var copy = sh.Copy();
                    copy.stage = "EXPUNGED";
                    copy.finding = KinWriteUpFinding;
                    return copy;
                }).ToArray();
            // The notice is written on every merge, replacing any earlier kinship notice.
            s.kinship.lastNotice = CrewNotice(outcome.notice);
        }
        /// <summary>Advances the family for the day and, while none stands yet,
        /// looks for one among the inmates the player is with.</summary>
        private string KinshipDayTurn(CareerState s)
        {
            // Careers without a kinship section or person record take no kinship turn.
            if (s.kinship == null || s.person == null) return "";
            var rules = catalog.kinship;
            // The low-stamina flag switches at 35: stamina 34 passes true, 35 passes false.
            var settled = KinshipRules.Advance(rules, s.kinship.family, s.day, s.day,
                s.meters.heat, s.stamina < 35, s.worldId);
            // A family can only form on a day when Advance reports no settled outcome.
            if (!settled.present)
            {
                var presentOnlyInmates = FavourResidentsHere(s).Where(r => r.role == "Inmate");
                var candidates = presentOnlyInmates.Select(r =>
                {
                    var rel = s.social?.relationships.FirstOrDefault(b => b.residentId == r.id);
                    // An inmate is a candidate only with a relationship record that reaches both
                    // the affinity and trust thresholds and stays under the tension limit; a
                    // missing social section rules everyone out.
                    if (rel == null || rel.affinity < rules.affinityToBeTakenIn
                        || rel.trust < rules.trustToBeTakenIn || rel.tension >= rules.tensionThatRulesItOut)
                        return null;
                    return new KinCandidate
                    {
                        residentId = r.id,
                        displayName = r.displayName,
                        warmth = FavourRules.Clamp((rel.affinity + rel.trust) * 5, 0, MaxOwnedItems),
                        daysIn = r.daysDown,
                    };
                }).Where(c => c != null).ToArray();
                settled = KinshipRules.FormIfItHappens(rules, s.kinship.family,
                    s.character.sex, s.day, s.day, candidates, s.worldId);
            }
            // No family either settled or formed today means no headline and no change to the
            // save.
            if (!settled.present) return "";
            MergeKin(s, settled);
            return settled.headline + ".";
        }
        /// <summary>
        /// Answers an open kin request: "cover" pays for it and "refuse" turns it down. A refusal
        /// by the rules, such as too few credits or no open request, returns Forbidden and leaves
        /// the save untouched, since MergeKin runs only for an applied outcome.
        /// </summary>
        private CommandResult ApplyKin(CareerState s, string argument)
        {
            if (!catalog.HasKinshipRules || s.kinship == null || s.person == null)
                return Result(CommandStatus.Invalid, "The family in here is not available for this career.");
            if (argument != "cover" && argument != "refuse")
                return Result(CommandStatus.Invalid, "Cover them, or tell them no.");
            var outcome = KinshipRules.AnswerRequest(catalog.kinship, s.kinship.family, argument == "cover", s.credits);
            if (!outcome.applied)
                return Result(CommandStatus.Forbidden, CrewNotice(outcome.headline + ". " + outcome.notice));
            MergeKin(s, outcome);
            return Result(CommandStatus.Applied, CrewNotice(outcome.headline + ". " + outcome.notice));
        }
        /// <summary>
        /// Builds the kinship panel, or null when the save or catalog lacks kinship. Labels come
        /// from the role table, so every member role and the player role must resolve, as
        /// ValidateKinship requires.
        /// </summary>
        private CareerKinshipView KinshipView()
        {
            var k = state.kinship;
            if (k == null || !catalog.HasKinshipRules) return null;
            var f = k.family;
            var rules = catalog.kinship;
            var request = f.openRequest;
            return new CareerKinshipView
            {
                active = f.Active,
                summary = KinshipRules.Summary(rules, f),
                lastNotice = k.lastNotice,
                roleTitle = "You are the " + rules.Role(f.playerRole).label.ToLowerInvariant(),
                line = f.members.Length + " kin • warmth " + f.Warmth + " • " + f.interventions +
                    " time" + (f.interventions == 1 ? "" : "s") + " they stepped in",
                refusals = f.refusals > 0
                    ? f.refusals + " time" + (f.refusals == 1 ? "" : "s") + " you did not"
                    : "",
                hasRequest = f.hasRequest,
                requestFrom = f.hasRequest ? request.fromName + " asked" : "",
                requestCredits = f.hasRequest ? request.credits + " CR" : "",
                requestDetail = request.detail,
                canCover = f.hasRequest && state.credits >= request.credits,
                coverLabel = !f.hasRequest ? ""
                    : state.credits >= request.credits
                        ? "Cover them • " + request.credits + " CR"
                        : "You do not have " + request.credits + " CR",
                members = f.members.Select(m => new KinMemberView
                {
                    name = m.name,
                    roleLabel = rules.Role(m.role).label,
                    closeness = m.closeness,
                    detail = "Your " + rules.Role(m.role).label.ToLowerInvariant() +
                        " • since day " + m.joinedDay,
                }).ToArray(),
            };
        }
        /// <summary>
        /// Records the long-horizon catalog digest and the creating revision, compared later by
        /// ValidateLongHorizon.
        /// </summary>
        private static CareerLongHorizonState CreateLongHorizon(GameplayCatalog c, CareerState s) =>
            new CareerLongHorizonState { longHorizonDigest = c.longHorizon.contentDigest, startedAtRevision = s.revision };
        /// <summary>
        /// Recomputes the stored goals against the current role, action count, credits, integrity,
        /// discipline and family relationships. The result is not saved here; only ApplyLifetime
        /// stores a new goal state.
        /// </summary>
        private static LongHorizonState ReconciledGoals(CareerState s) =>
            LongHorizonRules.Reconcile(
                s.longHorizon.goals,
                s.role,
                s.actionsTaken,
                s.credits,
                s.meters.integrity,
                s.discipline,
                s.person?.development?.familyRelationships ?? Array.Empty<DevelopmentValue>());
        /// <summary>
        /// Throws when the lifetime ledger cannot belong to this catalog, holds values out of
        /// range, or holds progress that belongs to the other role.
        /// </summary>
        private static void ValidateLongHorizon(GameplayCatalog c, CareerState s)
        {
            bool Meter(int v) => v >= 0 && v <= 100;
            bool Outcome(string v) => !string.IsNullOrWhiteSpace(v) && v.Length <= MaxStaffLogLine;
            var section = s.longHorizon;
            // A digest mismatch is treated as an unsupported save, the same as in the other
            // validators.
            if (!c.HasLongHorizonRules || section == null || section.longHorizonDigest != c.longHorizon.contentDigest)
                throw new UnsupportedSaveVersionException();
            var goals = section.goals;
            var neutral = new LongHorizonState();
            // Key rules: a moment is recorded exactly when the status is not ACTIVE, and recorded
            // rounds cannot lie after the current window round. An excavation cell is set exactly
            // when progress is above zero and must be a housing room. Life without parole rules
            // out release by court.
            if (section.startedAtRevision < 0 || section.startedAtRevision > s.revision
                || goals == null
                || !LifetimeStatuses.Contains(goals.careerStatus, StringComparer.Ordinal)
                || goals.hasAchievedAtMoment != (goals.careerStatus != "ACTIVE")
                || goals.achievedAtMoment < 0
                || (!goals.hasAchievedAtMoment && goals.achievedAtMoment != 0)
                || (goals.hasAchievedAtMoment && goals.achievedAtMoment > s.window.roundId)
                || goals.lastEscapeAttemptRound < 0
                || (!goals.hasLastEscapeAttemptRound && goals.lastEscapeAttemptRound != 0)
                || (goals.hasLastEscapeAttemptRound && goals.lastEscapeAttemptRound > s.window.roundId)
                || !new[] { goals.legalKnowledge, goals.casePreparation, goals.conduct, goals.outsideSupport,
                    goals.escapeReadiness, goals.escapeOpportunity, goals.escapeSecrecy, goals.pensionStanding,
                    goals.cleanRecord }.All(Meter)
                || goals.filings < 0 || goals.filings > MaxStaffRelations
                || new[] { goals.hearings, goals.escapeAttempts, goals.excavationDiscoveries,
                    goals.retirementFilings }.Any(v => v < 0 || v > MaxCrewCounter)
                || goals.serviceCredits < 0 || goals.financialReserve < 0
                || goals.excavationProgress < 0 || goals.excavationProgress > c.longHorizon.excavationComplete
                || goals.excavationCellId == null || (goals.excavationCellId == "") != (goals.excavationProgress == 0)
                || (goals.excavationCellId != "" && c.Room(goals.excavationCellId)?.type != "housing")
                || !Outcome(goals.lastLegalOutcome) || !Outcome(goals.lastEscapeOutcome)
                || !Outcome(goals.lastRetirementOutcome)
                || (goals.lifeWithoutParole && goals.careerStatus == "RELEASED_BY_COURT"))
                throw new ArgumentException("Invalid lifetime goals");
            // True when the fields that the officer checks below keep out of an inmate ledger
            // (service credits, pension, reserve, clean record, retirement) are all still at their
            // zero or default values.
            var unrelatedInmateProgress = goals.serviceCredits == 0
                && goals.pensionStanding == 0 && goals.financialReserve == 0
                && goals.cleanRecord == neutral.cleanRecord && goals.retirementFilings == 0
                && goals.lastRetirementOutcome == neutral.lastRetirementOutcome;
            // True when every legal, escape and excavation field is still at its zero or default
            // value, as an officer ledger requires.
            var unrelatedOfficerProgress = goals.legalKnowledge == 0 && goals.casePreparation == 0
                && goals.conduct == neutral.conduct && goals.outsideSupport == neutral.outsideSupport
                && goals.filings == 0 && goals.hearings == 0
                && goals.lastLegalOutcome == neutral.lastLegalOutcome
                && goals.escapeReadiness == 0 && goals.escapeOpportunity == 0
                && goals.escapeSecrecy == neutral.escapeSecrecy && goals.escapeAttempts == 0
                && goals.excavationCellId == "" && goals.excavationDiscoveries == 0
                && goals.lastEscapeOutcome == neutral.lastEscapeOutcome
                && !goals.lifeWithoutParole && !goals.hasLastEscapeAttemptRound;
            // An officer ledger must hold none of that legal, escape and excavation progress, and
            // may only be ACTIVE or one of the officer closings. Any other role must hold none of
            // the service and retirement progress, and may not end in an officer closing.
            if (s.role == "Officer"
                    ? !unrelatedOfficerProgress
                        || goals.careerStatus != "ACTIVE"
                            && !OfficerClosings.Contains(goals.careerStatus, StringComparer.Ordinal)
                    : !unrelatedInmateProgress || OfficerClosings.Contains(goals.careerStatus, StringComparer.Ordinal))
                throw new ArgumentException("A lifetime ledger cannot hold the other role's progress");
        }
        /// <summary>
        /// Builds the lifetime-goals panel from reconciled goals, so it shows the figures as they
        /// stand now, not as last saved. The closing line uses the outcome text matching the
        /// status, falling back to the officer end line for other statuses.
        /// </summary>
        private CareerLongHorizonView LongHorizonView()
        {
            if (state.longHorizon == null) return null;
            var goals = ReconciledGoals(state);
            var rules = catalog.longHorizon;
            // Availability decides which lifetime actions are enabled and why not, based on
            // location, stamina, home cell and current round.
            var actions = LongHorizonRules.Availability(
                rules,
                goals,
                state.role,
                state.locationId,
                state.stamina,
                state.world.homeCellId,
                state.window.roundId);
            return new CareerLongHorizonView
            {
                active = goals.careerStatus == "ACTIVE",
                careerStatus = goals.careerStatus,
                closingOutcome = goals.careerStatus == "RELEASED_BY_COURT" ? goals.lastLegalOutcome :
                    goals.careerStatus == "ESCAPED" ? goals.lastEscapeOutcome :
                    goals.careerStatus == "RETIRED" ? goals.lastRetirementOutcome :
                    OfficerAttendanceRules.EndLine(goals.careerStatus),
                legalProgress = LongHorizonRules.LegalProgress(goals),
                escapeProgress = LongHorizonRules.EscapeProgress(goals),
                retirementProgress = LongHorizonRules.RetirementProgress(goals),
                excavationHere = LongHorizonRules.ExcavationIn(goals, state.world.homeCellId),
                goals = goals,
                actions = actions.Select(a => new LifetimeActionView
                {
                    id = a.action,
                    label = rules.Action(a.action).label,
                    enabled = a.enabled,
                    reason = a.reason,
                    staminaCost = a.staminaCost,
                    risk = a.risk
                }).ToArray()
            };
        }
        /// <summary>
        /// Applies one lifetime action inside the current clock window. The order matters: the
        /// window is checked and the rules applied first, the window is marked acted next, and only
        /// then is the save changed. Any refusal before that returns without touching the save.
        /// </summary>
        private CommandResult ApplyLifetime(CareerState s, string id, string argument, CareerCommandTime time)
        {
            if (s.longHorizon == null)
                return Result(CommandStatus.Invalid, "This command is not implemented. No career state changed.");
            if (time == null)
                return Result(CommandStatus.Invalid, "This action requires an authority clock.");
            if (catalog.longHorizon.Action(argument) == null)
                return Result(CommandStatus.Invalid, "That lifetime action is not part of this game.");
            // The action must fall inside the open window, from its start up to but not including
            // its deadline, and be aimed at the current round; otherwise the window counts as
            // closed.
            if (time.now < s.window.startedAtEpochMillis || time.now >= s.window.deadlineEpochMillis
                || time.expectedRound != s.window.roundId)
                return Result(CommandStatus.Forbidden, ClosedWindow);
            // Only one action is allowed per window.
            if (s.window.acted) return Result(CommandStatus.Forbidden, FiledWindow);
            // Rules run on freshly reconciled goals, so the action sees the current role, credits
            // and meters, not stale saved ones.
            var result = LongHorizonRules.Apply(
                catalog.longHorizon,
                ReconciledGoals(s),
                s.role,
                argument,
                s.locationId,
                s.window.roundId,
                s.careerId,
                s.person?.development?.skills ?? Array.Empty<DevelopmentValue>(),
                s.stamina,
                s.world.homeCellId,
                s.meters.heat);
            if (!result.applied)
                return Result(CommandStatus.Forbidden, result.headline + ". " + result.narrative);
            // MarkActed can still refuse, for a stale round or a bad action id; in that case
            // neither the window nor the goals are saved.
            var act = FixedClock.MarkActed(s.window, time.now, id, time.expectedRound);
            if (act.status != ActStatus.Applied)
                return Result(CommandStatus.Forbidden,
                    act.status == ActStatus.StaleRound ? ClosedWindow :
                    act.status == ActStatus.InvalidActionId ? "Lifetime action not filed. The action identifier was invalid. Nothing changed." :
                    FiledWindow);
            s.window = act.state;
            s.longHorizon.goals = result.state;
            // A cell move happens only when the rules ask for it, and its text is added to the end
            // of the narrative.
            var cellText = result.cellMove ? MoveCell(s, argument) : "";
            // Stamina is kept between 0 and MaxOwnedItems and discipline between 0 and 10 after
            // the action's changes.
            s.stamina = Math.Max(0, Math.Min(MaxOwnedItems, s.stamina + result.staminaDelta));
            s.discipline = Math.Max(0, Math.Min(10, s.discipline + result.disciplineDelta));
            // Each applied action gives one xp and one action count; checked arithmetic throws
            // instead of wrapping.
            s.xp = checked(s.xp + 1);
            s.actionsTaken = checked(s.actionsTaken + 1);
            AdvanceWorldAction(s);
            return Result(CommandStatus.Applied, result.headline + ". " + result.narrative + cellText);
        }
        /// <summary>
        /// Reassigns an inmate to another cell and returns the sentence that reports it, or "" when
        /// the career has no cell section, is not an inmate, has no seat, or gets back an id that
        /// cannot be split into a room and index.
        /// </summary>
        private string MoveCell(CareerState s, string action)
        {
            if (s.cell == null || s.role != "Inmate") return "";
            var seat = OwnSeat(CellSeats(catalog, s), s);
            if (seat == null) return "";
            // The reassignment seed joins the round and the action, such as "42|" plus the action
            // id, so repeating the same action in the same round picks the same cell.
            var movedCellId = CellRules.Reassign(catalog.cells, catalog, s.worldId, s.careerId, seat.cellId, s.window.roundId.ToString(CultureInfo.InvariantCulture) + "|" + action);
            if (!CellRules.SplitCellId(catalog.cells, movedCellId, out var movedRoomId, out var index))
                return "";
            // The cell, current location and home cell all move together so later turns see the
            // player in the new cell.
            s.cell.movedCellId = movedCellId;
            s.locationId = movedRoomId;
            s.world.homeCellId = movedRoomId;
            // The new room is added to the discovered rooms; Distinct keeps a room that was
            // already known from appearing twice.
            s.discoveredRooms = s.discoveredRooms.Append(movedRoomId).Distinct().ToArray();
            return " You were reassigned to " + catalog.Room(movedRoomId).name + ", cell " + index.ToString(CultureInfo.InvariantCulture) + ".";
        }
        /// <summary>
        /// Starts a career loop for a day, recording the shift and event digests and that day's
        /// objectives, with metrics dated to that day.
        /// </summary>
        private static CareerLoopState CreateLoop(GameplayCatalog catalog, string role, int day) => new CareerLoopState
        {
            shiftDigest = catalog.shifts.contentDigest,
            eventDigest = catalog.events.contentDigest,
            objectives = ShiftRules.DailyObjectives(catalog.shifts, role, day),
            metrics = new ObjectiveMetrics { day = day }
        };

        /// <summary>
        /// Throws when the loop section is from a different shift or event catalog or has
        /// impossible contents. It then rebuilds the day's objectives and the operational status
        /// from the catalog and requires the saved ones to match them.
        /// </summary>
        private static void ValidateLoop(GameplayCatalog catalog, CareerState s)
        {
            var loop = s.loop;
            if (!catalog.HasCareerRules || loop == null || loop.shiftDigest != catalog.shifts.contentDigest
                || loop.eventDigest != catalog.events.contentDigest)
                throw new UnsupportedSaveVersionException();
            // Besides the size and range checks, every unique action key must name a shift action
            // for this career's role, and no key may repeat.
            if (loop.objectives == null || loop.objectives.Length != 3 || loop.metrics == null
                || loop.metrics.day != s.day || loop.metrics.uniqueActions == null
                || loop.metrics.uniqueActions.Length > 30
                || loop.metrics.uniqueActions.Distinct(StringComparer.Ordinal).Count() != loop.metrics.uniqueActions.Length
                || loop.metrics.uniqueActions.Any(k => !catalog.shifts.actions.Any(a => a.key == k && a.role == s.role))
                || new[] { loop.metrics.actions, loop.metrics.xpEarned, loop.metrics.lowRiskActions,
                    loop.metrics.trustGained, loop.metrics.integrityGained, loop.metrics.resolveGained,
                    loop.metrics.constructiveActions }.Any(n => n < 0)
                || loop.hospitalVisits < 0 || loop.recoveryTurns < 0 || loop.recoveryTurns > 2
                || loop.segregationTurns < 0 || loop.segregationTurns > MaxOwnedItems
                || loop.segregationReleaseAtMillis < 0 || loop.segregationMorale < 0 || loop.segregationMorale > MaxOwnedItems
                || loop.segregationIrritation < 0 || loop.segregationIrritation > MaxOwnedItems
                || loop.segregationReturnLocationId == null || (loop.segregationReturnLocationId != "" && catalog.Room(loop.segregationReturnLocationId) == null)
                || loop.lastHeadline == null || loop.lastHeadline.Length > MaxOrganizationArgument
                || loop.lastNarrative == null || loop.lastNarrative.Length > 4096
                || loop.operations == null)
                throw new ArgumentException("Invalid career loop state");
            // Objectives are rebuilt from the catalog for this role and day, so any saved
            // objective whose fixed fields differ from that rebuild is rejected.
            var wanted = ShiftRules.DailyObjectives(catalog.shifts, s.role, s.day);
            for (var i = 0; i < wanted.Length; i++)
            {
                var actual = loop.objectives[i];
                var expected = wanted[i];
                // Progress must lie between 0 and the target, and completed must be true exactly
                // when progress equals the target: target 3 with progress 3 must be completed, and
                // progress 2 must not.
                if (actual == null || actual.id != expected.id || actual.templateId != expected.templateId
                    || actual.title != expected.title || actual.description != expected.description
                    || actual.metric != expected.metric || actual.target != expected.target
                    || actual.rewardXp != expected.rewardXp || actual.rewardCredits != expected.rewardCredits
                    || actual.progress < 0 || actual.progress > actual.target || actual.completed != (actual.progress == actual.target))
                    throw new ArgumentException("Invalid objective ledger");
            }
            // The operational status is rebuilt from its event type and turn counts, and the saved
            // status must be identical to that rebuild.
            var restored = EmergencyRules.Restore(catalog.events, loop.operations.eventType, loop.operations.turnsRemaining, loop.operations.totalTurns);
            if (!loop.operations.SameAs(restored))
                throw new ArgumentException("Invalid operational status");
        }
    }
}
