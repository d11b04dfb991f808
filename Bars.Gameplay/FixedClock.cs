/*
 * Tracks fixed-length rounds on an epoch-millisecond clock and records at most one action per
 * round. At computes the round that contains a given time, and Normalize validates and copies a
 * stored window. RollForward replaces the window with the current round once time leaves its
 * bounds. MarkActed runs that roll before deciding an action's status. Callers always get a copy
 * or a new window, so the passed window is never modified.
 */
using System;
using System.Text.RegularExpressions;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class FixedWindow
    {
        public int schemaVersion = 2; public long roundId;
        public long startedAtEpochMillis; public long deadlineEpochMillis;
        public bool acted; public string lastActionId = "";
        public FixedWindow Copy() { return (FixedWindow)MemberwiseClone(); }
    }
    public enum ActStatus { Applied, Duplicate, AlreadyActed, StaleRound, InvalidActionId }
    public sealed class WindowResult { public FixedWindow state; public ActStatus status; }

    public static class FixedClock
    {
        /// <summary>
        /// Accepts 8 to 64 characters; the first must be alphanumeric, and the rest may also be a
        /// dot, underscore, colon or hyphen.
        /// </summary>
        static readonly Regex ValidId = new Regex("\\A[A-Za-z0-9][A-Za-z0-9._:-]{7,63}\\z");
        public const long Duration = 1800000;
        public static bool ValidActionId(string id) { return id != null && ValidId.IsMatch(id); }

        public static FixedWindow At(long now, long duration = Duration)
        {
            if (now < 0 || duration < 60000 || duration > 86400000) throw new ArgumentOutOfRangeException("now");
            // Integer division floors to the round start: now 3,700,000 with the default 1,800,000
            // gives start 3,600,000, round 2 and deadline 5,400,000.
            long start = (now / duration) * duration;
            return new FixedWindow { roundId = start / duration, startedAtEpochMillis = start, deadlineEpochMillis = checked(start + duration) };
        }

        public static FixedWindow Normalize(FixedWindow state)
        {
            if (state == null || state.schemaVersion < 1 || state.schemaVersion > 2) throw new ArgumentException("Unsupported window schema");
            long dur = checked(state.deadlineEpochMillis - state.startedAtEpochMillis);
            if (state.startedAtEpochMillis < 0 || dur < 60000 || dur > 86400000 || state.roundId != state.startedAtEpochMillis / dur)
                throw new ArgumentException("Invalid window bounds");
            var result = state.Copy(); result.schemaVersion = 2;
            string current = (state.lastActionId ?? "").Trim();
            // A window that has not acted keeps no action id; otherwise the stored id is trimmed
            // and cut to 64 characters.
            result.lastActionId = state.acted ? current.Substring(0, Math.Min(64, current.Length)) : "";
            return result;
        }

        public static FixedWindow RollForward(FixedWindow state, long now)
        {
            if (now < 0) throw new ArgumentOutOfRangeException("now");
            FixedWindow s = Normalize(state);
            // A new round keeps the stored window's duration.
            return now < s.startedAtEpochMillis || now >= s.deadlineEpochMillis ? At(now, s.deadlineEpochMillis - s.startedAtEpochMillis) : s;
        }

        public static WindowResult MarkActed(FixedWindow state, long now, string actionId, long expectedRound)
        {
            FixedWindow s = RollForward(state, now); string id = (actionId ?? "").Trim();
            // Checks run in order: a bad id first, then a mismatch with the rolled-forward round,
            // then whether the round has already acted. A repeat of the same id reports Duplicate
            // rather than AlreadyActed.
            ActStatus status = !ValidActionId(id) ? ActStatus.InvalidActionId : expectedRound != s.roundId ? ActStatus.StaleRound : s.acted ? (s.lastActionId == id ? ActStatus.Duplicate : ActStatus.AlreadyActed) : ActStatus.Applied;
            if (status == ActStatus.Applied) { s.acted = true; s.lastActionId = id; }
            return new WindowResult { state = s, status = status };
        }
    }
}
