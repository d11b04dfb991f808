using System;
using System.Globalization;
using System.Linq;

namespace Bars.Gameplay
{
    // The officer's attendance record: the step on file, the incidents behind it, any
    // suspension owed, and how the career ended, if it has.
    [Serializable]
    public sealed class OfficerAttendanceRecord
    {
        // Nothing, when nothing is on file.
        public string step = "NONE";

        // The day of the last incident, or of the last ninety-day clean stretch that
        // took a step off. Zero when nothing is on file.
        public int actionDay;

        // First and last day of the suspension in force, inclusive. Both zero when no
        // suspension is owed.
        public int suspendedFrom;
        public int suspendedThrough;

        // Whether a written reprimand or worse was ever recorded. Once it has been, no
        // step comes off.
        public bool writtenOrHigherOnFile;

        // No-call/no-show never comes off either.
        public int noCallNoShows;
        public bool noCallNoShowOnFile;

        // The unbroken run of no-calls. Working a shift clears it.
        public int consecutiveNoShows;

        public int tardies;

        // Set once, and the record reads as ended from then on.
        // DISCHARGED is the step after a five-day suspension; JOB_ABANDONED is the
        // third consecutive working day with no report.
        public string ended = "";

        public OfficerAttendanceRecord Copy()
        {
            return (OfficerAttendanceRecord)MemberwiseClone();
        }
    }

    // The outcome of one incident, and the record it leaves.
    public sealed class OfficerAttendanceAction
    {
        public OfficerAttendanceRecord state;

        // The label of the step taken, or the career's end.
        public string headline;

        // Why, and what it leaves on file.
        public string notice;

        public bool recorded;
    }

    // The drive in to a worked shift.
    public sealed class OfficerDrive
    {
        public string weather;

        public string notice;
        public int minutes;

        // What the weather added to the drive.
        public int weatherMinutes;
        public int leftEarlyMinutes;

        // Minutes until the gate, negative once late.
        public int marginMinutes;

        // Minutes left earlier than the ordinary departure.
        public int sleepLostMinutes;

        public bool Late
        {
            get { return marginMinutes < 0; }
        }
    }

    // One ended day: the drive and any tardy charge for a worked morning, and the
    // record after it.
    public sealed class OfficerAttendanceTurn
    {
        public OfficerAttendanceRecord state;
        public OfficerDrive drive;
        public OfficerAttendanceAction tardy;
    }

    // Shift attendance: the step ladder, the drive in, the attendance line, and the
    // roster the officer sees. Pure over its inputs, so nothing on it needs to be saved.
    public static class OfficerAttendanceRules
    {
        public const string Nothing = "NONE";
        public const string Tardy = "TARDY";
        public const string NoCallNoShow = "NO_CALL_NO_SHOW";
        public const string Discharged = "DISCHARGED";
        public const string JobAbandoned = "JOB_ABANDONED";

        public const string DischargedLine =
            "Discharged: the next step after a five-day suspension, under the attendance policy.";
        public const string JobAbandonedLine =
            "Three working days in a row without reporting: job abandonment, treated as a resignation.";

        // Up to five minutes late is de minimis: it still counts, but it loses no pay.
        public const int DeMinimisMinutes = 5;

        // --- Time. ----------------------------------------------------------
        // Ninety clean days, measured from the day the last incident was answered, take
        // one step off the record.
        public const int GraceDays = 90;

        // Three consecutive no-call/no-shows are job abandonment.
        public const int AbandonmentDays = 3;

        private const int SupervisoryConferenceStep = 2;
        private const int OralReprimandStep = 3;
        private const int WrittenReprimandStep = 4;
        private const int DischargeStep = 8;

        // --- The excuse. ----------------------------------------------------
        // A suspended day reads "suspended without pay" and a rostered day off reads
        // "rostered day off".
        public const string SuspendedExcuse = "suspended without pay";
        public const string DayOffExcuse = "rostered day off";

        // A discharge or a job abandonment ends the career.
        public const string NoLongerEmployed = "no longer employed";

        // --- Getting there. -------------------------------------------------
        // Fifty-four minutes at normal pace, eighty-one at fifty percent and no worse,
        // and it only ever adds.
        public const int CommuteBaseMinutes = 54;

        // Fifty-four plus half of fifty-four, rounded down.
        public const int CommuteMaxMinutes = 81;

        public const int OrdinaryDepartureMinutes = 54;

