/*
 * Builds a BarsLiveAppointments snapshot from the parsed game JSON by reading the "appointments"
 * object, its "catalog" object and the "queue" array. Small lenient helpers turn absent or
 * mistyped fields into "", 0, false or empty arrays instead of failing. Kinds and queue records
 * are mapped first, and any whose id is blank are then dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bars.Gameplay;

namespace Bars.Online;

public static class BarsLiveAppointmentsReader
{
    private static string Text(BarsJsonValue? json, string key)
    {
        return json is not null && json.TryGet(key, out var value) && value.kind == BarsJsonKind.String ? value.AsString() : "";
    }

    private static int Int(BarsJsonValue? json, string key)
    {
        if (json is null || !json.TryGet(key, out var value) || value.kind != BarsJsonKind.Number) return 0;
        var integer = value.AsLong();
        // Whole numbers are clamped into int range before narrowing, so 5000000000 reads as
        // int.MaxValue instead of wrapping.
        if (integer is not null) return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, integer.Value));
        var real = value.AsDouble();
        // Fractional numbers are truncated toward zero and then clamped, so 2.9 reads as 2 and
        // -2.9 as -2.
        return real is null ? 0 : (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Truncate(real.Value)));
    }

    private static bool Bool(BarsJsonValue? json, string key)
    {
        if (json is null || !json.TryGet(key, out var value)) return false;
        if (value.kind == BarsJsonKind.Boolean) return value.AsBoolean() == true;
        // Only a JSON boolean or the string "true" in any casing counts as true; "yes", 1 or a
        // missing key all give false.
        return value.kind == BarsJsonKind.String && value.AsString().Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<BarsJsonValue> Objects(BarsJsonValue? array)
    {
        return array is null ? [] : array.Items.Where(v => v.kind == BarsJsonKind.Object);
    }

    private static string[] Strings(BarsJsonValue? array)
    {
        return array is null ? [] : array.Items.Where(v => v.kind == BarsJsonKind.String).Select(v => v.AsString()).ToArray();
    }

    private static int[] Ints(BarsJsonValue? array)
    {
        if (array is null) return [];
        var values = new List<int>();
        foreach (var item in array.Items)
        {
            // Items that aren't numbers are skipped, so the result can be shorter than the source
            // array and indexes won't line up with it.
            if (item.kind != BarsJsonKind.Number) continue;
            var integer = item.AsLong();
            if (integer is not null) values.Add((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, integer.Value)));
            else { var real = item.AsDouble(); if (real is not null) values.Add((int)Math.Truncate(real.Value)); }
        }
        return values.ToArray();
    }

    public static BarsLiveAppointments Read(BarsJsonValue? game)
    {
        var root = game?.OptObject("appointments");
        // With no appointments object the result keeps present false and every array empty.
        if (root is null) return new BarsLiveAppointments();
        var catalog = root.OptObject("catalog");
        // A maxOpen of zero, below zero or missing falls back to 6, while a catalog value of 3 is
        // kept as 3.
        var maxOpen = catalog is null ? 0 : Int(catalog, "maxOpen");
        return new BarsLiveAppointments
        {
            present = true,
            visible = Bool(root, "visible"),
            maxOpen = maxOpen > 0 ? maxOpen : 6,
            lastNotice = Text(root, "lastNotice"),
            momentTitles = Strings(catalog?.OptArray("momentTitles")),
            kinds = Objects(catalog?.OptArray("kinds")).Select(k => new BarsLiveAppointmentKind
            {
                id = Text(k, "id"), name = Text(k, "name"), summary = Text(k, "summary"), roomId = Text(k, "roomId"), roomName = Text(k, "roomName"),
                moments = Ints(k.OptArray("moments")), approvalPercent = Int(k, "approvalPercent"), creditCost = Int(k, "creditCost"), staminaCost = Int(k, "staminaCost"),
                visitation = Bool(k, "visitation"),
            }).Where(k => !string.IsNullOrWhiteSpace(k.id)).ToArray(),
            queue = Objects(root.OptArray("queue")).Select(a => new AppointmentRecord
            {
                id = Text(a, "id"), kindId = Text(a, "kindId"), status = Text(a, "status"), day = Int(a, "day"), momentIndex = Int(a, "momentIndex"),
                note = Text(a, "note"), contactId = Text(a, "contactId"),
            }).Where(a => !string.IsNullOrWhiteSpace(a.id)).ToArray(),
        };
    }
}
