/*
 * Runs the career's turn loop on one CareerState: a view of loop status, the choices for the
 * current moment, and five loop commands (clock refresh, shift, next day, treatment, segregation
 * action). It also covers makeup purchases, officer attendance checks and organization actions.
 * Commands change the passed state in place and report through a CommandResult; the Result
 * outcomes Invalid and Forbidden are returned before any write in most guards. A shift moves
 * momentIndex forward until it reaches 5, which marks the day complete, and only then does
 * next-day raise the day and reset the moment to 0. The Validate methods throw instead of
 * returning a status.
 */
using System;
using System.Globalization;

namespace Bars.Gameplay
{
    public sealed partial class CareerSession
    {
        /// <summary>
        /// Returns null when the career has no loop. Otherwise it assembles a snapshot for display
        /// from the window, the loop, the catalog's rank and moment tables, and the officer
        /// attendance helpers.
        /// </summary>
        private CareerLoopView LoopView()
        {
            var loop = state.loop;
            if (loop == null) {
                return null;
            }
            // Computed once and reused: officers always show zero pulled work, and only officers
            // get attendance and roster lines. The roster line is left blank whenever any officer
            // excuse exists.
            bool officerCareer = OfficerCareer(state);
            string workExcuse = OfficerWorkExcuse(state);
            // Condition and workExcuse use the same precedence: a recovery hold wins over
            // segregation, which wins over vitals or the officer excuse. For example,
            // recoveryTurns 1 with segregationTurns 2 shows "Hospitalized" and the excuse
            // "hospital".
            return new CareerLoopView {
                roundId = state.window.roundId,
                acted = state.window.acted,
                recoveryTurns = loop.recoveryTurns,
                segregationTurns = loop.segregationTurns,
                segregationReleaseAtMillis = loop.segregationReleaseAtMillis,
                rank = catalog.shifts.Rank(
                    state.role,
                    catalog.LevelForXp(state.xp)),
                moment = state.momentIndex == 5
                    ? "Day complete"
                    : catalog.shifts.moments[state.momentIndex].title,
                condition = loop.recoveryTurns > 0
                    ? "Hospitalized"
                    : loop.segregationTurns > 0
                    ? "In segregation"
                    : ShiftRules.NormalizeVitals(
                    state.role,
                    state.health,
                    state.stamina,
                    state.discipline).condition,
                lastHeadline = loop.lastHeadline,
                lastNarrative = loop.lastNarrative,
                objectives = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(loop.objectives, o => o.Copy())),
                operations = loop.operations.Copy(),
                atPost = catalog.AtPost(state.assignmentId, state.locationId),
                missedWork = state.work.misses,
                workStreak = state.work.streak,
                workPulled = officerCareer ? 0 : state.work.pulled,
                workExcuse = loop.recoveryTurns > 0
                    ? "hospital"
                    : loop.segregationTurns > 0
                        ? "segregation"
                        : workExcuse,
                attendanceLine = officerCareer
                    ? OfficerAttendanceRules.Line(state.officerAttendance, state.day)
                    : "",
                rosterLine = officerCareer && workExcuse == ""
                    ? OfficerAttendanceRules.RosterLine(
                        state.worldId,
                        state.name,
                        state.day)
                    : ""
            };
        }

        /// <summary>
        /// Picks the event for this day, moment and room from the catalog. It also passes the
        /// current emergency event type and the environment's eventLead. The identity argument
        /// joins name and upper-cased role with a bar, so name "X" with role "Inmate" becomes
        /// "X|INMATE".
        /// </summary>
        private PrisonEvent CurrentEvent(
            CareerState s,
            GameplayEnvironment environment)
        {
            // The same Room lookup feeds name, type and short name, so all three describe the
            // player's current location.
            var room = catalog.Room(s.locationId);
            return EventRules.For(
                catalog.events,
                s.day,
                s.momentIndex,
                room.name,
                s.name + "|" + s.role.ToUpperInvariant(),
                room.type,
                room.shortName,
                s.loop.operations.eventType,
                environment.eventLead);
        }

        /// <summary>
        /// Lists the actions the player may take at the current moment for the given time.
        /// </summary>
        public ShiftAction[] Choices(
            CareerCommandTime time)
        {
            // These are the hold conditions under which the shift branch of ApplyLoop refuses
            // before it checks the key. In those cases the client gets an empty list rather than
            // choices that would be rejected.
            if (state.loop == null || state.momentIndex == 5
                || state.loop.recoveryTurns > 0
                || state.loop.segregationTurns > 0
                || PendingMeal(state) != null) {
                return Array.Empty<ShiftAction>();
            }
            // Built the same way as in the shift branch, so the listed actions see the same
            // weather, month and current event that resolution uses for the same time.
            var environment = EnvironmentFor(WeatherFor(time), time.denverMonth);
            return ShiftRules.Actions(
                catalog.shifts,
                catalog,
                state.role,
                state.momentIndex,
                state.day,
                state.assignmentId,
                ShiftRules.NormalizeVitals(
                    state.role,
                    state.health,
                    state.stamina,
                    state.discipline),
                state.loop.objectives,
                state.loop.metrics,
                catalog.events,
                CurrentEvent(state, environment),
                environment);
        }

