namespace Bars.Gameplay;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A journey marker's route and progress, as the shell interpolates them. Kept
/// platform-free: x and y are 0..1 placement units, mapped onto the stage by
/// the shell, and a duration of zero or less completes at once rather than
/// needing time to pass.
/// </summary>
public static class RoomJourneyPath
{
    private static float Unit(float v) => v < 0 ? 0 : v > 1 ? 1 : v;

    /// The marker's 0..1 position along its route at <paramref name="fraction"/>
    /// of the journey, by fraction-ordered waypoints. A fraction before the first
    /// waypoint rests on it; one past the last rests on the last. A journey with
    /// no waypoints rests at the stage's centre.
    public static (float x, float y) PositionAt(float fraction, IReadOnlyList<(float F, float X, float Y)>? points)
    {
        if (points == null || points.Count == 0) return (0.5f, 0.5f);
        float progress = Unit(fraction);
        // Sorting makes a copy, so the caller's list keeps its order. OrderBy is stable, so
        // waypoints sharing a fraction keep their given order.
        var p = points.OrderBy(p => p.F).ToList();
        if (progress <= p[0].F) return (p[0].X, p[0].Y);
        if (progress >= p[^1].F) return (p[^1].X, p[^1].Y);
        // The checks above put progress strictly between the first and last fractions, so
        // FindIndex finds at least index 1. The Max keeps next - 1 from going below zero.
        int next = Math.Max(1, p.FindIndex(p => p.F >= progress));
        var a = p[next - 1]; var b = p[next];
        float span = b.F - a.F;
        // A zero or NaN span would divide badly, so it is replaced by 1.
        if (!(span > 0)) span = 1;
        // Example: from (F 0, X 0, Y 0) to (F 1, X 1, Y 0.5) at fraction 0.25, this gives (0.25,
        // 0.125).
        float amt = Unit((progress - a.F) / span);
        return (a.X + (b.X - a.X) * amt, a.Y + (b.Y - a.Y) * amt);
    }

    /// (nowMillis - startedAt) / durationMillis, clamped to 0..1; a duration of
    /// zero or less resolves to the destination at once rather than never
    /// passing time at all.
    public static float ProgressAt(long nowMillis, long startedAt, long durationMillis) =>
        durationMillis <= 0 ? 1f : Unit((float)(nowMillis - startedAt) / durationMillis);
}
