namespace Bars.Gameplay;

using System;
using System.Linq;
using System.Text;

/// The crowd policy: what a room with many residents in it shows, and where
/// the ones without a saved spot rest.
///
/// The room draws a bounded, keyed sample of its residents plus anyone with a
/// saved spot there. A resident without a saved spot reads at a stable home
/// spot derived from their identity and the room, so nobody flickers between
/// two derived spots as others come and go.
public static class RoomOccupancyRules
{
    public const int MaxVisibleOccupants = 50;

    /// FNV-1a over the value's UTF-8 bytes (64-bit, wrapping); the sampling key.
    public static long NativeHash(string value)
    {
        // The standard 64-bit FNV offset basis, written as a signed long.
        long hash = -3750763034362895579L;
        foreach (byte d in Encoding.UTF8.GetBytes(value ?? ""))
        {
            // This relies on C#'s default unchecked arithmetic, so the multiply wraps instead of
            // throwing.
            hash = (hash ^ d) * 1099511628211L;
        }
        return hash;
    }

    /// The sample rule: skip nulls, distinct by ordinal identity, sorted by
    /// room-keyed hash with the ordinal id as tie breaker, then capped.
    /// Independent of input order; the same room and residents yield the same
    /// sample, and a new room key yields a deterministically different one.
    public static string[] Visible(string roomId, System.Collections.Generic.IEnumerable<string> ids)
    {
        return (ids ?? Array.Empty<string>())
            .Where(id => id != null)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => NativeHash(roomId + "\0" + id))
            .ThenBy(id => id, StringComparer.Ordinal)
            .Take(MaxVisibleOccupants)
            .ToArray();
    }

    /// Where a resident with no stored spot is presumed to be: a stable grid
    /// cell derived from their identity and the room.
    public static RoomPoint HomeSpot(string roomId, string residentId)
    {
        long h = RoomActivityRules.StableHash(roomId + "|" + residentId + "|home-spot");
        // The column is taken from h % 15 and the row from (h / 15) % 11, so both depend only on
        // room and resident.
        return RoomSimulationRules.Spot((int)(h % 15), (int)((h / 15) % 11));
    }

    /// The occupants the room draws, in draw order: the keyed sample of present
    /// residents first, then present residents with a saved spot who fell
    /// outside the sample. A resident with a saved spot keeps it; one without
    /// reads at their home spot, moved off every spot already taken, the
    /// player's included.
    public static System.Collections.Generic.List<(string Id, RoomPoint Point)> Drawn(
        string roomId,
        System.Collections.Generic.IEnumerable<string> present,
        System.Collections.Generic.IEnumerable<RoomResidentPosition> saved,
        RoomPoint? player)
    {
        var here = new System.Collections.Generic.HashSet<string>(
            (present ?? Array.Empty<string>()).Where(id => id != null), System.StringComparer.Ordinal);
        var stored = new System.Collections.Generic.Dictionary<string, RoomPoint>(System.StringComparer.Ordinal);
        // Residents present here with a saved spot; the first saved spot wins.
        var unsaved = new System.Collections.Generic.List<string>();
        foreach (var fix in saved ?? Array.Empty<RoomResidentPosition>())
        {
            // Only residents in the present set count, and a later saved entry for the same
            // resident is ignored.
            if (fix != null && fix.residentId != null && fix.point != null && here.Contains(fix.residentId)
                && !stored.ContainsKey(fix.residentId))
            {
                stored[fix.residentId] = fix.point;
                unsaved.Add(fix.residentId);
            }
        }
        // Saved spots and the player's are claimed before any home spot is
        // placed, so a presumed spot never lands on someone else's.
        var sample = Visible(roomId, here);
        var inSample = new System.Collections.Generic.HashSet<string>(sample, System.StringComparer.Ordinal);
        // Residents outside the sample appear only if they have a saved spot; unsampled residents
        // without one are not drawn.
        var order = sample.Concat(unsaved.Where(id => !inSample.Contains(id))).ToArray();
        var floor = new System.Collections.Generic.List<RoomPoint>();
        // The player's spot is claimed first, so no derived spot lands on it.
        if (player != null) floor.Add(player);
        foreach (var id in order)
        {
            if (stored.TryGetValue(id, out var p)) floor.Add(p);
        }
        var drawn = new System.Collections.Generic.List<(string Id, RoomPoint Point)>();
        foreach (var id in order)
        {
            if (stored.TryGetValue(id, out var ownSpot)) drawn.Add((id, ownSpot));
            else
            {
                var spot = RoomSimulationRules.SpotFor(RoomOccupancyRules.HomeSpot(roomId, id), floor);
                // Each placed home spot is claimed, so later residents in draw order step around
                // earlier ones. Changing the order therefore moves people.
                floor.Add(spot);
                drawn.Add((id, spot));
            }
        }
        return drawn;
    }

}