        /// <summary>
        /// Dispatches one loop command by kind. An unknown kind or a career with no loop returns
        /// Invalid with no change. Every accepted kind needs a clock. The final segregation branch
        /// is reached only when kind is "segregation", because the earlier branches each return.
        /// </summary>
        private CommandResult ApplyLoop(
            CareerState s,
            string id,
            string kind,
            string argument,
            CareerCommandTime time)
        {
            if (s.loop == null ||
                !System.Linq.Enumerable.Contains(
                    new[]
                    {
                        "refresh-clock",
                        "shift",
                        "next-day",
                        "treatment",
                        "segregation"
                    },
                    kind)) {
                return Result(
                    CommandStatus.Invalid,
                    "This command is not implemented. No career state changed.");
            }
            // Checked before any branch, so even a timer refresh is refused without a clock.
            if (time == null) {
                return Result(
                    CommandStatus.Invalid,
                    "This action requires an authority clock.");
            }
            var loop = s.loop;
            // Rolls the action window forward and settles the segregation timer. It returns
            // Duplicate only when neither the round nor the timer changed.
            if (kind == "refresh-clock") {
                if (argument != "") {
                    return Result(
                        CommandStatus.Invalid,
                        "Timer refresh takes no argument.");
                }
                // The rolled window is stored before the change test, so it is kept even when the
                // result is Duplicate.
                var priorWindow = FixedClock.RollForward(
                    s.window,
                    time.now);
                var changed = priorWindow.roundId != s.window.roundId;
                s.window = priorWindow;
                var releaseNotice = "";
                // Any client may initialize a missing clock; repeated refreshes
                // before it matures can never rewrite or extend the release.
                if (loop.segregationTurns > 0
                    && loop.segregationReleaseAtMillis == 0L) {
                    // A checked add throws OverflowException instead of wrapping to a past time
                    // that would release at once.
                    loop.segregationReleaseAtMillis = checked(
                        time.now + SegregationDuration);
                    changed = true;
                }
                else if (loop.segregationTurns > 0
                    && time.now >= loop.segregationReleaseAtMillis) {
                    // The release fires once now reaches the stored time, using >=, so a release
                    // at 1,000,000 ms with now at 1,000,000 ms goes through. A blank return
                    // location falls back to the north housing lower tier.
                    s.locationId = loop.segregationReturnLocationId == ""
                        ? "north-housing-lower-tier"
                        : loop.segregationReturnLocationId;
                    // The three fields are cleared together, so the next refresh sees no term and
                    // cannot release twice.
                    loop.segregationTurns = 0;
                    loop.segregationReleaseAtMillis = 0L;
                    loop.segregationReturnLocationId = "";
                    changed = true;

                    // A release counts as a world action, the same as treatment and segregation
                    // choices.
                    AdvanceWorldAction(s);
                    // Minutes come from integer division of SegregationDuration by 60,000. For
                    // example, 1,800,000 ms prints as "30".
                    releaseNotice = "The "
                        + (SegregationDuration / 60_000L).ToString(CultureInfo.InvariantCulture)
                        + "-minute segregation lock ran out. Staff walked you back to "
                        + catalog.Room(s.locationId).shortName
                        + "; the discipline and the time stay on your record.";
                }
                if (!changed) {
                    return Result(
                        CommandStatus.Duplicate,
                        "No timer boundary has been crossed.");
                }
                // Records the room the player now stands in, which after a release is the return
                // room.
                Discover(s);
                return Result(
                    CommandStatus.Applied,
                    releaseNotice != ""
                        ? releaseNotice
                        : "Timers refreshed. No shift, XP or pay was awarded.");
            }
            // The guards run in order: pending meal, then a completed day or a hold, then a key
            // that is not in the catalog for this role and moment. Only after all three does
            // MarkActed spend the major action, so a rejected choice leaves the window untouched.
            if (kind == "shift") {
                if (PendingMeal(s) != null) {
                    return Result(
                        CommandStatus.Forbidden,
                        "Complete the scheduled meal before resolving this moment.");
                }
                if (s.momentIndex == 5 || loop.recoveryTurns > 0
                    || loop.segregationTurns > 0) {
                    return Result(
                        CommandStatus.Forbidden,
                        "The day is complete or your medical/restricted-housing hold requires its own actions.");
                }
                if (!System.Linq.Enumerable.Any(catalog.shifts.actions,
                        a => a.role == s.role && a.moment == s.momentIndex && a.key == argument)) {
                    return Result(CommandStatus.Invalid, "That choice is not part of this moment.");
                }
                // The command id and the client's expected round go to MarkActed. Any status other
                // than Applied returns Forbidden before s.window or anything else is written.
                var outcome = FixedClock.MarkActed(
                    s.window,
                    time.now,
                    id,
                    time.expectedRound);
                if (outcome.status != ActStatus.Applied) {
                    return Result(CommandStatus.Forbidden, "The action window changed or its major action was already used. Refresh the career.");
                }
                s.window = outcome.state;
                // The environment and today's event are taken once and shared by Resolve, Memory
                // and the emergency step below.
                var environment = EnvironmentFor(WeatherFor(time), time.denverMonth);
                var today = CurrentEvent(s, environment);
                // Resolve receives every value it may change: meters, progress, vitals, objectives
                // and metrics. The lines that follow copy each returned value back into the state.
                var result = ShiftRules.Resolve(catalog.shifts, catalog, s.role, s.momentIndex, s.day, s.assignmentId, argument,
                    s.meters, new ShiftProgress { xp = s.xp, commissaryCredits = s.credits, decisions = s.actionsTaken },
                    ShiftRules.NormalizeVitals(s.role, s.health, s.stamina, s.discipline),
                    loop.objectives, loop.metrics, catalog.events, today, environment);
                s.meters = result.stats;
                s.xp = result.progress.xp;
                s.credits = result.progress.commissaryCredits;
                s.actionsTaken = result.progress.decisions;
                s.health = result.vitals.health;
                s.stamina = result.vitals.stamina;
                s.discipline = result.vitals.discipline;
                loop.objectives = result.objectives;
                loop.metrics = result.metrics;
                loop.lastHeadline = result.headline;
                loop.lastNarrative = result.narrative;
                // Captured before Stabilize raises health, so the headline, narrative and fee text
                // later still know that health hit zero. The fee is only the figure shown in the
                // message: min(25, credits) after Resolve, so 10 credits shows 10 and 40 shows 25.
                var medicalFallenHere = s.health == 0;
                var medicalFee = medicalFallenHere ? Math.Min(25, s.credits) : 0;
                // The review text is replaced by Stabilize's notice when the player collapsed.
                var review = ShiftRules.Memory(catalog.shifts, catalog, s.momentIndex, s.day, s.assignmentId, result.headline, today);
                if (s.health == 0) {
                    // Stabilize receives location, visit count and recovery turns, and hands back
                    // all of them along with vitals and credits. The credits written back come
                    // from its result.
                    var careful = MedicalRules.Stabilize(new MedicalWorld {
                        locationId = s.locationId,
                        hospitalVisits = loop.hospitalVisits,
                        recoveryTurns = loop.recoveryTurns
                    }, s.role, s.meters, result.progress, result.vitals, review);
                    s.locationId = careful.world.locationId;
                    loop.hospitalVisits = careful.world.hospitalVisits;
                    loop.recoveryTurns = careful.world.recoveryTurns;
                    s.health = careful.vitals.health;
                    s.stamina = careful.vitals.stamina;
                    s.discipline = careful.vitals.discipline;
                    s.credits = careful.progress.commissaryCredits;
                    review = careful.notice;
                }

                // The old operations are kept so StatusNotice can compare before with after. The
                // source room is read after any medical move, so relocation starts from the
                // hospital room when the player collapsed.
                var beforeEmergency = loop.operations;
                var sourceRoom = catalog.Room(s.locationId);
                loop.operations = EmergencyRules.AfterTurn(
                    catalog.events,
                    beforeEmergency,
                    today.eventType);
                var emergencyNews = EmergencyRules.StatusNotice(
                    beforeEmergency,
                    loop.operations,
                    sourceRoom);
                // The player's location may change again here, so the medical message later names
                // the room where they end up.
                s.locationId = EmergencyRules.RelocatedRoom(
                    loop.operations,
                    sourceRoom);
                // A collapse overrides both headline and narrative. During an active emergency the
                // narrative becomes review plus emergency news. Otherwise the narrative from
                // Resolve stands and the review text is not used.
                if (medicalFallenHere) {
                    loop.lastHeadline = "Medical emergency";
                    loop.lastNarrative = EmergencyRules.ComposeNotice(
                        review,
                        emergencyNews);
                }
                else if (loop.operations.Active) {
                    loop.lastNarrative = EmergencyRules.ComposeNotice(
                        review,
                        emergencyNews);
                }
                // Attendance is settled only on moment 1, before the increment, so once per day.
                // It is skipped entirely for an officer whose attendance record has ended. At-post
                // is judged from the location after any hospital or emergency move.
                if (s.momentIndex == 1
                    && !OfficerNoLongerEmployed(s)) {
                    // A hold or an officer excuse marks the miss as caused by the player's
                    // condition when it goes to WorkRules.
                    var missedByCondition = loop.recoveryTurns > 0
                        || loop.segregationTurns > 0
                        || OfficerExcuse(s) != null;
                    var attendance = WorkRules.Resolve(
                        catalog,
                        s.work,
                        s.day,
                        catalog.AtPost(s.assignmentId, s.locationId),
                        missedByCondition);
                    s.work = attendance.record;
                    // For officers the ordinary consequence is set aside and only the attendance
                    // ladder records the no-show. Discipline, assignment and segregation are left
                    // alone.
                    if (attendance.consequence != null && OfficerCareer(s)) {
                        Hear(
                            "count_buzzer",
                            InstitutionHaptics.MissedWork,
                            false);
                        loop.lastNarrative = loop.lastNarrative + " "
                            + OfficerMissedShift(s);
                    }
                    else if (attendance.consequence != null) {
                        var missed = attendance.consequence;
                        Hear(
                            "count_buzzer",
                            InstitutionHaptics.MissedWork,
                            false);
                        // Discipline is capped at 10, so 9 with a delta of 3 becomes 10.
                        s.discipline = Math.Min(
                            10,
                            s.discipline + missed.disciplineDelta);
                        if (missed.pullAssignment) {
                            s.assignmentId = catalog.DefaultAssignment(s.role);
                        }
                        // Only the Inmate role can be sent to segregation this way. The term is at
                        // least 2 turns and the release time is set from now, overriding any
                        // earlier release time.
                        if (missed.segregationMinutes > 0 && s.role == "Inmate") {
                            loop.segregationTurns = Math.Max(
                                2,
                                loop.segregationTurns);
                            loop.segregationReleaseAtMillis = checked(
                                time.now + SegregationDuration);
                        }
                        loop.lastNarrative = loop.lastNarrative + " "
                            + missed.notice;
                    }
                }
                // Advanced after every other step of the moment, so the earlier steps see the
                // moment that was just played. Reaching 5 closes the day for Choices and shift.
                s.momentIndex++;
                Discover(s);
                // Each side system runs only when its state exists. Family and appointment turns
                // write to state without adding text to this message.
                if (s.family != null) {
                    FamilyTurn(s);
                }
                if (s.appointments != null) {
                    AppointmentTurn(s);
                }
                var legalNews = s.sideHustles != null
                    ? SideHustleTurn(s, time.now)
                    : "";
                var debtNews = s.favour != null
                    ? LoanTurn(s)
                    : "";
                // The XP and credit figures are the chosen action's impact rewards, not the
                // difference in the player's totals. Optional news pieces are added only when
                // non-empty.
                return Result(
                    CommandStatus.Applied,
                    result.headline + " XP +" + result.action.impact.xpReward
                    + "; credits +" + result.action.impact.payReward + "."
                    + (legalNews == "" ? "" : " " + legalNews)
                    + (debtNews == "" ? "" : " " + debtNews)
                    + (medicalFallenHere
                        ? " Medical fee -" + medicalFee.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + ". Health reached zero: transferred to "
                        + catalog.Room(s.locationId).shortName
                        + ". Complete two treatment actions before leaving."
                        : "")
                    + (emergencyNews == "" ? "" : " " + emergencyNews));
            }
            if (kind == "next-day") {
                // Needs no argument and a completed day. Day 1,000,000 is the last one. All three
                // cases share one message.
                if (argument != "" || s.momentIndex != 5 || s.day == 1000000) {
                    return Result(CommandStatus.Forbidden, "Finish this day's moments before starting the next day.");
                }
                // The officer's ED leg resolves against the day being closed out,
                // with that day's own forecast still standing.
                var officerCamp = OfficerDayTurn(s, WeatherFor(time));
                // Everything below runs against the new day number, with the moment reset to 0.
                // The action window is not touched.
                s.day++;
                s.momentIndex = 0;
                if (s.family != null) {
                    // Letters written during the day land at turnover.
                    FamilyTurn(s);
                }
                if (s.appointments != null) {
                    AppointmentTurn(s);
                }
                var dialNews = s.sideHustles != null
                    ? SideHustleTurn(s, time.now)
                    : "";
                var debtNews = s.favour != null
                    ? LoanTurn(s)
                    : "";

                // Crew turns receive the command id, and the crew turn also receives the clock;
                // the other side turns take only state.
                var crewNews = s.crew != null ? CrewDayTurn(s, id, time) : "";
                var crewCommandNews = s.crewCommand != null
                    ? CrewCommandDayTurn(s, id)
                    : "";
                var kinNews = s.kinship != null
                    ? KinshipDayTurn(s)
                    : "";
                var bornNews = s.pregnancy != null
                    ? PregnancyDayTurn(s)
                    : "";
                var craftNews = s.hobbyCraft != null
                    ? HobbyCraftDayTurn(s)
                    : "";
                // Runs for every career. The temperature is null when there is no weather.
                var coatNews = CoatDayTurn(s, WeatherFor(time)?.temperatureF);
                var intoxicantNews = s.intoxicants != null
                    ? IntoxicantDayTurn(s, id)
                    : "";
                var staffConductNews = s.staffConduct != null
                    ? StaffConductDayTurn(s)
                    : "";

                var chartNews = "";
                if (s.chart != null) {
                    // A decree from the chart, or a lockup from cohabitation, is returned at once.
                    // The turns above stay applied, and the recovery, meter, meal and objective
                    // steps below are skipped.
                    var decree = ChartNextDay(s, out chartNews);
                    if (decree != null) {
                        return decree;
                    }
                }

                if (s.cell != null) {
                    var lockup = AdvanceCohabitation(s);
                    if (lockup != null) {
                        return lockup;
                    }
                }
                else {
                    // Careers without a cell record recover through WorldRules with the fixed
                    // arguments 8 and 100.
                    var recovered = WorldRules.Recover(
                        s.role,
                        new CareerVitals {
                            health = s.health,
                            stamina = s.stamina,
                            discipline = s.discipline
                        },
                        8,
                        100);
                    s.health = recovered.health;
                    s.stamina = recovered.stamina;
                    s.discipline = recovered.discipline;
                }
                // Heat falls by 2 with a floor of 0, so 1 becomes 0. Resolve rises by 1 up to 99.
                s.meters.heat = Math.Max(0, s.meters.heat - 2);
                s.meters.resolve = Math.Min(99, s.meters.resolve + 1);
                if (s.routine != null) {
                    // The day's completed meals are added to the running total with overflow
                    // checking, then cleared and restamped with the new day.
                    s.routine.priorMealCount =
                        checked(s.routine.priorMealCount
                            + s.routine.completedMeals.Length);
                    s.routine.completedMeals = Array.Empty<string>();
                    s.routine.mealDay = s.day;
                }
                // Objectives are regenerated for the new day and the metrics restart, carrying
                // only the day.
                loop.objectives = ShiftRules.DailyObjectives(catalog.shifts, s.role, s.day);
                loop.metrics = new ObjectiveMetrics { day = s.day };
                return Result(
                    CommandStatus.Applied,
                    "Day " + s.day + " begins. "
                    + (officerCamp == "" ? "" : officerCamp + " ")
                    + (dialNews == "" ? "" : dialNews + " ")
                    + (debtNews == "" ? "" : debtNews + " ")
                    + (crewNews == "" ? "" : crewNews + " ")
                    + (crewCommandNews == "" ? "" : crewCommandNews + " ")
                    + (kinNews == "" ? "" : kinNews + " ")
                    + (bornNews == "" ? "" : bornNews + " ")
                    + (craftNews == "" ? "" : craftNews + " ")
                    + (coatNews == "" ? "" : coatNews + " ")
                    + (intoxicantNews == "" ? "" : intoxicantNews + " ")
                    + (staffConductNews == "" ? "" : staffConductNews + " ")
                    + (chartNews == "" ? "" : chartNews + " ")
                    + "Daily objectives renewed; the major-action clock was not reset.");
            }
            if (kind == "treatment") {
                // Treatment is allowed in the hospital room, or at the emergency staging area only
                // while operations relocate everyone.
                if (argument != ""
                    || (s.locationId != HospitalRoom
                        && (s.locationId != "movement-emergency-staging"
                            || !loop.operations.relocateAll))) {
                    return Result(
                        CommandStatus.Forbidden,
                        "Request treatment at Observation Bay or an authorized emergency medical staging area.");
                }
                if (loop.recoveryTurns <= 0) {
                    return Result(
                        CommandStatus.Forbidden,
                        "You are not under a medical observation hold.");
                }
                // Each treatment removes one recovery turn. The one that ends the hold heals more
                // (+18 health, +12 stamina against +14 and +10). From 2 turns at health 0, health
                // goes to 14 and then to 32, each capped at 100.
                loop.recoveryTurns = Math.Max(0, loop.recoveryTurns - 1);
                s.health = Math.Min(100, s.health + (loop.recoveryTurns == 0 ? 18 : 14));
                s.stamina = Math.Min(100, s.stamina + (loop.recoveryTurns == 0 ? 12 : 10));
                // Discipline drops by 1, never below 0, and the treatment counts as a decision and
                // a world action.
                s.discipline = Math.Max(0, s.discipline - 1);
                s.actionsTaken = checked(s.actionsTaken + 1);
                AdvanceWorldAction(s);
                return Result(
                    CommandStatus.Applied,
                    loop.recoveryTurns == 0
                        ? "Medical cleared the observation hold. Treatment remains on your record."
                        : "Medical stabilized you. One treatment action remains before discharge.");
            }

            // Reached only for kind "segregation". Only an Inmate currently serving a term may
            // act.
            if (s.role != "Inmate" || loop.segregationTurns <= 0) {
                return Result(CommandStatus.Forbidden, "You are not serving a segregation term.");
            }
            // Unknown arguments map to null and are refused before any state changes.
            string choice = argument == "cell-pushups"
                ? "Cell push-ups"
                : argument == "eat-tray"
                ? "Eat the tray"
                : argument == "sleep"
                ? "Sleep"
                : null;
            if (choice == null) {
                return Result(CommandStatus.Forbidden, "Choose an available segregation action.");
            }

            // Minutes left until release, rounded up. 60,001 ms left gives 2, and a release at or
            // before now gives 0. It is computed before any change so the message reflects the
            // lock as it stands.
            var remaining = (Math.Max(0L, loop.segregationReleaseAtMillis - time.now) + 59_999L) / 60_000L;
            // The floor of 1 means these actions never end the term. Only the timer release in
            // refresh-clock clears it.
            loop.segregationTurns = Math.Max(1, loop.segregationTurns - 1);
            // Morale changes by +1 for push-ups, -2 for the tray and +2 for sleep. Irritation
            // changes by +2, +3 and -2. Both are held between 0 and 100.
            loop.segregationMorale = Math.Max(
                0,
                Math.Min(
                    100,
                    loop.segregationMorale
                    + (argument == "cell-pushups" ? 1 : argument == "eat-tray" ? -2 : 2)));
            loop.segregationIrritation = Math.Max(
                0,
                Math.Min(
                    100,
                    loop.segregationIrritation
                    + (argument == "cell-pushups" ? 2 : argument == "eat-tray" ? 3 : -2)));
            // The tray heals 5 and sleep heals 3, up to 100. Stamina gains 24 from sleep and 10
            // from the tray and loses 8 from push-ups, held between 0 and 100.
            s.health = Math.Min(100,
                s.health + (argument == "eat-tray" ? 5 : argument == "sleep" ? 3 : 0));
            s.stamina = Math.Max(
                0,
                Math.Min(
                    100,
                    s.stamina
                    + (argument == "sleep" ? 24 : argument == "eat-tray" ? 10 : -8)));
            if (argument == "cell-pushups") s.meters.resolve = Math.Min(99, s.meters.resolve + 1);
            if (argument == "sleep") s.meters.purpose = Math.Min(99, s.meters.purpose + 1);
            // Push-ups earn 5 XP and the other choices earn 2, with overflow checking. Each choice
            // also counts as a decision and a world action.
            s.xp = checked(s.xp + (argument == "cell-pushups" ? 5 : 2));
            s.actionsTaken = checked(s.actionsTaken + 1);
            AdvanceWorldAction(s);
            return Result(
                CommandStatus.Applied,
                remaining > 0
                    ? choice + " filled this segregation turn. A meal tray came through the slot, the range stayed locked, and the door does not open for another "
                      + remaining.ToString(System.Globalization.CultureInfo.InvariantCulture)
                      + " minute" + (remaining == 1 ? "" : "s") + "."
                    : choice + " filled this segregation turn. The lock has run out; staff walk you back to the unit as soon as the range moves.");
        }

