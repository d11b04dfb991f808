/*
 * Reads the server's officerLife JSON slice, plus an overtime offer found among the development
 * actions, into plain typed objects, and phrases those objects for the officer's page.
 * BarsLiveOfficerLifeReader.Read returns null when the slice is absent. Otherwise every field gets
 * a default (0, false, the empty string or "NONE") wherever the JSON lacks the key or holds the
 * wrong kind. Only excuse, nextConsequence, attendance.ended and overtime can be null after
 * reading. The text methods other than TileLine and Plural dereference what they are given, so
 * they expect a life that Read returned.
 */
using System;
using System.Linq;

namespace Bars.Online
{
    /// <summary>
    /// One day of the roster week, as the server sees it.
    /// </summary>
    public sealed class BarsLiveOfficerDay
    {
        /// <summary>
        /// The day number that WeekRows compares against the officer's current day to mark
        /// "(today)".
        /// </summary>
        public int day;
        public bool rosteredOff;
    }

    /// <summary>Where the officer stands on getting the job back.</summary>
    public sealed class BarsLiveOfficerAttendance
    {
        /// <summary>The ladder's step, "NONE" through "DISCHARGE".</summary>
        public string step = "NONE";
        /// <summary>
        /// Shown lowercased by AttendanceShort whenever step is not "NONE".
        /// </summary>
        public string stepLabel = "";

        /// <summary>The state's own sentence.</summary>
        public string line = "";

        /// <summary>
        /// suspendedThrough is printed in TileLine as "through day N".
        /// </summary>
        public bool suspendedToday;
        public int suspendedThrough;
        /// <summary>
        /// consecutiveNoShows appears in AttendanceMeta only when it is above zero; tardies is read
        /// but not phrased in this file.
        /// </summary>
        public int noCallNoShows;
        public int tardies;
        public int consecutiveNoShows;

        /// <summary>Why the casework ended; null while the career stands.</summary>
        public string ended;
    }

    /// <summary>
    /// One paid offer tied to the rostered day the server shows: the account works at
    /// the institution for money.
    /// </summary>
    public sealed class BarsLiveOfficerOvertime
    {
        /// <summary>Empty when the state named the option but not its action key.</summary>
        public string key = "";
        public string label = "";
        public string description = "";
        /// <summary>
        /// Reads false when the server leaves the flag out or sends anything other than a JSON
        /// boolean.
        /// </summary>
        public bool enabled;

        /// <summary>Why it is closed, said by the server; the page never invents a reason to show one.</summary>
        public string disabledReason = "";
    }

    /// <summary>
    /// The RUNTIME_OFFICER_LIFE slice the server sends for an officer: the roster, the
    /// days off, the overtime, and the attendance record.
    /// </summary>
    /// <remarks>
    /// Absent means the server predates the slice. An officer's page is then said to be
    /// unavailable rather than rebuilt locally: the roster, the days off, and the
    /// attendance record are all numbers only the server holds.
    /// </remarks>
    public sealed class BarsLiveOfficerLife
    {
        public int day;
        public bool rosteredOffToday;
        public bool overtimeToday;
        /// <summary>
        /// The empty-array defaults let readers enumerate without null checks, and Read always
        /// supplies arrays of its own.
        /// </summary>
        public BarsLiveOfficerDay[] week = Array.Empty<BarsLiveOfficerDay>();
        public int[] nextDaysOff = Array.Empty<int>();
        public string rosterLine = "";
        /// <summary>
        /// These counts read 0 when the key is missing.
        /// </summary>
        public int shiftHours;
        public int daysOff;
        public int overtimeShifts;

        /// <summary>The consequence ladder's next board, named before the path is taken.</summary>
        public string nextConsequence;

        /// <summary>
        /// Read always sets a non-null attendance, using a default one with step "NONE" when the
        /// slice has none.
        /// </summary>
        public BarsLiveOfficerAttendance attendance = new BarsLiveOfficerAttendance();

