/*
 * Applies daily overnight changes and player commands for a career's medical chart, issued coat,
 * commissary purchases, crew membership, crew leadership and estate, writing the results into the
 * passed CareerState. Most day-turn and apply methods ask a static rules class for an outcome,
 * check that it applied, and only then copy its fields into the state through a shared merge step
 * that clamps meters, vitals and credits. Each validator compares a stored content digest with the
 * catalog's current digest before checking the saved invariants, so a save made under different
 * rules fails as an unsupported version rather than as invalid data. The view builders read the
 * session's own state field rather than a parameter and never change it. EstateGate decides which
 * commands an ended or closed career may still run, and a career's death is recomputed from age
 * and day on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    public sealed partial class CareerSession
    {
        /// <summary>
        /// Returns null when there is nothing to refuse (including careers with no chart) and a
        /// Forbidden result when the overnight advance cannot be completed; on success the day's
        /// notice is handed back through the out parameter.
        /// </summary>
        private CommandResult ChartNextDay(CareerState s, out string notice)
        {
            notice = "";
            if (s.chart == null)
            {
                return null;
            }
            // Every chart, vitals and notice value is computed here first, before anything is
            // written, so the state stays untouched when the completeness check below fails.
            GameHealthDay chart = HealthRules.NextDay(catalog.health, catalog.conditions, s.worldId, ChartResident(s), s.character.intakeAge, s.day, s.chart.conditions, s.chart.outbreak, catalog.Room(s.locationId).shortName, s.role, new CareerVitals { health = s.health, stamina = s.stamina, discipline = s.discipline }, catalog.health.seasonalMedicalDemand, Conditioning(s), s.routine.recentMealScores);
            // This check must come before the assignments: a partial write would leave conditions,
            // outbreak and vitals from different days.
            if (!HealthRules.CompleteAdvance(s.chart.conditions, chart.advance))
            {
                return Result(CommandStatus.Forbidden, "The chart cannot record every overnight change. No new day, recovery or chart change was saved.");
            }
            // All three vitals are replaced together from the chart's result, so any earlier
            // change to health, stamina or discipline this turn is superseded by the overnight
            // figures.
            s.chart.conditions = chart.advance.conditions;
            s.chart.outbreak = chart.outbreak;
            s.chart.lastNotice = chart.notice;
            notice = chart.notice;
            s.health = chart.vitals.health;
            s.stamina = chart.vitals.stamina;
            s.discipline = chart.vitals.discipline;
            return null;
        }
        /// <summary>
        /// Records injuries caused by a world action, using the health and recovery values captured
        /// before the action, and appends a chart line to the caller's message only when a burn
        /// resulted.
        /// </summary>
        private CommandResult ChartTransition(CareerState s, int healthBefore, int recoveryBefore, ref string message)
        {
            if (s.chart == null)
            {
                return null;
            }
            // The trailing false is passed through unchanged; the comparison of healthBefore with
            // the current s.health is what lets the rules see how much the action cost.
            GameInjuryResult result = WorldConditionRules.AfterWorld(catalog.conditions, s.worldId, ChartResident(s), s.character.intakeAge, s.day, s.chart.conditions, recoveryBefore, s.loop.recoveryTurns, healthBefore, s.health, s.world.actionSequence, false);
            // As with the overnight chart, a failed completeness check returns before conditions
            // are replaced, so nothing from the injury is saved.
            if (!WorldConditionRules.Complete(s.chart.conditions, result))
            {
                return Result(CommandStatus.Forbidden, "The chart cannot record this injury. No consequence was saved.");
            }
            s.chart.conditions = result.conditions;
            if (result.hasBurn)
            {
                message = message + " Medical chart: " + result.burn.name.ToLowerInvariant() + ".";
            }
            return null;
        }
        /// <summary>
        /// Four cases: not issued gives "Not issued yet"; issued but not worn gives "On your bunk";
        /// worn with no blunted hits gives "Worn"; worn with at least one blunted hit adds the
        /// total damage prevented.
        /// </summary>
        public static string CoatSummary(JacketState jacket)
        {
            if (jacket.issued)
            {
                if (!jacket.worn || jacket.hitsBlunted <= 0)
                {
                    return jacket.worn ? "Worn" : "On your bunk";
                }
                return "Worn • has taken " + jacket.damagePrevented + " damage for you";
            }
            return "Not issued yet";
        }
        /// <summary>
        /// Returns a notice for the day turn, or an empty string when the coat does nothing today;
        /// only an inmate with a person record is affected.
        /// </summary>
        private string CoatDayTurn(CareerState s, int? temperatureF)
        {
            if (s.role != "Inmate" || s.person == null)
            {
                return "";
            }
            JacketState jacket = s.person.jacket;
            // The coat is issued on the first turn after day 1 that finds it unissued; that turn
            // returns the issue notice and skips the weather check, so a new coat, which starts on
            // the bunk, never costs stamina on the day it arrives.
            if (s.day > 1 && !jacket.issued)
            {
                jacket.issued = true;
                jacket.issuedOnDay = s.day;
                jacket.worn = false;
                return CoatIssuedNotice;
            }
            RoomDefinition room = catalog.Room(s.locationId);
            // An unknown room counts as no exposure, which also guarantees room is non-null when
            // it is used for the notice below.
            int bite = room == null ? 0 : JacketRules.WeatherBite(temperatureF, jacket, room.type, room.shortName);
            if (bite <= 0)
            {
                return "";
            }
            // The bite is taken straight off stamina; stamina never drops below zero, so a bite of
            // 5 against stamina 3 leaves 0.
            s.stamina = Math.Max(0, Math.Min(MaxOwnedItems, s.stamina - bite));
            // A null notice from the weather rules becomes an empty string, so callers only ever
            // see text or "".
            return JacketRules.WeatherNotice(temperatureF, jacket, room.shortName) ?? "";
        }
        /// <summary>
        /// Checks run in a fixed order: missing person and malformed argument are Invalid, while a
        /// non-inmate, an unissued coat or a request that changes nothing is Forbidden and leaves
        /// the coat as it was.
        /// </summary>
        private CommandResult ApplyCoat(CareerState s, string argument)
        {
            if (s.person == null)
            {
                return Result(CommandStatus.Invalid, "The issued coat is not available for this career.");
            }
            if (argument != "on" && argument != "off")
            {
                return Result(CommandStatus.Invalid, "Put the coat on, or leave it on your bunk.");
            }
            if (s.role != "Inmate" || !s.person.jacket.issued)
            {
                return Result(CommandStatus.Forbidden, "No coat has been issued to you.");
            }
            bool wear = argument == "on";
            if (s.person.jacket.worn == wear)
            {
                return Result(CommandStatus.Forbidden, wear ? "You are already wearing the coat." : "The coat is already on your bunk.");
            }
            s.person.jacket.worn = wear;
            return Result(CommandStatus.Applied, wear ? "You put the coat on." : "You left the coat on your bunk.");
        }
        /// <summary>
        /// Builds the coat panel from the session state; null means there is no person or no coat
        /// record to show.
        /// </summary>
        private CareerCoatView CoatView()
        {
            JacketState jacket = state.person == null ? null : state.person.jacket;
            if (jacket == null)
            {
                return null;
            }
            // A missing weather reading passes a null temperature to the jacket rules instead of a
            // default value.
            int? temperature = weather == null ? null : weather.temperatureF;
            RoomDefinition room = catalog.Room(state.locationId);
            // visible hides the panel until the coat is issued to an inmate, and weatherBite
            // repeats the day-turn calculation so the panel previews the stamina the next turn
            // would take.
            return new CareerCoatView
            {
                visible = jacket.issued && state.role == "Inmate",
                worn = jacket.worn,
                hitsBlunted = jacket.hitsBlunted,
                damagePrevented = jacket.damagePrevented,
                summary = CoatSummary(jacket),
                temperatureF = temperature,
                conspicuous = JacketRules.Conspicuous(temperature, jacket),
                weatherBite = room == null ? 0 : JacketRules.WeatherBite(temperature, jacket, room.type, room.shortName)
            };
        }
        /// <summary>
        /// A purchase is refused, in this order, when commissary rules or the person are missing,
        /// during a segregation lock, under a discipline restriction, by the purchase rules, or
        /// when it would push owned items past MaxOwnedItems.
        /// </summary>
        private CommandResult ApplyCommissary(CareerState s, string argument)
        {
            if (!catalog.HasCommissaryRules || s.person == null)
            {
                return Result(CommandStatus.Invalid, "Commissary property is not available for this career.");
            }
            if (s.loop.segregationTurns > 0)
            {
                return Result(CommandStatus.Forbidden, "Ordinary locker and meal choices are unavailable during the restricted-housing lock.");
            }
            string reason = DisciplineRules.RestrictionReason(s.person.discipline, "COMMISSARY", s.day);
            if (reason != null)
            {
                return Result(CommandStatus.Forbidden, reason);
            }
            CommissaryOutcome outcome = CommissaryRules.Purchase(catalog.commissary, argument, s.meters, s.credits, s.person.ownedItemIds);
            if (outcome.refused)
            {
                // An item the rules do not know is the player's mistake (Invalid); any other
                // refusal, such as too few credits, is Forbidden.
                return Result(outcome.unknownItem ? CommandStatus.Invalid : CommandStatus.Forbidden, outcome.message);
            }
            // The cap is checked against the list the purchase would produce, so a locker already
            // at the limit refuses any purchase that adds an item.
            if (outcome.ownedItemIds.Length > MaxOwnedItems)
            {
                return Result(CommandStatus.Forbidden, "Owned property is at its limit of " + MaxOwnedItems + " items.");
            }
            // Meters, credits and owned items are assigned only after every check has passed, so a
            // refused purchase writes none of them.
            s.meters = outcome.meters;
            s.credits = outcome.credits;
            s.person.ownedItemIds = outcome.ownedItemIds;
            return Result(CommandStatus.Applied, outcome.message);
        }
        /// <summary>
        /// Stamps a new crew record with the current rules digest and the revision it started at;
        /// ValidateCrew later compares both.
        /// </summary>
        private static CareerCrewState CreateCrew(GameplayCatalog catalog, CareerState s)
        {
            return new CareerCrewState
            {
                crewDisciplineDigest = catalog.crewDiscipline.contentDigest,
                startedAtRevision = s.revision
            };
        }
        /// <summary>
        /// Cuts a notice to at most MaxCrewNotice characters so every stored lastNotice passes the
        /// length check in ValidateCrew.
        /// </summary>
        private static string CrewNotice(string notice)
        {
            return notice.Length <= MaxCrewNotice ? notice : notice.Substring(0, MaxCrewNotice);
        }
        /// <summary>
        /// Throws UnsupportedSaveVersionException when crew rules are absent, the record is missing
        /// or its digest differs from the catalog's, and ArgumentException when any saved invariant
        /// below is broken.
        /// </summary>
        private static void ValidateCrew(GameplayCatalog catalog, CareerState s)
        {
            CareerCrewState c = s.crew;
            if (!catalog.HasCrewDisciplineRules || c == null || c.crewDisciplineDigest != catalog.crewDiscipline.contentDigest)
            {
                throw new UnsupportedSaveVersionException();
            }
            CrewStanding z = c.standing;
            CrewDisciplineCatalog rules = catalog.crewDiscipline;
            CrewOrder o = z == null ? null : z.order;
            bool ValidText(string value, int max)
            {
                return value != null && value.Length <= max;
            }
            // A held order must be fully formed and an absent order fully blank: with an issuedDay
            // of 10 and an orderTermDays of 3, dueDay must be exactly 13, and only a DUES order
            // may demand credits, exactly rules.duesCredits.
            bool validStanding = c.startedAtRevision >= 0
                && c.startedAtRevision <= s.revision
                && ValidText(c.lastNotice, MaxCrewNotice)
                && z != null
                && o != null
                && (z.hasOrder
                        ? rules.Kind(o.kind) != null
                          && ValidText(o.id, MaxStaffLabel)
                          && o.id.StartsWith("order_", StringComparison.Ordinal)
                          && o.issuedDay >= 1
                          && o.issuedDay <= s.day
                          && o.dueDay == o.issuedDay + rules.orderTermDays
                          && o.creditsDemanded == (o.kind == "DUES" ? rules.duesCredits : 0)
                          && ValidText(o.targetName, 160)
                          && o.targetName.Length > 0
                          && ValidText(o.detail, 480)
                          && o.detail.Length > 0
                        : o.id == "" && o.kind == "" && o.targetName == "" && o.detail == ""
                          && o.issuedDay == 0 && o.dueDay == 0 && o.creditsDemanded == 0)
                && !new[] { z.ordersCompleted, z.refusals, z.seenWithIntelligence }.Any(v => v < 0 || v > MaxCrewCounter)
                && z.lastDisciplineDay >= 0
                && z.lastDisciplineDay <= s.day
                && ((IEnumerable<string>)CrewInfractions).Contains(z.lastDiscipline)
                && (z.lastDiscipline == "" || z.refusals >= 1)
                && z.validated == (z.validatedDay >= 1)
                && z.validatedDay >= 0
                && z.validatedDay <= s.day
                && ((IEnumerable<string>)CrewDebriefStages).Contains(z.debrief)
                && z.dropout == (z.debrief == "COMPLETE")
                && (!z.dropout || (z.validated && !z.hasOrder && !z.greenLitByOwnCrew))
                && (!z.greenLitByOwnCrew || z.transferRequired)
                && (!z.transferRequired || z.refusals >= 1);
            if (!validStanding)
            {
                throw new ArgumentException("Invalid crew standing");
            }
        }
        /// <summary>
        /// Lists the organization's residents standing in the player's current room; order issuing
        /// and the intelligence approach both use it.
        /// </summary>
        private ConflictResident[] CrewRoom(CareerState s)
        {
            return OrganizationPopulation(catalog, s).Where(r => r.locationId == s.locationId).ToArray();
        }
        /// <summary>
        /// Produces at most one crew event per day, trying each step only while no earlier step has
        /// produced an outcome: order expiry, a new order, validation, collective punishment, then
        /// an intelligence approach.
        /// </summary>
        private string CrewDayTurn(CareerState s, string commandId, CareerCommandTime time)
        {
            CrewStanding z = s.crew.standing;
            ConflictCrew crew = s.person == null ? null : s.person.crew;
            // A dropout, a missing person or an inactive crew gets no crew events; because a
            // missing person yields a null crew, s.person is known to be set further down.
            if (z.dropout || crew == null || !crew.Active)
            {
                return "";
            }
            CrewDisciplineCatalog rules = catalog.crewDiscipline;
            string name = crew.name;
            CrewOutcome o = CrewDisciplineRules.ExpireOrder(rules, z, name, s.day, s.worldId);
            // A new order is considered only on days divisible by 3 with no order held, and is
            // kept only if it actually applied, so a failed issue still lets the later steps run.
            if (o == null && !z.hasOrder && s.day % 3 == 0)
            {
                CrewOutcome issued = CrewDisciplineRules.IssueOrder(rules, z, name, crew.playerRankIndex, CrewRoom(s), s.day, s.worldId);
                if (issued.applied)
                {
                    o = issued;
                }
            }
            if (o == null && !z.validated)
            {
                // Validation is offered once two orders are completed or heat reaches 30.
                if (z.ordersCompleted >= 2 || s.meters.heat >= 30)
                {
                    o = CrewDisciplineRules.ValidateMember(z, name, s.day);
                }
            }
            if (o == null)
            {
                // Only incidents from the last seven days count: on day 20, an incident on day 13
                // counts and one on day 12 does not.
                o = CrewDisciplineRules.CollectivePunishment(z, name, s.room.incidents.Count(e => s.day - e.day <= 7), s.day, s.worldId);
            }
            // Any open discipline shot counts as sensory deprivation for the intelligence
            // approach.
            bool inSensoryDeprivation = s.person.discipline.shots.Any(sh => sh.Open);
            if (o == null && z.validated)
            {
                // An approach needs a validated member who is either deprived or at heat 40 or
                // more, who has not yet been debriefed, and a day divisible by 5.
                if (inSensoryDeprivation || s.meters.heat >= 40)
                {
                    if (z.debrief == "NONE" && s.day % 5 == 0)
                    {
                        o = CrewDisciplineRules.IntelligenceApproach(z, inSensoryDeprivation, CrewRoom(s).Count(r => r.role == "Inmate"), s.worldId, s.day);
                    }
                }
            }
            // Outcomes that did not apply are dropped here, so only an applied outcome reaches
            // MergeCrew.
            if (o == null || !o.applied)
            {
                return "";
            }
            MergeCrew(s, o, commandId, time);
            return o.headline + ".";
        }
        /// <summary>
        /// Writes a crew outcome into the career: the standing is replaced whole, then each delta
        /// is applied only when it is non-zero.
        /// </summary>
        private void MergeCrew(CareerState s, CrewOutcome outcome, string commandId, CareerCommandTime time)
        {
            s.crew.standing = outcome.standing;
            s.crew.lastNotice = CrewNotice(outcome.notice);
            if (outcome.healthDelta < 0)
            {
                // The correction sound is chosen from the new standing's lastDiscipline, so it
                // reflects the infraction this outcome recorded.
                var attack = InstitutionSoundRules.CrewCorrection(outcome.standing.lastDiscipline);
                Hear(attack, InstitutionHaptics.CrewCorrection, false);
            }
            if (outcome.staminaDelta != 0 || outcome.healthDelta != 0)
            {
                // Health and stamina deltas go through the role's vitals normalization instead of
                // raw addition, so the limits those rules enforce still hold.
                CareerVitals vitality = ShiftRules.NormalizeVitals(s.role, s.health + outcome.healthDelta, s.stamina + outcome.staminaDelta, s.discipline);
                s.health = vitality.health;
                s.stamina = vitality.stamina;
                s.discipline = vitality.discipline;
            }
            if (outcome.creditsDelta != 0)
            {
                // Credits never drop below zero, and checked makes an overflowing sum throw
                // instead of wrapping.
                s.credits = Math.Max(0, checked(s.credits + outcome.creditsDelta));
            }
            if (outcome.respectDelta != 0 || outcome.heatDelta != 0)
            {
                // Respect and heat are each kept between 0 and 99; a heat of 95 plus a delta of 10
                // stores 99.
                s.meters.respect = Math.Max(0, Math.Min(99, s.meters.respect + outcome.respectDelta));
                s.meters.heat = Math.Max(0, Math.Min(99, s.meters.heat + outcome.heatDelta));
            }
            if (outcome.segregationDays > 0)
            {
                // The release time is set from the command clock plus SegregationDuration, not
                // from the number of days, and the current room is saved as the place to return
                // to.
                s.loop.segregationTurns = outcome.segregationDays;
                s.loop.segregationReleaseAtMillis = checked(time.now + SegregationDuration);
                s.loop.segregationReturnLocationId = s.locationId;
            }
            if (outcome.shotCode > 0)
            {
                // A discipline occurrence is written only when the outcome carries a shot code,
                // and the person's record is replaced only if the write applied.
                DisciplineOutcome occurrence = DisciplineRules.WriteOccurrence(catalog.discipline, s.person.discipline, outcome.shotCode, s.day, s.momentIndex, catalog.Room(s.locationId).shortName, true, s.worldId, commandId);
                if (occurrence.applied)
                {
                    s.person.discipline = occurrence.record;
                }
            }
        }
        /// <summary>
        /// Handles the player's answer to the crew: carry, refuse, or one of the two debrief
        /// answers.
        /// </summary>
        private CommandResult ApplyCrewOrder(CareerState s, string id, string argument, CareerCommandTime time)
        {
            if (!catalog.HasCrewDisciplineRules || s.crew == null || s.person == null)
            {
                return Result(CommandStatus.Invalid, "Crew work is not available for this career.");
            }
            CrewStanding z = s.crew.standing;
            ConflictCrew crew = s.person.crew;
            // A dropout without an active crew may still issue commands here, which is what lets a
            // debrief be finished after the crew is gone.
            if (!crew.Active && !z.dropout)
            {
                return Result(CommandStatus.Forbidden, "You have no crew to answer to.");
            }
            string name = crew.Active ? crew.name : "the crew";
            CrewDisciplineCatalog rules = catalog.crewDiscipline;
            CrewOutcome o;
            switch (argument)
            {
                case "carry":
                    // Carrying out an order is the only answer blocked while an institution
                    // emergency restricts actions in the current room.
                    if (!EmergencyRules.RoomActionsAllowed(s.loop.operations, catalog.Room(s.locationId)))
                    {
                        return Result(CommandStatus.Forbidden, "Crew work is restricted during the active institution response.");
                    }
                    o = CrewDisciplineRules.CompleteOrder(rules, z, s.credits, s.stamina, s.worldId, s.day);
                    break;
                case "refuse":
                    o = CrewDisciplineRules.RefuseOrder(rules, z, name, s.day, s.worldId);
                    break;
                case "debrief|complete":
                case "debrief|stop":
                    // Debriefs need a real clock reading; a null time or a time of zero or less is
                    // refused before the rules are asked.
                    if (time == null || time.now <= 0)
                    {
                        return Result(CommandStatus.Invalid, "A debrief requires the authority clock.");
                    }
                    o = CrewDisciplineRules.Debrief(z, name, argument == "debrief|complete", s.day);
                    break;
                default:
                    return Result(CommandStatus.Invalid, "Choose carry, refuse or a debrief answer.");
            }
            // The rules' own notice explains a refusal, and nothing is merged in that case.
            if (!o.applied)
            {
                return Result(CommandStatus.Forbidden, o.notice);
            }
            MergeCrew(s, o, id, time);
            // The reply joins headline and notice and is cut to MaxCrewNotice like the stored
            // notice.
            return Result(CommandStatus.Applied, CrewNotice(o.headline + ". " + o.notice));
        }
        /// <summary>
        /// Returns null when there is no crew record, no crew or no crew rules; otherwise the panel
        /// stays visible after dropping out so the debrief outcome can still be shown.
        /// </summary>
        private CareerCrewView CrewView()
        {
            CareerCrewState c = state.crew;
            ConflictCrew crew = state.person == null ? null : state.person.crew;
            if (c == null || crew == null || !catalog.HasCrewDisciplineRules)
            {
                return null;
            }
            CrewStanding z = c.standing;
            CrewDisciplineCatalog rules = catalog.crewDiscipline;
            CareerCrewView view = new CareerCrewView
            {
                visible = crew.Active || z.dropout,
                crewName = crew.Active ? crew.name : "the crew",
                summary = CrewDisciplineRules.Summary(rules, z),
                lastNotice = c.lastNotice,
                dropout = z.dropout,
                greenLitByOwnCrew = z.greenLitByOwnCrew,
                transferRequired = z.transferRequired,
                validated = z.validated,
                validatedDay = z.validatedDay,
                ordersCompleted = z.ordersCompleted,
                refusals = z.refusals,
                seenWithIntelligence = z.seenWithIntelligence,
                hasOrder = z.hasOrder,
                debrief = z.debrief,
                debriefLabel = rules.DebriefLabel(z.debrief),
                debriefOffered = z.debrief != "NONE"
                    && !z.dropout
            };
            // Order fields are filled only while an order is held; otherwise they keep their
            // defaults.
            if (z.hasOrder)
            {
                CrewOrderKindInfo k = rules.Kind(z.order.kind);
                view.orderKind = z.order.kind;
                view.orderLabel = k.label;
                view.orderDetail = z.order.detail;
                view.targetName = z.order.targetName;
                view.issuedDay = z.order.issuedDay;
                view.dueDay = z.order.dueDay;
                view.creditsDemanded = z.order.creditsDemanded;
                // An order becomes overdue only after its due day, so on the due day itself it is
                // still on time.
                view.overdue = state.day > z.order.dueDay;
                view.refusalInfraction = k.infractionIfRefused;
            }
            return view;
        }

        /// <summary>
        /// Stamps a new leadership record with the current leadership digest and starting revision,
        /// for ValidateCrewCommand to check.
        /// </summary>
        private static CareerCrewCommandState CreateCrewCommand(GameplayCatalog catalog, CareerState s)
        {
            return new CareerCrewCommandState
            {
                crewLeadershipDigest = catalog.crewLeadership.contentDigest,
                startedAtRevision = s.revision
            };
        }
        /// <summary>
        /// Leading means an active crew with playerRankIndex 4 and no dropout; a career with no
        /// crew standing at all counts as not dropped out.
        /// </summary>
        private static bool LeadsCrew(CareerState s)
        {
            if (s.person?.crew == null || !s.person.crew.Active || s.person.crew.playerRankIndex != 4)
            {
                return false;
            }
            bool? dropped = s.crew?.standing?.dropout;
            return dropped != true;
        }
        /// <summary>
        /// Throws UnsupportedSaveVersionException for missing leadership rules, a missing record or
        /// a digest mismatch, and ArgumentException when a saved invariant is broken.
        /// </summary>
        private static void ValidateCrewCommand(GameplayCatalog catalog, CareerState s)
        {
            CareerCrewCommandState c = s.crewCommand;
            if (!catalog.HasCrewLeadershipRules || c == null || c.crewLeadershipDigest != catalog.crewLeadership.contentDigest)
            {
                throw new UnsupportedSaveVersionException();
            }
            CrewCommand x = c.command;
            CrewMatter m = x == null ? null : x.openMatter;
            bool ValidText(string value, int max)
            {
                return value != null && value.Length <= max;
            }
            bool valid = c.startedAtRevision >= 0
                && c.startedAtRevision <= s.revision
                && ValidText(c.lastNotice, MaxCrewNotice)
                && x != null
                && m != null
                && x.territory >= 0
                && x.territory <= 100
                && x.morale >= 0
                && x.morale <= 100
                && x.purse == 0
                && x.recruited == 0
                && !new[] { x.mattersSettled, x.mattersIgnored, x.membersLost }.Any(v => v < 0 || v > MaxCrewCounter)
                && x.lastMatterDay >= 0
                && x.lastMatterDay <= s.day
                && (!x.hasOpenMatter
                    ? m.id == "" && m.kind == "" && m.aboutName == "" && m.zoneName == ""
                      && m.detail == "" && m.raisedDay == 0 && m.credits == 0
                    : catalog.crewLeadership.Kind(m.kind) != null
                      && ValidText(m.id, MaxStaffLabel)
                      && m.id.StartsWith("matter_", StringComparison.Ordinal)
                      && m.raisedDay >= 1
                      && m.raisedDay == x.lastMatterDay
                      && m.credits >= 15
                      && m.credits <= 65
                      && (m.credits - 15) % 10 == 0
                      && ValidText(m.aboutName, 160) && m.aboutName.Length > 0
                      && ValidText(m.zoneName, 180) && m.zoneName.Length > 0
                      && ValidText(m.detail, 600) && m.detail.Length > 0);
            if (!valid)
            {
                throw new ArgumentException("Invalid crew command");
            }
        }
        /// <summary>
        /// Only a player who leads the crew gets leadership events; the rules first try to advance
        /// the existing command, and a new matter is raised only if that produced nothing.
        /// </summary>
        private string CrewCommandDayTurn(CareerState s, string commandId)
        {
            if (!LeadsCrew(s))
            {
                return "";
            }
            CrewLeadershipCatalog rules = catalog.crewLeadership;
            ConflictCrew crew = s.person.crew;
            CrewCommand command = s.crewCommand.command;
            CrewCommandOutcome o = CrewLeadershipRules.Advance(command, s.meters.heat, s.day, s.worldId);
            if (o == null)
            {
                RoomDefinition room = catalog.Room(s.locationId);
                // The player's room must belong to a zone listed in catalog.zones, because First
                // throws when no zone matches.
                string zone = catalog.zones.First(z => z.id == room.zoneId).name;
                // A crew with no members still gets a matter, about a generic "one of yours"
                // instead of a named member.
                o = CrewLeadershipRules.RaiseMatter(rules, command, crew.name, crew.members.Length > 0 ? crew.members : new[] { "one of yours" }, zone, s.day, s.worldId);
            }
            if (o == null || !o.applied)
            {
                return "";
            }
            MergeCrewCommand(s, o, commandId);
            return o.headline + ".";
        }
        /// <summary>
        /// Writes a leadership outcome the same way MergeCrew does for credits, meters and
        /// discipline shots, but it never changes vitals, segregation or sound.
        /// </summary>
        private void MergeCrewCommand(CareerState s, CrewCommandOutcome outcome, string commandId)
        {
            s.crewCommand.command = outcome.command;
            s.crewCommand.lastNotice = CrewNotice(outcome.notice);
            if (outcome.creditsDelta != 0)
            {
                s.credits = Math.Max(0, checked(s.credits + outcome.creditsDelta));
            }
            if (outcome.respectDelta != 0 || outcome.heatDelta != 0)
            {
                s.meters.respect = Math.Max(0, Math.Min(99, s.meters.respect + outcome.respectDelta));
                s.meters.heat = Math.Max(0, Math.Min(99, s.meters.heat + outcome.heatDelta));
            }
            if (outcome.shotCode > 0)
            {
                DisciplineOutcome occurrence = DisciplineRules.WriteOccurrence(catalog.discipline, s.person.discipline, outcome.shotCode, s.day, s.momentIndex, catalog.Room(s.locationId).shortName, true, s.worldId, commandId);
                if (occurrence.applied)
                {
                    s.person.discipline = occurrence.record;
                }
            }
        }
        /// <summary>
        /// The ruling id is checked against the catalog before leadership, so an unknown ruling is
        /// Invalid even for a player who does not run the crew.
        /// </summary>
        private CommandResult ApplyCrewRule(CareerState s, string id, string argument)
        {
            if (!catalog.HasCrewLeadershipRules || s.crewCommand == null || s.person == null)
            {
                return Result(CommandStatus.Invalid, "Running a crew is not available for this career.");
            }
            if (!catalog.crewLeadership.rulings.Any(r => r.id == argument))
            {
                return Result(CommandStatus.Invalid, "Choose one of the rulings.");
            }
            if (!LeadsCrew(s))
            {
                return Result(CommandStatus.Forbidden, "You do not run this crew.");
            }
            // The current credits are passed in so the rules can refuse a ruling the player cannot
            // pay for; only an applied ruling is merged.
            CrewCommandOutcome o = CrewLeadershipRules.Rule(catalog.crewLeadership, s.crewCommand.command, argument, s.credits, s.day, s.worldId);
            if (!o.applied)
            {
                return Result(CommandStatus.Forbidden, o.notice);
            }
            MergeCrewCommand(s, o, id);
            return Result(CommandStatus.Applied, CrewNotice(o.headline + ". " + o.notice));
        }
        /// <summary>
        /// Needs both the leadership record and the crew standing; the panel shows only for an
        /// active crew member who has not dropped out, whether or not he leads.
        /// </summary>
        private CareerCrewCommandView CrewCommandView()
        {
            CareerCrewCommandState c = state.crewCommand;
            ConflictCrew crew = state.person?.crew;
            CrewStanding standing = state.crew?.standing;
            if (c == null || crew == null || standing == null || !catalog.HasCrewLeadershipRules)
            {
                return null;
            }
            CrewLeadershipCatalog rules = catalog.crewLeadership;
            CrewCommand x = c.command;
            bool leads = LeadsCrew(state);
            CareerCrewCommandView view = new CareerCrewCommandView
            {
                visible = crew.Active && !standing.dropout,
                leading = leads,
                crewName = crew.Active ? crew.name : "the crew",
                summary = CrewLeadershipRules.Summary(rules, x, leads),
                readiness = leads ? "" : CrewLeadershipRules.ReadinessReason(rules, standing, state.day, state.meters.respect),
                lastNotice = c.lastNotice,
                markedForTransfer = x.markedForTransfer,
                territory = x.territory,
                morale = x.morale,
                lowMorale = x.morale <= 25,
                mattersSettled = x.mattersSettled,
                mattersIgnored = x.mattersIgnored,
                membersLost = x.membersLost,
                credits = state.credits,
                ordersCompleted = standing.ordersCompleted,
                refusals = standing.refusals,
                hasOpenMatter = x.hasOpenMatter,
                rulings = Array.Empty<CrewRulingView>()
            };
            // Rulings are listed only for an open matter and come from its kind; otherwise the
            // list stays empty.
            if (x.hasOpenMatter)
            {
                CrewMatterKindInfo kind = rules.Kind(x.openMatter.kind);
                view.matterKind = kind.id;
                view.matterLabel = kind.label;
                view.matterDetail = x.openMatter.detail;
                view.matterZone = x.openMatter.zoneName;
                view.matterCredits = x.openMatter.credits;
                view.rulings = kind.rulings.Select(r => new CrewRulingView
                {
                    id = r,
                    label = rules.rulings.First(info => info.id == r).label,
                    credits = r == "PAY" ? x.openMatter.credits : 0,
                    enabled = r != "PAY" || state.credits >= x.openMatter.credits
                }).ToArray();
            }
            return view;
        }
        /// <summary>
        /// Stamps a new estate with the current life rules digest and starting revision, which
        /// ValidateEstate checks on load.
        /// </summary>
        private static CareerEstateState CreateEstate(GameplayCatalog catalog, CareerState s)
        {
            return new CareerEstateState
            {
                lifeDigest = catalog.life.contentDigest,
                startedAtRevision = s.revision
            };
        }
        // Death is computed from the persisted intake age and the day counter at
        // every read, so a resumed save is dead exactly as the live one is --
        // no flag that could disagree after a reload.
        private static bool Deceased(GameplayCatalog catalog, CareerState s)
        {
            // Both ends of the span are passed as plain values, and no death flag is written to
            // the save.
            return LifeRules.HasDied(catalog.life, s.character.intakeAge, 1, s.day);
        }
        /// <summary>
        /// Escape applies only to inmates and is read from the long-horizon goals; a missing record
        /// along the way counts as not escaped.
        /// </summary>
        private static bool Escaped(CareerState s)
        {
            return s.role == "Inmate" && s.longHorizon?.goals?.careerStatus == "ESCAPED";
        }
        /// <summary>
        /// A career has ended when it is either deceased or escaped; EstateGate and ValidateEstate
        /// use this same test.
        /// </summary>
        private static bool Ended(GameplayCatalog catalog, CareerState s)
        {
            return Deceased(catalog, s) || Escaped(s);
        }
        /// <summary>
        /// Throws UnsupportedSaveVersionException for missing life rules, a missing estate or a
        /// digest mismatch, and ArgumentException for any broken estate invariant below.
        /// </summary>
        private static void ValidateEstate(GameplayCatalog catalog, CareerState s)
        {
            CareerEstateState e = s.estate;
            if (!catalog.HasLifeRules || e == null || e.lifeDigest != catalog.life.contentDigest)
            {
                throw new UnsupportedSaveVersionException();
            }
            bool ValidText(string value, int max)
            {
                return value != null && value.Length <= max;
            }
            if (e.startedAtRevision < 0
                || e.startedAtRevision > s.revision
                || !ValidText(e.beneficiaryResidentId, 160)
                || !ValidText(e.beneficiaryResidentName, 160)
                || !ValidText(e.lastNotice, MaxCrewNotice)
                // A will names a person together with their label or it names
                // nobody: "" pairs "", and an absent id labels nothing.
                || (e.beneficiaryResidentId == "") != (e.beneficiaryResidentName == "")
                // A closed estate of a living man is a tampered save.
                || (e.closed && !Ended(catalog, s))
                // A named beneficiary must be in the population's lifecycle records.
                || (e.beneficiaryResidentId != ""
                    && (s.population == null || s.population.seasonalMonth == 0
                        || !s.population.lifecycle.records.Any(r => r.residentId == e.beneficiaryResidentId))))
            {
                throw new ArgumentException("Invalid estate");
            }
        }
        // Who the player can put his locker in the hands of: residents he
        // has met.
        private KnownResidentView[] EstateCandidates(CareerState s)
        {
            // Without a seeded population (seasonalMonth 0) or social data this returns an empty
            // list, which ApplyWill reports as nobody met yet.
            return s.population == null || s.population.seasonalMonth == 0 || s.social == null
                ? Array.Empty<KnownResidentView>()
                : KnowledgeRules.KnownViews(catalog.knowledge, catalog.personas, ApplyPopulationOverlay(catalog, s, PopulationRoster(catalog, s)), s.population.knowledge, s.locationId, "", s.social.relationships);
        }
        // "name|<resident id>" leaves the locker and money to a resident the
        // player knows; "clear" names nobody.
        private CommandResult ApplyWill(CareerState s, string argument)
        {
            // Clearing a will that names nobody is refused, so a successful clear always changes
            // the state.
            if (s.estate == null || !catalog.HasLifeRules)
            {
                return Result(CommandStatus.Invalid, "A will is not available for this career.");
            }
            CareerEstateState estate = s.estate;
            if (argument == "clear")
            {
                if (estate.beneficiaryResidentId == "")
                {
                    return Result(CommandStatus.Forbidden, "Nobody is named.");
                }
                estate.beneficiaryResidentId = "";
                estate.beneficiaryResidentName = "";
                estate.lastNotice = "Nobody is named. The institution would dispose of your locker.";
                return Result(CommandStatus.Applied, estate.lastNotice);
            }
            // "name|r12" splits into exactly two parts; an id containing another '|' gives more
            // parts and is rejected, as is an empty id or one longer than 160 characters.
            string[] parts = argument.Split('|');
            if (parts.Length != 2 || parts[0] != "name" || parts[1].Length == 0 || parts[1].Length > 160)
            {
                return Result(CommandStatus.Invalid, "Name somebody you know, or clear the will.");
            }
            KnownResidentView[] candidates = EstateCandidates(s);
            if (candidates.Length == 0)
            {
                return Result(CommandStatus.Forbidden, "You have not met anybody yet. Walk the rooms and talk to people first.");
            }
            // The resident must be among the known candidates at the moment of naming; the label
            // is stored with the id so later notices can still name him.
            KnownResidentView named = candidates.FirstOrDefault(v => v.id == parts[1]);
            if (named == null)
            {
                return Result(CommandStatus.Forbidden, "You can only leave your locker to somebody you know.");
            }
            // Naming the current beneficiary again is refused and leaves the notice unchanged.
            if (named.id == estate.beneficiaryResidentId)
            {
                return Result(CommandStatus.Forbidden, "Everything already goes to " + named.label + ".");
            }
            estate.beneficiaryResidentId = named.id;
            estate.beneficiaryResidentName = named.label;
            estate.lastNotice = "Saved. Your locker and money go to " + named.label + ".";
            return Result(CommandStatus.Applied, estate.lastNotice);
        }
        /// <summary>
        /// Accepts only an empty argument; the rule that only an ended, open estate may be closed
        /// is kept by EstateGate for CloseEstateCommand.
        /// </summary>
        private CommandResult ApplyCloseEstate(CareerState s, string argument)
        {
            if (argument != "")
            {
                return Result(CommandStatus.Invalid, "Closing the estate takes no argument.");
            }
            CareerEstateState estate = s.estate;
            estate.closed = true;
            if (Escaped(s))
            {
                // An escapee's estate is held for 150 days: closed on day 400, it is held until
                // day 550.
                string held = "Held until day " + (s.day + 150) + ", when " + s.name + " is presumed dead. ";
                estate.lastNotice = held + (estate.beneficiaryResidentName == ""
                    ? "Nobody was named, so then the institution disposes of everything."
                    : "Then everything goes to " + estate.beneficiaryResidentName + ".");
                return Result(CommandStatus.Applied, s.name + "'s record is closed. " + estate.lastNotice);
            }
            estate.lastNotice = estate.beneficiaryResidentName == ""
                ? "Nobody was named, so the institution disposed of everything."
                : "Everything went to " + estate.beneficiaryResidentName + ".";
            return Result(CommandStatus.Applied, s.name + "'s estate is closed. " + estate.lastNotice);
        }
        // `will` and `close-estate` exist only for a verified estate, and
        // `close-estate` only at a declared end.
        private CommandResult EstateGate(string kind)
        {
            if (state.estate == null || !catalog.HasLifeRules)
            {
                return kind == WillCommand || kind == CloseEstateCommand
                    ? Result(CommandStatus.Invalid, "The estate is not available for this career.")
                    : null;
            }
            // A closed estate blocks every command kind, close-estate included.
            if (state.estate.closed)
            {
                return Result(CommandStatus.Forbidden, "This estate is closed. Start a new life in this slot.");
            }
            bool ended = Ended(catalog, state);
            // Once the career has ended, close-estate is the only command left, and the refusal
            // says whether he escaped or died.
            if (ended && kind != CloseEstateCommand)
            {
                return Result(CommandStatus.Forbidden, Escaped(state)
                    ? state.name + " escaped. Close the record to start again."
                    : state.name + " died of old age. Close the estate to start again.");
            }
            if (!ended && kind == CloseEstateCommand)
            {
                return Result(CommandStatus.Forbidden, "Only an estate can be closed, and " + state.name + " is alive.");
            }
            return null;
        }
    }
}