        /// <summary>
        /// Adds the current location to the discovered rooms at most once. Repeat calls leave the
        /// same set of rooms.
        /// </summary>
        private static void Discover(CareerState s)
        {
            s.discoveredRooms = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Concat(s.discoveredRooms, new[] { s.locationId })));
        }

        private static CareerMakeupState CreateMakeup()
        {
            return new CareerMakeupState();
        }

        /// <summary>
        /// Throws UnsupportedSaveVersionException when the catalog lacks cosmetic rules or the save
        /// has no makeup state. It throws ArgumentException for a bad ledger: null, more entries
        /// than products, an unknown product, or an ordinal duplicate. A non-empty ledger is also
        /// rejected when the role or the sex, compared ignoring case, differs from the cosmetics
        /// rule's. An empty ledger passes for any role.
        /// </summary>
        private static void ValidateMakeup(
            GameplayCatalog c,
            CareerState s)
        {
            var makeup = s.makeup;
            if (!c.HasCosmeticRules || makeup == null) {
                throw new UnsupportedSaveVersionException();
            }
            if (makeup.owned == null
                || makeup.owned.Length > c.cosmetics.products.Length
                || System.Linq.Enumerable.Any(makeup.owned,
                    id => c.cosmetics.Product(id) == null)
                || System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(makeup.owned, StringComparer.Ordinal))
                    != makeup.owned.Length
                || (makeup.owned.Length != 0
                    && (s.role != c.cosmetics.who.role
                        || !string.Equals(
                            s.character.sex,
                            c.cosmetics.who.sex,
                            StringComparison.OrdinalIgnoreCase)))) {
                throw new System.ArgumentException("Invalid makeup ledger");
            }
        }

        /// <summary>
        /// Null when makeup does not apply. The shelf is open exactly when Refusal returns null,
        /// and the owned list is a cloned array, so changing the view does not touch the save's
        /// array.
        /// </summary>
        private CareerMakeupView MakeupView()
        {
            if (state.makeup == null || !catalog.HasCosmeticRules) {
                return null;
            }
            string refusal = MakeupRules.Refusal(
                catalog.cosmetics,
                state.character.sex,
                state.role,
                state.day);
            return new CareerMakeupView {
                shelf = refusal == null,
                refusal = refusal ?? "",
                owned = (string[])state.makeup.owned.Clone()
            };
        }

        /// <summary>
        /// Checks run in order: makeup support, a known product, the shelf refusal, a segregation
        /// lock, and a commissary discipline restriction. Purchase then returns Invalid for an
        /// unknown product, Forbidden for other refusals, or the new credits and owned list.
        /// </summary>
        private CommandResult ApplyMakeup(
            CareerState s,
            string argument)
        {
            if (!catalog.HasCosmeticRules || s.makeup == null
                || s.person == null) {
                return Result(
                    CommandStatus.Invalid,
                    "Makeup is not sold to this career.");
            }
            if (catalog.cosmetics.Product(argument) == null) {
                return Result(
                    CommandStatus.Invalid,
                    "That makeup is not sold here.");
            }
            string shelf = MakeupRules.Refusal(
                catalog.cosmetics,
                s.character.sex,
                s.role,
                s.day);
            if (shelf != null) {
                return Result(CommandStatus.Forbidden, shelf);
            }
            if (s.loop.segregationTurns > 0) {
                return Result(
                    CommandStatus.Forbidden,
                    "Ordinary locker and meal choices are unavailable during the restricted-housing lock.");
            }
            var access = DisciplineRules.RestrictionReason(
                s.person.discipline,
                "COMMISSARY",
                s.day);
            if (access != null) {
                return Result(CommandStatus.Forbidden, access);
            }
            var purchase = MakeupRules.Purchase(
                catalog.cosmetics,
                argument,
                s.credits,
                s.makeup.owned);
            if (purchase.refused) {
                return Result(
                    purchase.unknownProduct
                        ? CommandStatus.Invalid
                        : CommandStatus.Forbidden,
                    purchase.message);
            }
            // Credits and ownership are written only together, after a purchase that was not
            // refused.
            s.credits = purchase.credits;
            s.makeup.owned = purchase.owned;
            return Result(CommandStatus.Applied, purchase.message);
        }

        private static bool OfficerCareer(CareerState s)
        {
            // An ordinal, case-sensitive match, so only the exact role "Officer" counts.
            return s.role == "Officer";
        }

        /// <summary>
        /// A non-officer must have nothing on file after normalizing. An officer's record must be
        /// valid for the current day. A career already DISCHARGED or JOB_ABANDONED must match the
        /// record's ended value exactly.
        /// </summary>
        private static void ValidateOfficerAttendance(CareerState s)
        {
            var attendance = OfficerAttendanceRules.Normalize(
                s.officerAttendance);
            if (!OfficerCareer(s)) {
                if (!OfficerAttendanceRules.NothingOnFile(attendance)) {
                    throw new System.ArgumentException(
                        "An inmate's career holds no officer attendance record");
                }
                return;
            }
            if (!OfficerAttendanceRules.Valid(attendance, s.day)) {
                throw new System.ArgumentException(
                    "Invalid officer attendance record");
            }
            // The discharge/abandon statuses the career records must be what
            // the attendance ledger says.
            var careerStatus = s.longHorizon?.goals?.careerStatus;
            if (careerStatus == "DISCHARGED"
                || careerStatus == "JOB_ABANDONED") {
                if (attendance.ended != careerStatus) {
                    throw new System.ArgumentException(
                        "A career closed by the attendance ladder must carry the ladder's end");
                }
            }
        }

        /// <summary>
        /// Null for non-officers. Otherwise it asks the attendance rules for the day's excuse from
        /// the normalized record.
        /// </summary>
        private static string OfficerExcuse(CareerState s)
        {
            if (!OfficerCareer(s)) {
                return null;
            }
            return OfficerAttendanceRules.Excuse(
                OfficerAttendanceRules.Normalize(s.officerAttendance),
                s.worldId,
                s.name,
                s.day);
        }

        /// <summary>
        /// True only for an officer whose normalized record has a non-empty end.
        /// </summary>
        private static bool OfficerNoLongerEmployed(CareerState s)
        {
            return OfficerCareer(s)
                && OfficerAttendanceRules.Normalize(s.officerAttendance).ended != "";
        }

        // A shift the officer never reported: the ordinary missed-work consequence
        // steps aside for the attendance ladder (no pull, no restricted housing,
        // no record keeping), and any review it triggers is folded back in here.
        private static string OfficerMissedShift(CareerState s)
        {
            // Records a no-call no-show for today with 0 as the last argument. The career is
            // closed only when the incident was recorded and left the record ended.
            var action = OfficerAttendanceRules.Incident(
                s.officerAttendance,
                "NO_CALL_NO_SHOW",
                s.day,
                0);
            s.officerAttendance = action.state;
            if (action.recorded && action.state.ended != "") {
                EndOfficerCareer(s, action.state.ended);
            }
            return action.notice;
        }

        /// <summary>
        /// Settles an officer's day from whether today appears in the attended work days. The
        /// weather tier falls back to "SEASONAL" when there is no usable classification, and the
        /// alert count falls back to 0. The career ends only when this turn moves the record from
        /// not ended to ended. It returns text only when a tardy incident was recorded.
        /// </summary>
        private static string OfficerDayTurn(CareerState s, CareerWeather weather)
        {
            if (!OfficerCareer(s)) {
                return "";
            }
            var prior = OfficerAttendanceRules.Normalize(
                s.officerAttendance);
            var drove = System.Linq.Enumerable.Contains(
                WorkRules.Normalize(s.work).attended,
                s.day);
            var tier = string.IsNullOrWhiteSpace(weather?.classification)
                ? "SEASONAL"
                : weather.classification;
            var turn = OfficerAttendanceRules.DayTurn(
                prior,
                drove,
                false,
                tier,
                weather?.alerts?.Length ?? 0,
                s.day);
            s.officerAttendance = turn.state;
            if (prior.ended == "" && turn.state.ended != "") {
                EndOfficerCareer(s, turn.state.ended);
            }
            if (turn.tardy == null || !turn.tardy.recorded) {
                return "";
            }
            return turn.drive.notice + " " + turn.tardy.notice;
        }

        /// <summary>
        /// Only an ACTIVE career is closed, so the first end wins and a missing goals record is
        /// left alone. The current round is stamped as the moment of the end.
        /// </summary>
        private static void EndOfficerCareer(CareerState s, string end)
        {
            var goals = s.longHorizon?.goals;
            if (goals == null
                || goals.careerStatus != "ACTIVE") {
                return;
            }
            goals.careerStatus = end;
            goals.hasAchievedAtMoment = true;
            goals.achievedAtMoment = s.window.roundId;
        }

        /// <summary>
        /// Empty for non-officers. "no longer employed" takes precedence over any daily excuse.
        /// </summary>
        private static string OfficerWorkExcuse(CareerState s)
        {
            if (!OfficerCareer(s)) {
                return "";
            }
            if (OfficerNoLongerEmployed(s)) {
                return "no longer employed";
            }
            return OfficerExcuse(s) ?? "";
        }

        /// <summary>
        /// The population roster with the career's overlay applied on top.
        /// </summary>
        internal static OfflinePopulationResident[] OrganizationRoster(
            GameplayCatalog c,
            CareerState s)
        {
            return ApplyPopulationOverlay(c, s, PopulationRoster(c, s));
        }

        internal static ConflictResident[] OrganizationPopulation(
            GameplayCatalog c,
            CareerState s)
        {
            return Conflict(OrganizationRoster(c, s));
        }

        internal static ConflictWorld OrganizationWorld(CareerState s)
        {
            return PersonWorld(s);
        }

        /// <summary>
        /// Keeps only id, display name, role and location for each resident, in roster order.
        /// </summary>
        private static ConflictResident[] Conflict(OfflinePopulationResident[] roster)
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(roster,
                r => new ConflictResident {
                    id = r.id,
                    displayName = r.displayName,
                    role = r.role,
                    locationId = r.locationId
                }));
        }

        /// <summary>
        /// The level from the first knowledge entry for that resident, or 0 when none exists.
        /// </summary>
        private static int KnownLevel(CareerState s, string residentId)
        {
            return System.Linq.Enumerable.FirstOrDefault(
                s.population.knowledge,
                k => k.residentId == residentId)?.level ?? 0;
        }

        /// <summary>
        /// Parses "verb" or "verb|detail", checks emergency room limits, and runs OrganizationRules
        /// on a snapshot of the person's world. It writes results back only after every check
        /// passes, so a refusal anywhere leaves the career unchanged.
        /// </summary>
        private CommandResult ApplyOrganization(
            CareerState s,
            string argument)
        {
            if (!catalog.HasOrganizationRules || s.person == null) {
                return Result(
                    CommandStatus.Invalid,
                    "Organizations are not available for this career.");
            }
            if (s.population.seasonalMonth == 0) {
                return Result(
                    CommandStatus.Invalid,
                    "Organizations require initialized offline authority.");
            }
            var request = argument ?? "";
            if (request.Length > MaxOrganizationArgument) {
                return Result(
                    CommandStatus.Invalid,
                    "That organization request is too long.");
            }
            // Only the first bar splits verb from detail. "create|" yields an empty group name,
            // while join, recruit and clash refuse any detail.
            var separator = request.IndexOf('|');
            var verb = separator < 0 ? request : request.Substring(0, separator);
            var detail = separator < 0 ? null : request.Substring(separator + 1);
            var groupName = "";
            var promoteId = "";
            var targetId = "";
            var reason = "";
            var reward = 0;
            switch (verb) {
            case "join":
            case "recruit":
            case "clash":
                if (detail != null) {
                    return Result(
                        CommandStatus.Invalid,
                        "Choose an organization action.");
                }
                break;
            case "create":
                if (detail == null) {
                    return Result(
                        CommandStatus.Invalid,
                        "Name the group you are creating.");
                }
                groupName = detail;
                break;
            case "promote":
                if (string.IsNullOrEmpty(detail)) {
                    return Result(
                        CommandStatus.Invalid,
                        "Choose a current member to promote.");
                }
                promoteId = detail;
                break;
            case "green-light":
                // The detail splits into at most three parts, so the reason may itself contain
                // bars. The reward must be plain digits with no sign or spaces and appear in
                // GreenLightRewards. For "green-light|r1|50|a|b", the target is "r1", the reward
                // is 50 if listed, and the reason is "a|b".
                var parts = detail == null
                    ? null
                    : detail.Split(new[] { '|' }, 3);
                if (parts == null || parts.Length != 3
                    || !int.TryParse(
                        parts[1],
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out reward)
                    || !System.Linq.Enumerable.Contains(GreenLightRewards, reward)) {
                    return Result(
                        CommandStatus.Invalid,
                        "Choose a target, one of the Green Light rewards and a reason.");
                }
                targetId = parts[0];
                reason = parts[2];
                break;
            default:
                return Result(
                    CommandStatus.Invalid,
                    "Choose an organization action.");
            }
            // Checked after parsing and before resolution, so a malformed request is reported as
            // Invalid even during an emergency.
            if (!EmergencyRules.RoomActionsAllowed(
                    s.loop.operations,
                    catalog.Room(s.locationId))) {
                return Result(
                    CommandStatus.Forbidden,
                    "Organization actions are restricted during the active institution response.");
            }
            // A green light may name an inmate only when the knowledge record
            // says they have met you.
            if (verb == "green-light" && KnownLevel(s, targetId) < 2) {
                // The request still goes ahead with an empty target, and OrganizationRules decides
                // what that means.
                targetId = "";
            }
            var before = PersonWorld(s);
            var outcome = OrganizationRules.Resolve(
                catalog,
                catalog.organization,
                catalog.conflict,
                verb,
                before,
                s.role,
                s.meters,
                new ShiftProgress { xp = s.xp, commissaryCredits = s.credits, decisions = s.actionsTaken },
                ShiftRules.NormalizeVitals(s.role, s.health, s.stamina, s.discipline),
                OrganizationPopulation(catalog, s),
                groupName,
                promoteId,
                targetId,
                reward,
                reason);
            var after = outcome.world;
            // Success is recognised by the action sequence rising by exactly one. Anything else
            // returns the rules' notice with nothing written.
            if (after.actionSequence != before.actionSequence + 1) {
                return Result(CommandStatus.Forbidden, outcome.notice);
            }
            // The roster and ledger caps are checked against the result, before anything is
            // written.
            if (after.crew.members.Length > 200
                || after.crew.memberRanks.Length > 200) {
                return Result(
                    CommandStatus.Forbidden,
                    "The organization roster is full. Nothing was applied.");
            }
            if (after.greenLights.Length > MaxGreenLights) {
                return Result(
                    CommandStatus.Forbidden,
                    "A bounded ledger is full. Nothing was applied.");
            }
            // The injury outcome compares recovery turns and health before and after. It must fit
            // the chart completely, or the whole action is refused.
            var injury = WorldConditionRules.AfterWorld(
                catalog.conditions,
                s.worldId,
                s.name,
                s.character.intakeAge,
                s.day,
                s.chart.conditions,
                before.recoveryTurns,
                after.recoveryTurns,
                s.health,
                outcome.vitals.health,
                after.actionSequence,
                false);
            if (!WorldConditionRules.Complete(s.chart.conditions, injury)) {
                return Result(
                    CommandStatus.Forbidden,
                    "The complete injury outcome cannot fit on your chart. Nothing was applied.");
            }
            // Every write happens here, after all checks. Discover follows the location change.
            var person = s.person;
            person.crew = after.crew;
            person.greenLights = after.greenLights;
            s.world.actionSequence = after.actionSequence;
            s.social.interactions = after.interactions;
            s.meters = outcome.stats;
            s.xp = outcome.progress.xp;
            s.credits = outcome.progress.commissaryCredits;
            s.actionsTaken = outcome.progress.decisions;
            person.fightsWon = after.fightsWon;
            person.fightsLost = after.fightsLost;
            person.fightTechnique = after.fightTechnique;
            person.jacket = after.jacket;
            s.health = outcome.vitals.health;
            s.stamina = outcome.vitals.stamina;
            s.discipline = outcome.vitals.discipline;
            s.chart.conditions = injury.conditions;
            s.locationId = after.locationId;
            s.loop.recoveryTurns = after.recoveryTurns;
            s.loop.hospitalVisits = after.hospitalVisits;
            s.room.simulation = after.roomSimulation;
            Discover(s);
            // Practice is derived from before-and-after counts of fights, jumps, robberies,
            // shakedowns, extortions and interactions. It is labelled "Person interaction" when
            // interactions rose, and development changes only when some practice resulted.
            var practice = DevelopmentRules.PracticeFor(
                before.fightsWon + before.fightsLost,
                after.fightsWon + after.fightsLost,
                before.jumps,
                after.jumps,
                before.robberies,
                after.robberies,
                before.shakedowns,
                after.shakedowns,
                before.extortions,
                after.extortions,
                0,
                0,
                before.interactions,
                after.interactions,
                after.interactions > before.interactions ? "Person interaction" : "Action",
                false);
            if (practice != null) {
                person.development = DevelopmentRules.Practice(
                    catalog.development,
                    person.development,
                    practice);
            }
            return Result(CommandStatus.Applied, outcome.notice);
        }
    }
}
