using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay {

/// <summary>
/// The makeup one inmate is wearing, and for which day.
/// </summary>
public sealed class MakeupLook {
    /// <summary>The highest level one product reaches.</summary>
    public const int MaxLevel = 3;

    /// <summary>The game day the levels were bought or advanced on. 0 is from before any was.</summary>
    public readonly int day;
    /// <summary>
    /// Ordinal ordering makes Levels and Encode come out in the same order on every run.
    /// </summary>
    private readonly SortedDictionary<string, int> levels;

    public MakeupLook(int day = 0, IEnumerable<KeyValuePair<string, int>>? levels = null) {
        this.day = day;
        this.levels = new SortedDictionary<string, int>(StringComparer.Ordinal);
        if (levels != null) {
            // Zero or negative levels are dropped, and anything above 3 is stored as 3.
            foreach (var e in levels) if (e.Value > 0) this.levels[e.Key] = Math.Min(MaxLevel, e.Value);
        }
    }

    /// <summary>One product's level, 0 meaning none.</summary>
    public int Level(string? productId) =>
        levels.TryGetValue(productId ?? "", out var v) ? Math.Max(0, Math.Min(MaxLevel, v)) : 0;

    /// <summary>
    /// A look with no entries is also bare.
    /// </summary>
    public bool Bare => levels.Values.All(v => v <= 0);

    /// <summary>
    /// What is worn and how far, ordered by product id.
    /// </summary>
    public IEnumerable<KeyValuePair<string, int>> Levels => levels;

    /// <summary>
    /// This look if it is for today; otherwise a bare look for today.
    /// </summary>
    public MakeupLook OnDay(int today) => day == today ? this : new MakeupLook(today);

    /// <summary>
    /// A look in which this product is worn one level higher and every other product on its
    /// layer is taken off. Only the answer here; what it costs is the transaction's.
    /// </summary>
    public MakeupLook More(CosmeticsCatalog catalog, string productId, int today) {
        // An id not found in the catalog returns this look unchanged, even on a different day.
        var product = catalog.Product(productId);
        if (product == null) return this;
        var next = new SortedDictionary<string, int>(StringComparer.Ordinal);
        // A new day starts from a bare face.
        if (day == today) foreach (var e in levels) next[e.Key] = e.Value;
        int was = next.TryGetValue(productId, out var current) ? current : 0;
        next[productId] = Math.Min(MaxLevel, was + 1);
        // Wearing a product takes off the other products on its layer, so each layer holds at most
        // one product.
        foreach (var other in catalog.products.Where(p => p.id != productId && p.layer == product.layer))
            next.Remove(other.id);
        return new MakeupLook(today, next);
    }

    /// <summary>
    /// A look in which this product is worn one level lower, and taken off once it reaches 0.
    /// A new day starts from a bare face.
    /// </summary>
    public MakeupLook Less(string? productId, int today) {
        var next = new SortedDictionary<string, int>(StringComparer.Ordinal);
        if (day == today) foreach (var e in levels) next[e.Key] = e.Value;
        int now = (next.TryGetValue(productId ?? "", out var v) ? v : 0) - 1;
        // A product that was not worn stays absent. A null id is treated as the empty key.
        if (now <= 0) next.Remove(productId ?? ""); else next[productId!] = now;
        return new MakeupLook(today, next);
    }

    /// <summary>
    /// Format: "day;id:level,id:level". An empty look encodes as "day;".
    /// </summary>
    public string Encode() => $"{day};{string.Join(",", levels.Where(e => e.Value > 0).Select(e => $"{e.Key}:{Math.Max(1, Math.Min(MaxLevel, e.Value))}"))}";

    /// <summary>
    /// Blank or unreadable input gives a bare day-0 look. Entries for products not in the catalog,
    /// or a null catalog, are dropped rather than failing.
    /// </summary>
    public static MakeupLook Decode(string? value, CosmeticsCatalog? catalog) {
        if (string.IsNullOrWhiteSpace(value)) return new MakeupLook();
        int separator = value.IndexOf(';');
        if (!int.TryParse(separator < 0 ? value : value.Substring(0, separator), out int day)) return new MakeupLook();
        var levels = new Dictionary<string, int>(StringComparer.Ordinal);
        if (separator >= 0)
            foreach (var entry in value.Substring(separator + 1).Split(','))
            {
                int colon = entry.IndexOf(':');
                if (colon > 0 && catalog?.Product(entry.Substring(0, colon)) != null
                    && int.TryParse(entry.Substring(colon + 1), out int level) && level >= 1)
                    levels[entry.Substring(0, colon)] = Math.Min(MaxLevel, level);
            }
        return new MakeupLook(day, levels);
    }
}

/// <summary>One attempt to take something from the cosmetics catalog.</summary>
public sealed class MakeupPurchase {
    public bool refused;
    public bool unknownProduct;
    public string message;
    public int credits;
    public string[] owned;
}
}