        /// <summary>The server's reason for an absence the officer reported; null when there was none to give.</summary>
        public string excuse;

        /// <summary>
        /// Null when no development action is an overtime preview with a usable key.
        /// </summary>
        public BarsLiveOfficerOvertime overtime;
    }

    public static class BarsLiveOfficerLifeReader
    {
        /// <summary>The state's own preview that names the day's paid option.</summary>
        public const string OvertimePreview = "overtime";

        /// <summary>
        /// Returns "" for a null object, a missing key or a value that is not a JSON string;
        /// numbers are not converted to text.
        /// </summary>
        static string Text(BarsJsonValue json, string key)
        {
            BarsJsonValue value;
            return json != null && json.TryGet(key, out value) && value.kind == BarsJsonKind.String
                ? value.AsString()
                : "";
        }

        /// <summary>
        /// Turns anything BarsCareerReader.Blank rejects into null, so the nullable fields
        /// distinguish "not given" from a real sentence.
        /// </summary>
        static string TextOrNull(BarsJsonValue json, string key)
        {
            string text = Text(json, key);
            return BarsCareerReader.Blank(text) ? null : text;
        }

        /// <summary>
        /// Accepts only JSON numbers. The integral reading is tried first and clamped to the int
        /// range. When AsLong gives no value, AsDouble is truncated toward zero and clamped. For
        /// example 3.9 gives 3, -3.9 gives -3, and 5e10 gives int.MaxValue.
        /// </summary>
        static int? Whole(BarsJsonValue value)
        {
            if (value == null || value.kind != BarsJsonKind.Number) return null;
            long? integer = value.AsLong();
            if (integer != null)
            {
                return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, integer.Value));
            }
            double? fractional = value.AsDouble();
            return fractional == null ? (int?)null : (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Truncate(fractional.Value)));
        }

        /// <summary>
        /// A missing key gives null rather than 0, so each caller chooses its own default with ??.
        /// </summary>
        static int? Whole(BarsJsonValue json, string key)
        {
            BarsJsonValue value;
            return json != null && json.TryGet(key, out value) ? Whole(value) : (int?)null;
        }

        /// <summary>
        /// Only a JSON boolean true counts. A string "true" or a number 1 reads as false.
        /// </summary>
        static bool Flag(BarsJsonValue json, string key)
        {
            BarsJsonValue value;
            return json != null && json.TryGet(key, out value) && value.kind == BarsJsonKind.Boolean
                ? value.AsBoolean() == true : false;
        }

        /// <summary>
        /// Drops items that are not objects without reporting them; a null array yields an empty
        /// sequence.
        /// </summary>
        static System.Collections.Generic.IEnumerable<BarsJsonValue> Objects(BarsJsonValue array)
        {
            return array == null
                ? Enumerable.Empty<BarsJsonValue>()
                : array.Items.Where(item => item.kind == BarsJsonKind.Object);
        }

        /// <summary>Null when the state carries no officer's slice.</summary>
        public static BarsLiveOfficerLife Read(BarsLiveGameSummary game)
        {
            // A null game passes null through, and that yields null.
            return Read(game != null ? game.raw : null);
        }

        public static BarsLiveOfficerLife Read(BarsJsonValue game)
        {
            // An absent slice returns null rather than an empty life, which lets the page tell
            // "not sent" apart from a quiet week.
            BarsJsonValue slice = game != null ? game.OptObject("officerLife") : null;
            if (slice == null) return null;
            BarsJsonValue attendance = slice.OptObject("attendance");

            // Looks for top-level developmentActions first, and development.availableActions only
            // when that array is absent. A present but empty top-level array is not replaced by
            // the fallback.
            var developmentActions = game.OptArray("developmentActions");
            if (developmentActions == null) developmentActions = game.OptObject("development")?.OptArray("availableActions");
            var actions = Objects(developmentActions);

            BarsLiveOfficerOvertime overtime = null;
            // The offer is the first action whose preview object has officerLife equal to
            // "overtime"; any later match is ignored.
            BarsJsonValue offer = actions.FirstOrDefault(action => Text(action.OptObject("preview"), "officerLife") == OvertimePreview);
            if (offer != null)
            {
                // The action key is taken from "key", or from "action" when that is blank. If both
                // are blank, no overtime object is made even though an offer was found.
                string key = Text(offer, "key");
                if (BarsCareerReader.Blank(key)) key = Text(offer, "action");
                if (!BarsCareerReader.Blank(key))
                {
                    overtime = new BarsLiveOfficerOvertime
                    {
                        key = key,
                        label = Text(offer, "label"),
                        description = Text(offer, "description"),
                        enabled = Flag(offer, "enabled"),
                        disabledReason = Text(offer, "disabledReason")
                    };
                }
            }

            // A blank step becomes "NONE", so the comparisons against "NONE" in the text methods
            // hold.
            string step = Text(attendance, "step");
            return new BarsLiveOfficerLife
            {
                day = Whole(slice, "day") ?? 0,
                rosteredOffToday = Flag(slice, "rosteredOffToday"),
                overtimeToday = Flag(slice, "overtimeToday"),
                excuse = TextOrNull(slice, "excuse"),
                week = Objects(slice.OptArray("week")).Select(day =>
                {
                    // A week entry without a numeric day is dropped rather than given day 0. The
                    // remaining entries keep the server's order.
                    int? number = Whole(day, "day");
                    return number == null ? null : new BarsLiveOfficerDay
                    {
                        day = number.Value,
                        rosteredOff = Flag(day, "rosteredOff")
                    };
                }).Where(day => day != null).ToArray(),
                nextDaysOff = (slice.OptArray("nextDaysOff")?.Items ?? Enumerable.Empty<BarsJsonValue>())
                    .Select(item => Whole(item))
                    .Where(day => day != null)
                    .Select(day => day.Value)
                    .ToArray(),
                rosterLine = Text(slice, "rosterLine"),
                shiftHours = Whole(slice, "shiftHours") ?? 0,
                daysOff = Whole(slice, "daysOff") ?? 0,
                overtimeShifts = Whole(slice, "overtimeShifts") ?? 0,
                nextConsequence = TextOrNull(slice, "nextConsequence"),
                attendance = attendance == null
                    ? new BarsLiveOfficerAttendance()
                    : new BarsLiveOfficerAttendance
                    {
                        step = BarsCareerReader.Blank(step) ? "NONE" : step,
                        stepLabel = Text(attendance, "stepLabel"),
                        line = Text(attendance, "line"),
                        suspendedToday = Flag(attendance, "suspendedToday"),
                        suspendedThrough = Whole(attendance, "suspendedThrough") ?? 0,
                        noCallNoShows = Whole(attendance, "noCallNoShows") ?? 0,
                        tardies = Whole(attendance, "tardies") ?? 0,
                        consecutiveNoShows = Whole(attendance, "consecutiveNoShows") ?? 0,
                        ended = TextOrNull(attendance, "ended")
                    },
                overtime = overtime
            };
        }
    }

    public static class BarsLiveOfficerLifeText
    {
        public const string TileTitle = "Officer's life";
        public const string Headline = "Your week";
        public const string NotSent =
            "The server has not sent your roster yet. Refresh the institution and try again.";
        public const string NotYours =
            "This page is an officer's: the roster, the days off and the attendance record. "
            + "Your career here is an inmate's.";
        public const string WeekHeading = "The roster";
        public const string AttendanceHeading = "Attendance";
        public const string NextHeading = "If you miss your next working shift";
        public const string TallyHeading = "Days off and overtime";
        public const string OvertimeHeading = "Overtime";

        public static string Plural(int count, string one, string many = null)
        {
            // Follows the same rule as the Life page's Plural: zero and other counts take the
            // plural, and "s" is added unless a plural is given.
            return count + " " + (count == 1 ? one : (many == null ? one + "s" : many));
        }

        public static string Kicker(BarsLiveOfficerLife life)
        {
            // Dereferences life, so it expects a life that Read returned.
            return "Officer's life - day " + life.day;
        }

        /// <summary>Today's shift in one sentence.</summary>
        public static string TodayTitle(BarsLiveOfficerLife life)
        {
            // The checks run in priority order: ended, then suspended, then overtime, then
            // rostered off. An overtime shift on a rostered day off therefore reads "Overtime
            // shift".
            if (life.attendance.ended != null) return "No longer employed";
            if (life.attendance.suspendedToday) return "Suspended without pay";
            if (life.overtimeToday) return "Overtime shift";
            return life.rosteredOffToday ? "Rostered day off" : "Working day";
        }

        /// <summary>The attendance board, named, without the count beside it.</summary>
        public static string AttendanceShort(BarsLiveOfficerAttendance attendance)
        {
            // Any step other than "NONE" prints its label lowercased with " on file"; an empty
            // label leaves just " on file".
            return attendance.step != "NONE"
                ? attendance.stepLabel.ToLowerInvariant() + " on file"
                : "attendance clear";
        }

        public static string TileLine(BarsLiveOfficerLife life)
        {
            // A null life means the slice was not sent, so the tile only describes what the page
            // holds.
            if (life == null) return "Your roster, days off, overtime, and attendance";
            if (life.attendance.ended != null) return "No longer employed";
            if (life.attendance.suspendedToday) return "Suspended without pay through day " + life.attendance.suspendedThrough;
            if (life.overtimeToday) return "Overtime today - " + AttendanceShort(life.attendance);
            if (life.rosteredOffToday) return "Day off today - " + AttendanceShort(life.attendance);
            return "On the roster today - " + AttendanceShort(life.attendance);
        }

        public static (string day, string shift)[] WeekRows(BarsLiveOfficerLife life)
        {
            // Marks the entry whose day equals life.day. For example, day 3 when life.day is 3 and
            // rosteredOff is true gives ("Day 3 (today)", "Off").
            return life.week.Select(entry => (
                "Day " + entry.day + (entry.day == life.day ? " (today)" : ""),
                entry.rosteredOff ? "Off" : "On")).ToArray();
        }

        public static string AttendanceMeta(BarsLiveOfficerAttendance attendance)
        {
            // Two no-shows, both in a row, give "2 no-call/no-shows on file - 2 in a row".
            return Plural(attendance.noCallNoShows, "no-call/no-show") + " on file"
                + (attendance.consecutiveNoShows > 0 ? " - " + attendance.consecutiveNoShows + " in a row" : "");
        }

        /// <summary>What deserves the danger colour: an ended career, a suspension today, or a written reprimand or worse on file.</summary>
        public static bool AttendanceDanger(BarsLiveOfficerAttendance attendance)
        {
            // A step that is not listed in SeriousSteps, "NONE" included, takes the danger colour
            // only through an ended career or a suspension today.
            return attendance.ended != null || attendance.suspendedToday
                || Array.IndexOf(SeriousSteps, attendance.step) >= 0;
        }

        public static string Tally(BarsLiveOfficerLife life)
        {
            // Gives, for example, "1 day off taken - 3 overtime shifts worked - a shift is 12
            // hours".
            return Plural(life.daysOff, "day off", "days off") + " taken - "
                + Plural(life.overtimeShifts, "overtime shift") + " worked - a shift is " + life.shiftHours + " hours";
        }

        /// <summary>
        /// The steps are matched by exact spelling, so a step the server spells any other way
        /// counts as not serious.
        /// </summary>
        static readonly string[] SeriousSteps =
        {
            "WRITTEN_REPRIMAND",
            "ONE_DAY_SUSPENSION",
            "THREE_DAY_SUSPENSION",
            "FIVE_DAY_SUSPENSION",
            "DISCHARGE"
        };
    }
}