        // --- The ladder. ---------------------------------------------------
        // Nine steps.
        public static readonly string[] Steps =
        {
            "NONE", "DOCUMENTED_COACHING", "SUPERVISORY_CONFERENCE", "ORAL_REPRIMAND", "WRITTEN_REPRIMAND",
            "ONE_DAY_SUSPENSION", "THREE_DAY_SUSPENSION", "FIVE_DAY_SUSPENSION", "DISCHARGE"
        };

        public static readonly string[] Labels =
        {
            "Nothing on file", "Documented coaching", "Supervisory conference", "Oral reprimand", "Written reprimand",
            "One-day suspension", "Three-day suspension", "Five-day suspension", "Discharge"
        };

        public static readonly int[] SuspensionDays = {0, 0, 0, 0, 0, 1, 3, 5, 0};

        public static readonly string[] Ends = {"DISCHARGED", "JOB_ABANDONED"};

        public static string EndLine(string end)
        {
            if (end == Discharged) return DischargedLine;
            if (end == JobAbandoned) return JobAbandonedLine;
            return "";
        }

        private static string N(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        // --- Steps. ---------------------------------------------------------

        // The step, or -1 when the word is not one of them.
        public static int StepIndex(string step)
        {
            return Array.IndexOf(Steps, step);
        }

        private static int Known(string step)
        {
            int index = StepIndex(step);
            if (index < 0) throw new ArgumentException("Unknown attendance step");
            return index;
        }

        public static OfficerAttendanceRecord Normalize(OfficerAttendanceRecord raw)
        {
            // Works on a copy, so callers' records are never changed; null reads as an empty
            // record.
            OfficerAttendanceRecord state = raw == null ? new OfficerAttendanceRecord() : raw.Copy();
            if (string.IsNullOrEmpty(state.step)) state.step = Nothing;
            if (state.ended == null) state.ended = "";
            return state;
        }

        // Nothing is on file, and nothing ever has been: nothing progressive, no tally,
        // nothing paid out.
        public static bool NothingOnFile(OfficerAttendanceRecord raw)
        {
            OfficerAttendanceRecord state = Normalize(raw);
            return state.step == Nothing
                   && state.actionDay == 0
                   && !state.writtenOrHigherOnFile
                   && !state.noCallNoShowOnFile
                   && state.suspendedFrom == 0
                   && state.suspendedThrough == 0
                   && state.consecutiveNoShows == 0
                   && state.tardies == 0
                   && state.noCallNoShows == 0
                   && state.ended == "";
        }

        // Validate before use. The ordinal can only ever be a known step, and an ending
        // agrees with the step it was written at.
        public static bool Valid(OfficerAttendanceRecord raw, int day)
        {
            OfficerAttendanceRecord state = Normalize(raw);
            int rung = StepIndex(state.step);
            if (rung < 0) return false;
            if (state.ended != "" && !Ends.Contains(state.ended)) return false;
            if (state.actionDay < 0 || state.actionDay > day) return false;
            if (state.tardies < 0 || state.tardies > 1000000) return false;
            if (state.noCallNoShows < 0 || state.noCallNoShows > 1000000) return false;
            if (state.consecutiveNoShows < 0 || state.consecutiveNoShows > AbandonmentDays) return false;
            if (state.consecutiveNoShows > state.noCallNoShows) return false;
            // The no-show flag and the count must agree: set exactly when the count is positive.
            if (state.noCallNoShowOnFile != state.noCallNoShows > 0) return false;
            // The written-reprimand flag must agree with the rung, so a record at rung 4 or above
            // always carries it.
            if (state.writtenOrHigherOnFile != rung >= WrittenReprimandStep) return false;
            if (state.suspendedFrom < 0 || state.suspendedThrough < state.suspendedFrom) return false;
            if ((state.suspendedFrom == 0) != (state.suspendedThrough == 0)) return false;
            // The longest span allowed is the largest suspension minus one, since both ends are
            // inclusive: five days means through - from is at most 4.
            if (state.suspendedThrough - state.suspendedFrom > SuspensionDays.Max() - 1) return false;
            // A suspension may start at most the day after this one, matching what Incident
            // writes.
            if (state.suspendedFrom > day + 1) return false;
            // Any step above nothing must rest on at least one recorded incident.
            if (rung != 0 && state.tardies + state.noCallNoShows == 0) return false;
            if (state.ended == Discharged) return rung == DischargeStep;
            // An abandonment is accepted with the run at three, or cleared to zero.
            if (state.ended == JobAbandoned)
                return state.consecutiveNoShows == AbandonmentDays || state.consecutiveNoShows == 0;
            // Discharge without the DISCHARGED ending is inconsistent.
            if (rung == DischargeStep) return false;
            // A live career never holds three no-calls in a row, since the third ends it.
            return state.consecutiveNoShows < AbandonmentDays;
        }

        // Each full ninety-day clean stretch takes one rung off, up to an oral reprimand,
        // and the measure moves on with it, so a remainder keeps its own rung. A no-show
        // on file, a written reprimand or more, or an ending keeps the step as it is.
        // This only reads.
        public static OfficerAttendanceRecord Reduced(OfficerAttendanceRecord raw, int day)
        {
            OfficerAttendanceRecord state = Normalize(raw);
            int rung = Known(state.step);
            if (state.ended != "" || state.writtenOrHigherOnFile || state.noCallNoShowOnFile)
                return state;

            int step = rung;
            int measured = state.actionDay;
            // Only rungs 1 to 3 come down. Example: oral reprimand on day 10, asked on day 200:
            // day 100 takes it to conference, day 190 to coaching, and actionDay becomes 190 so
            // the last ten days count toward the next step.
            while (step > 0 && step <= OralReprimandStep && day - measured >= GraceDays)
            {
                step--;
                measured += GraceDays;
            }
            // When nothing comes off, the normalized copy is returned as is.
            if (step == rung) return state;

            OfficerAttendanceRecord reduced = state.Copy();
            reduced.step = Steps[step];
            reduced.actionDay = measured;
            return reduced;
        }

        // Whether the shift on this day is owed unworked.
        public static bool Suspended(OfficerAttendanceRecord raw, int day)
        {
            OfficerAttendanceRecord state = Normalize(raw);
            return state.suspendedThrough > 0
                   && day >= state.suspendedFrom
                   && day <= state.suspendedThrough;
        }

        // One formal incident, answered the one way there is, and written down as
        // history rather than as a status anyone can clear.
        public static OfficerAttendanceAction Incident(OfficerAttendanceRecord raw, string kind, int day,
                                                       int minutesLate = 0)
        {
            if (kind != Tardy && kind != NoCallNoShow) throw new ArgumentException("Unknown attendance incident");

            OfficerAttendanceRecord state = Normalize(raw);
            // Throws on an unknown step before anything is written.
            Known(state.step);

            // An ended career records nothing further and returns the record unchanged.
            if (state.ended != "")
            {
                return new OfficerAttendanceAction
                {
                    state = state,
                    headline = "No longer employed",
                    notice = EndLine(state.ended),
                    recorded = false
                };
            }

            // The clean-stretch reduction is applied before climbing, so a tardy after ninety
            // quiet days starts from the lower rung.
            OfficerAttendanceRecord current = Reduced(state, day);
            int rung = Known(current.step);

            // A tardy takes the next rung; a no-call never starts below the supervisory
            // conference.
            int target;
            // A tardy from any rung climbs one; from discharge-minus-one it lands on discharge.
            // Example: rung 7 (five-day suspension) plus a tardy gives target 8, so the end
            // becomes DISCHARGED.
            if (kind == Tardy) target = Math.Min(rung + 1, DischargeStep);
            else target = rung < SupervisoryConferenceStep ? SupervisoryConferenceStep : Math.Min(rung + 1, DischargeStep);

            // A tardy resets the no-call run to zero, so only unbroken no-calls reach abandonment.
            int consecutive = kind == NoCallNoShow ? current.consecutiveNoShows + 1 : 0;
            // The third consecutive no-show clears the stairs entirely. It wins over a
            // discharge and over the suspension that would have followed.
            string end = consecutive >= AbandonmentDays ? JobAbandoned
                         : (target == DischargeStep ? Discharged : "");
            // An ending owes no suspension days; otherwise the target rung decides, so only rungs
            // 5 to 7 ever set dates.
            int suspension = end == "" ? SuspensionDays[target] : 0;

            OfficerAttendanceRecord next = current.Copy();
            next.step = Steps[target];
            next.actionDay = day;
            next.writtenOrHigherOnFile = current.writtenOrHigherOnFile || target >= WrittenReprimandStep;
            next.noCallNoShowOnFile = current.noCallNoShowOnFile || kind == NoCallNoShow;
            // With no new suspension, any earlier dates are kept as they were on the copy.
            if (suspension > 0)
            {
                // The suspension starts the day after the incident. Example: a three-day
                // suspension on day 40 runs days 41 to 43.
                next.suspendedFrom = day + 1;
                next.suspendedThrough = day + suspension;
            }
            next.consecutiveNoShows = consecutive;
            next.tardies = current.tardies + (kind == Tardy ? 1 : 0);
            next.noCallNoShows = current.noCallNoShows + (kind == NoCallNoShow ? 1 : 0);
            next.ended = end;

            string fact = kind == NoCallNoShow
                ? "You did not report for a working shift."
                : (minutesLate >= 1 && minutesLate <= DeMinimisMinutes
                    ? "Late by " + N(minutesLate) + " minutes. Under five is de minimis: no pay is lost, but it still counts."
                    : "Late by " + N(Math.Max(1, minutesLate)) + " minutes, called in from the road.");
            string consequence = end != ""
                ? EndLine(end)
                : (suspension > 0
                    ? Labels[target] + ": without pay, days " + N(day + 1) + " to " + N(day + suspension) + ". Do not report."
                    : Labels[target] + ", on your file.");

            return new OfficerAttendanceAction
            {
                state = next,
                headline = end != "" ? "Your career ends" : Labels[target],
                notice = fact + " " + consequence,
                recorded = true
            };
        }

        // The run of no-calls is unbroken shifts in a row, so working one breaks it.
        // Nothing else moves.
        public static OfficerAttendanceRecord Worked(OfficerAttendanceRecord raw, int day)
        {
            OfficerAttendanceRecord current = Reduced(raw, day);
            if (current.consecutiveNoShows == 0) return current;
            OfficerAttendanceRecord next = current.Copy();
            next.consecutiveNoShows = 0;
            return next;
        }

        // The current level, and nothing there only when nothing is on file.
        public static string Line(OfficerAttendanceRecord raw, int day)
        {
            OfficerAttendanceRecord state = Reduced(raw, day);
            // The ending outranks the step it was written at: a career that has ended
            // should never read as having a one-day suspension owed.
            if (state.ended != "") return EndLine(state.ended);
            string level = Labels[Known(state.step)];
            // A suspended day is reported ahead of the step's reduction note.
            if (Suspended(state, day)) return level + ": suspended without pay through day " + N(state.suspendedThrough) + ". Do not report.";
            if (state.step == Nothing) return "Attendance: nothing on file.";

            // What keeps the step on file, or the day the next step comes off.
            string reduction = state.writtenOrHigherOnFile
                ? "A written reprimand or more stays on file."
                : (state.noCallNoShowOnFile
                    ? "A no-show is never taken off."
                    : "Ninety clean days from day " + N(state.actionDay)
                      + " take one step off: day " + N(state.actionDay + GraceDays) + ".");
            return "Attendance: " + level.ToLowerInvariant() + " on file. " + reduction;
        }

        // --- A day off and a missed shift. ----------------------------------

        // A suspended day reads as suspended, a rostered day off as a day off, and any
        // other day has no excuse. A suspension outranks a day off.
        public static string Excuse(OfficerAttendanceRecord raw, string worldSeed, string officerName, int day)
        {
            // Suspension is checked first, so a suspended day that is also rostered off reads as
            // suspended.
            if (Suspended(raw, day)) return SuspendedExcuse;
            return OfficerRosterRules.RosteredOff(worldSeed, officerName, day) ? DayOffExcuse : null;
        }

        // The next days off on or after a day, the worked shifts between left out.
        public static int[] NextDaysOff(string worldSeed, string officerName, int fromDay, int count = 2)
        {
            System.Collections.Generic.List<int> days = new System.Collections.Generic.List<int>();
            int day = Math.Max(1, fromDay);
            // A negative count gives an empty array; days start at 1 even if fromDay is lower.
            while (days.Count < Math.Max(0, count))
            {
                if (OfficerRosterRules.RosteredOff(worldSeed, officerName, day)) days.Add(day);
                day++;
            }
            return days.ToArray();
        }

        // The roster today with its next two days off, findable again from the world
        // rather than kept anywhere.
        public static string RosterLine(string worldSeed, string officerName, int day)
        {
            // Starts from tomorrow, so today is never listed as a day off.
            int[] off = NextDaysOff(worldSeed, officerName, day + 1);
            return "On the roster today. Your next days off: "
                   + string.Join(" and ", off.Select(d => "day " + N(d))) + ".";
        }

        // --- The drive in. --------------------------------------------------

        // The weather words and the percent each adds to the drive. Any active alert
        // takes the worst of them; unknown weather adds nothing.
        private static readonly string[] DelayWords = {"STORM", "SNOW_ICE", "RAIN", "WIND", "HEAT", "COLD", "CLEAR", "MILD", "SEASONAL"};
        private static readonly int[] DelayPercents = {50, 50, 21, 14, 0, 0, 0, 0, 0};

        public static int DelayPercent(string weather, int activeAlerts)
        {
            int index = Array.IndexOf(DelayWords, (weather ?? "").Trim().ToUpperInvariant());
            if (index < 0) return 0;
            // An alert only raises known weather words to the worst percent; unknown words stay at
            // zero even with alerts.
            return activeAlerts > 0 ? DelayPercents.Max() : DelayPercents[index];
        }

        // The conditions add at most fifty percent to the fifty-four minutes normal
        // pacing takes. It only ever adds.
        public static int CommuteMinutes(string weather, int activeAlerts = 0)
        {
            // Integer division rounds down. Example: rain at 21 percent adds 54 * 21 / 100 = 11,
            // so 65 minutes; storm adds 27 for 81.
            return Math.Min(CommuteBaseMinutes + (CommuteBaseMinutes * DelayPercent(weather, activeAlerts)) / 100,
                            CommuteMaxMinutes);
        }

        public static OfficerDrive Drive(string weather, int activeAlerts = 0, int leftEarlyMinutes = OrdinaryDepartureMinutes)
        {
            int early = Math.Max(0, leftEarlyMinutes);
            int minutes = CommuteMinutes(weather, activeAlerts);
            // Never negative, since CommuteMinutes only adds to the base.
            int weatherMinutes = minutes - CommuteBaseMinutes;
            // Leaving at the ordinary 54 minutes makes any weather delay late. Example: rain takes
            // 65, so margin is -11.
            int margin = early - minutes;
            // Only time left beyond the ordinary departure counts as sleep lost.
            int sleepLost = Math.Max(0, early - OrdinaryDepartureMinutes);
            return new OfficerDrive
            {
                weather = (weather ?? "").Trim().ToUpperInvariant(),
                minutes = minutes,
                weatherMinutes = weatherMinutes,
                leftEarlyMinutes = early,
                marginMinutes = margin,
                sleepLostMinutes = sleepLost,
                notice = DriveNotice(weatherMinutes, margin, sleepLost)
            };
        }

        private static string DriveNotice(int weatherMinutes, int margin, int sleepLost)
        {
            bool late = margin < 0;
            bool road = weatherMinutes > 0;
            if (late && road)
                return "The road put " + N(weatherMinutes) + " minutes on the drive and you are " + N(-margin)
                       + " minutes late. Nobody at the gate is interested in the road.";
            if (late) return "You are " + N(-margin) + " minutes late and the weather had nothing to do with it.";
            if (!road) return sleepLost > 0
                ? "An ordinary drive. You gave up " + N(sleepLost) + " minutes of sleep you did not need to give up."
                : "An ordinary drive in. You are at the lot with " + N(margin) + " minutes.";
            return sleepLost > 0
                ? "The road put " + N(weatherMinutes) + " minutes on the drive. You left " + N(sleepLost)
                  + " minutes early and it was the only reason you made it."
                : "The road put " + N(weatherMinutes) + " minutes on the drive and you got in with " + N(margin)
                  + " to spare.";
        }

        // A worked day whose morning was not lived drives in; if it runs late the tardy
        // incident is charged before the worked shift clears the no-call run.
        public static OfficerAttendanceTurn DayTurn(OfficerAttendanceRecord raw, bool worked, bool morningLived,
                                                    string weather, int activeAlerts, int endedDay)
        {
            OfficerAttendanceRecord state = Normalize(raw);
            OfficerAttendanceTurn turn = new OfficerAttendanceTurn { state = state };
            // A non-positive day returns the normalized record untouched, with no drive and no
            // tardy.
            if (endedDay <= 0) return turn;

            // A lived morning has its own arrival, so only an unlived one is simulated here with
            // the ordinary departure.
            if (worked && !morningLived)
            {
                turn.drive = Drive(weather, activeAlerts);
                if (turn.drive.Late)
                {
                    // The tardy is charged before Worked, so a late but worked shift still climbs,
                    // and then the no-call run is cleared.
                    turn.tardy = Incident(state, Tardy, endedDay, -turn.drive.marginMinutes);
                    state = turn.tardy.state;
                }
            }
            // A worked day also applies the clean-stretch reduction through Worked.
            if (worked) state = Worked(state, endedDay);
            turn.state = state;
            return turn;
        }
    }
}
