/*
 * Turns a server's JSON game state into a decision-window snapshot, and the snapshot into clock
 * text, urgency, a progress fraction and status sentences. Parse prefers a nested "decisionWindow"
 * or "actionWindow" object and falls back to top-level members. For each field it takes the first
 * usable value in a fixed order of names. The deadline comes from an epoch-millisecond field or,
 * failing that, from a timestamp read by ParseDeadlineEpochMillis. Display joins RemainingSeconds,
 * Urgency, Format and WindowLengthLabel against a current time the caller passes in, so a snapshot
 * can be redisplayed every tick without reparsing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bars.Online
{
    public static class BarsDecisionWindow
    {
        /// <summary>
        /// Trims and lowercases before the lookup, so " VERSION_CONFLICT " matches. A null code
        /// gives false.
        /// </summary>
        public static bool NeedsRefresh(string code) =>
            code != null && RefreshCodes.Contains(BarsOnlineContract.KotlinTrim(code).ToLowerInvariant());

        /// <summary>
        /// True for the empty string as well, since All over no characters is true.
        /// </summary>
        private static bool Blank(string value) => value.All(BarsOnlineContract.KotlinWhitespace);

        /// <summary>
        /// Gives null for a missing object, an explicit JSON null, or text that trims to nothing;
        /// otherwise the trimmed text. Null is what lets the ?? chains in Parse move on to the next
        /// name.
        /// </summary>
        private static string OptionalString(BarsJsonValue json, string name)
        {
            if (json == null || json.IsNullMember(name)) return null;
            var text = BarsOnlineContract.KotlinTrim(json.OptString(name, ""));
            return Blank(text) ? null : text;
        }

        /// <summary>
        /// Zero, negative or unconvertible values become null, so a "deadlineEpochMillis": 0 counts
        /// as absent and the next candidate is tried.
        /// </summary>
        private static long? OptionalPositiveLong(BarsJsonValue json, string name)
        {
            if (json == null || json.IsNullMember(name)) return null;
            var value = json.Get(name).AsLong();
            return value != null && value.Value > 0 ? value : null;
        }

        /// <summary>
        /// Tests presence, not value, so an explicit false can still end a fallback chain below.
        /// </summary>
        private static bool Has(BarsJsonValue json, string name) =>
            json != null && json.TryGet(name, out _);

        public static BarsDecisionWindowSnapshot Parse(BarsJsonValue json)
        {
            // Null when neither object is present; every window lookup below copes with a null
            // window through ?. or the helpers' null checks.
            var window = json.OptObject("decisionWindow") ?? json.OptObject("actionWindow");
            // Tries roundNumber, then institutionRound, then round inside the window, defaulting
            // to 0; the result is null when there is no window.
            var roundNumber = window?.OptInt("roundNumber",
                window.OptInt("institutionRound", window.OptInt("round", 0)));
            // A missing or non-positive window round falls back to the top-level round, clamped to
            // at least 1. For example, window roundNumber 0 and top-level round -3 give 1.
            var resolvedRound = roundNumber != null && roundNumber.Value > 0
                ? roundNumber.Value
                : Math.Max(1, json.OptInt("round", 1));
            var deadlineAt = OptionalString(window, "roundDeadlineAt")
                ?? OptionalString(window, "deadlineAt")
                ?? OptionalString(json, "roundDeadlineAt")
                ?? OptionalString(json, "deadlineAt");
            // A positive numeric deadline always wins over the string; the string is parsed only
            // when all four are absent or non-positive. Inside the window deadlineEpochMillis is
            // tried first, at top level roundDeadlineEpochMillis is.
            var deadlineEpochMillis = OptionalPositiveLong(window, "deadlineEpochMillis")
                ?? OptionalPositiveLong(window, "roundDeadlineEpochMillis")
                ?? OptionalPositiveLong(json, "roundDeadlineEpochMillis")
                ?? OptionalPositiveLong(json, "deadlineEpochMillis")
                ?? ParseDeadlineEpochMillis(deadlineAt);
            // The first positive of the four; FirstOrDefault gives 0 when none is positive, which
            // Display treats as an unknown window length.
            var durationSeconds = new[]
            {
                window?.OptInt("durationSeconds", 0) ?? 0,
                window?.OptInt("windowDurationSeconds", 0) ?? 0,
                json.OptInt("decisionWindowDurationSeconds", 0),
                json.OptInt("turnDurationSeconds", 0)
            }.FirstOrDefault(value => value > 0);
            // Uppercased so the status comparisons below ignore case; "OPEN" when nothing is
            // given.
            var status = (OptionalString(window, "status")
                          ?? OptionalString(json, "decisionWindowStatus")
                          ?? "OPEN").ToUpperInvariant();
            // A present flag ends the chain even when false: actedThisWindow false with status
            // "FILED" still gives false. Only with none of the four flags present is the status
            // consulted.
            var actedThisWindow = Has(window, "actedThisWindow")
                ? window.OptBoolean("actedThisWindow", false)
                : Has(json, "actedThisWindow")
                    ? json.OptBoolean("actedThisWindow", false)
                    : Has(window, "acted")
                        ? window.OptBoolean("acted", false)
                        : Has(json, "hasActed")
                            ? json.OptBoolean("hasActed", false)
                            : (status == "ACTED" || status == "ACTION_FILED" || status == "FILED");
            // True when the server sent any window-related field; only roundDeadlineAt,
            // actedThisWindow and decisionWindowStatus count at top level.
            var hasWindowMetadata = window != null
                                    || Has(json, "roundDeadlineAt") || Has(json, "actedThisWindow")
                                    || Has(json, "decisionWindowStatus");
            // Inside a window object simultaneous defaults to true; a payload with no window
            // metadata at all gives false whatever its simultaneous member says.
            var simultaneous = window != null
                ? window.OptBoolean("simultaneous", true)
                : hasWindowMetadata && json.OptBoolean("simultaneous", true);
            var serverWindowId = OptionalString(window, "actionWindowId")
                                 ?? OptionalString(window, "id")
                                 ?? OptionalString(window, "windowId")
                                 ?? OptionalString(json, "decisionWindowId")
                                 ?? OptionalString(json, "actionWindowId");
            return new BarsDecisionWindowSnapshot
            {
                id = serverWindowId ?? ("round-" + resolvedRound.ToString(CultureInfo.InvariantCulture) + "-"
                                        + (deadlineEpochMillis == null
                                            ? "pending"
                                            : deadlineEpochMillis.Value.ToString(CultureInfo.InvariantCulture))),
                roundNumber = resolvedRound,
                deadlineAt = deadlineAt,
                deadlineEpochMillis = deadlineEpochMillis,
                durationSeconds = durationSeconds,
                actedThisWindow = actedThisWindow,
                status = status,
                simultaneous = simultaneous,
                serverWindowId = serverWindowId
            };
        }

        /// <summary>
        /// Date and time with a T and a mandatory zone: Z or a signed hh:mm offset with optional
        /// :ss, plus up to nine fraction digits. Groups 1 to 6 are the fields, 7 the fraction, 8
        /// the Z, 9 the sign, 10 to 12 the offset.
        /// </summary>
        static readonly Regex Instant = new Regex(
            @"^(\d{4})-(\d{2})-(\d{2})[Tt](\d{2}):(\d{2}):(\d{2})(?:\.(\d{1,9}))?(?:([Zz])|([+-])(\d{2}):(\d{2})(?::(\d{2}))?)$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns null instead of throwing for null, blank, non-matching or out-of-range input.
        /// </summary>
        public static long? ParseDeadlineEpochMillis(string value)
        {
            if (value == null) return null;
            var text = BarsOnlineContract.KotlinTrim(value);
            if (text.Length == 0) return null;
            var m = Instant.Match(text);
            if (!m.Success) return null;
            // NumberStyles.None accepts only digits, no sign or whitespace.
            int Int(int group) => int.Parse(
                m.Groups[group].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture);

            var year = Int(1);
            var month = Int(2);
            var day = Int(3);
            var hour = Int(4);
            var minute = Int(5);
            var second = Int(6);
            // Leap years are honoured: 2024-02-29 passes, 2023-02-29 gives null, and second 60 is
            // refused. Math.Max keeps DaysInMonth from throwing on year 0000 so that input reaches
            // the year < 1 test and returns null.
            if (month < 1 || month > 12
                || day < 1 || day > DateTime.DaysInMonth(Math.Max(1, year), month)
                || year < 1
                || hour > 23 || minute > 59 || second > 59)
            {
                return null;
            }
            var offsetSeconds = 0;
            // Group 8 is the Z; when it did not match, the sign and offset groups did.
            if (!m.Groups[8].Success)
            {
                var offsetHour = Int(10);
                var offsetMinute = Int(11);
                var offsetSecond = m.Groups[12].Success ? Int(12) : 0;
                if (offsetHour > 18 || offsetMinute > 59 || offsetSecond > 59) return null;
                // For "-05:30" this gives -(5·3600 + 30·60) = -19800.
                offsetSeconds = (offsetHour * 3600 + offsetMinute * 60 + offsetSecond)
                                * (m.Groups[9].Value == "-" ? -1 : 1);
                // Caps the offset at 18 hours: +18:00 passes, +18:30 or +18:00:01 give null.
                if (Math.Abs(offsetSeconds) > 64800) return null;
            }
            // Seconds since 1970 for the wall time read as if it were UTC; earlier instants give a
            // negative count.
            var utcSeconds = (long)(new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc)
                                       - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // Subtracting the offset converts to UTC: 10:00:00+02:00 becomes 08:00:00Z.
            utcSeconds -= offsetSeconds;
            // The fraction is padded to nanoseconds, ".5" becoming 500000000, so the division
            // below yields 500 ms; digits past the millisecond are truncated, ".1239" giving 123.
            long nanos = m.Groups[7].Success
                ? long.Parse(m.Groups[7].Value.PadRight(9, '0'),
                    NumberStyles.None, CultureInfo.InvariantCulture)
                : 0;
            return checked(utcSeconds * 1000L + nanos / 1000000L);
        }

        /// <summary>
        /// Rounds partial seconds up and clamps past deadlines to 0: 1500 ms left gives 2, 400 ms
        /// overdue gives 0.
        /// </summary>
        public static long? RemainingSeconds(long? deadlineEpochMillis, long nowEpochMillis)
        {
            if (deadlineEpochMillis == null) return null;
            return Math.Max(0L,
                (long)Math.Ceiling((deadlineEpochMillis.Value - nowEpochMillis) / 1000.0));
        }

        /// <summary>
        /// Minutes are not wrapped into hours, so 3725 gives "62:05"; negatives show "00:00" and an
        /// unknown value "--:--".
        /// </summary>
        public static string Format(long? remainingSeconds)
        {
            if (remainingSeconds == null) return "--:--";
            var value = Math.Max(0L, remainingSeconds.Value);
            return (value / 60).ToString("00", CultureInfo.InvariantCulture) + ":"
                   + (value % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Having acted outranks an expired clock, and an unknown deadline counts as NORMAL. Bounds
        /// are inclusive: 30 is CRITICAL, 31 and 120 are WARNING, 121 is NORMAL.
        /// </summary>
        public static BarsDecisionWindowUrgency Urgency(long? remainingSeconds, bool actedThisWindow)
        {
            if (actedThisWindow) return BarsDecisionWindowUrgency.ACTED;
            if (remainingSeconds == null) return BarsDecisionWindowUrgency.NORMAL;
            if (remainingSeconds.Value <= 0) return BarsDecisionWindowUrgency.EXPIRED;
            if (remainingSeconds.Value <= 30) return BarsDecisionWindowUrgency.CRITICAL;
            if (remainingSeconds.Value <= 120) return BarsDecisionWindowUrgency.WARNING;
            return BarsDecisionWindowUrgency.NORMAL;
        }

        public static BarsDecisionWindowDisplay Display(BarsDecisionWindowSnapshot snapshot, long nowEpochMillis)
        {
            var remaining = RemainingSeconds(snapshot.deadlineEpochMillis, nowEpochMillis);
            var urgency = Urgency(remaining, snapshot.actedThisWindow);
            // Empty only for a NORMAL window whose deadline is known.
            var statusText = urgency == BarsDecisionWindowUrgency.ACTED ? "ACTION FILED"
                : urgency == BarsDecisionWindowUrgency.EXPIRED ? "WINDOW CLOSED"
                : urgency == BarsDecisionWindowUrgency.CRITICAL ? "CHOOSE NOW"
                : urgency == BarsDecisionWindowUrgency.WARNING ? "WINDOW CLOSING"
                : remaining == null ? "SYNCING DEADLINE" : "";
            // Share of the window still left, clamped to 0..1: 45 of 120 seconds gives 0.375. It
            // is 0 when the deadline or the window length is unknown.
            var progress = remaining == null || snapshot.durationSeconds <= 0
                ? 0f
                : Math.Min(1f, Math.Max(0f, (float)remaining.Value / snapshot.durationSeconds));
            var clock = Format(remaining);
            var window = snapshot.simultaneous ? "Everyone acts at the same time." : "This server is using the compatible action-window view.";
            // Promised only near or after the end of an unacted window whose length is known;
            // ACTED and NORMAL leave it empty.
            var next = snapshot.durationSeconds > 0 && (urgency == BarsDecisionWindowUrgency.WARNING
                                                        || urgency == BarsDecisionWindowUrgency.CRITICAL
                                                        || urgency == BarsDecisionWindowUrgency.EXPIRED)
                ? "A fresh " + WindowLengthLabel(snapshot.durationSeconds) + " window opens the moment this one ends."
                : "";
            return new BarsDecisionWindowDisplay
            {
                remainingSeconds = remaining,
                clockText = clock,
                urgency = urgency,
                progress = progress,
                statusText = statusText,
                nextWindowText = next,
                accessibilityText = (snapshot.actedThisWindow ? "Next window in" : "Your action window")
                                    + ", " + clock + " remaining. " + window + " " + statusText + "."
                                    + (next.Length == 0 ? "" : " " + next)
            };
        }

        /// <summary>
        /// Under a minute it counts seconds, otherwise whole minutes truncated: 45 gives
        /// "45-second", 90 gives "1-minute".
        /// </summary>
        public static string WindowLengthLabel(int durationSeconds)
        {
            int minutes = durationSeconds / 60;
            return minutes < 1 ? durationSeconds.ToString(CultureInfo.InvariantCulture) + "-second"
                : minutes.ToString(CultureInfo.InvariantCulture) + "-minute";
        }

        /// <summary>
        /// NeedsRefresh compares lowercased input against these, so each entry has to be lowercase.
        /// </summary>
        static readonly string[] RefreshCodes = { "version_conflict", "action_window_conflict", "round_conflict", "action_window_closed", "action_window_already_used" };
    }
}
