using System;
using System.Linq;

namespace Bars.Gameplay {
/// <summary>One takeable thing from the cosmetics catalog.</summary>
[Serializable] public sealed class CosmeticProduct {
    /// <summary>
    /// Must start with "makeup-" and be unique within the catalog, or Validate refuses the catalog.
    /// </summary>
    public string id;
    public string name;
    public string description;
    /// <summary>Credits.</summary>
    public int price;
    /// <summary>0 goes on first. Products on the same layer replace one another.</summary>
    public int layer;

    public CosmeticProduct() { }
}

/// <summary>
/// Who a cosmetics catalog applies to, and in which state.
/// </summary>
[Serializable] public sealed class CosmeticsWho {
    public string sex;
    public string role;
    public bool afterIntake;

    public CosmeticsWho() { }
}

/// <summary>
/// The cosmetics catalog: what is on sale, what it costs, and on which layer it is worn.
/// </summary>
[Serializable] public sealed class CosmeticsCatalog {
    public int schemaVersion;
    public int lockerLimit;
    public string decision;
    public string source;
    public CosmeticsWho who;
    public CosmeticProduct[] products;

    public CosmeticProduct Product(string id) => products?.FirstOrDefault(p => p.id == id);

    /// <summary>The products by layer, and within a layer in the catalog's own order. Sorted
    /// into a copy rather than in place.</summary>
    public CosmeticProduct[] InLayerOrder => products.OrderBy(p => p.layer)
                                                     .ThenBy(p => Array.IndexOf(products, p))
                                                     .ToArray();

    /// <summary>
    /// Refused rather than guessed past: schema version 1, the <b>ADR-102</b> decision only, a
    /// locker of one, a female inmate after intake, and no duplicate product id anywhere in the
    /// file, because {products} being an array would otherwise let a second product be silently
    /// ignored. Every product is a {makeup-} one with a name, a description, a positive price and
    /// a layer of at least 0.
    /// </summary>
    public void Validate() {
        // Validate checks that every id is unique. Product lookups return the first match, so a
        // duplicate would hide the later product.
        bool ok = schemaVersion == 1
            && decision == "ADR-102"
            && lockerLimit == 1
            && who != null && who.sex == "Female" && who.role == "Inmate" && who.afterIntake
            && products != null && products.Length > 0
            && !products.Any(p => p == null)
            && products.Select(p => p.id).Distinct(StringComparer.Ordinal).Count() == products.Length
            && !products.Any(p => string.IsNullOrWhiteSpace(p.id) || !p.id.StartsWith("makeup-", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(p.name) || string.IsNullOrWhiteSpace(p.description)
                || p.price < 1 || p.layer < 0);
        // A single exception covers every failure, so the message does not say which rule failed.
        if (!ok) throw new ArgumentException("Unsupported cosmetics catalog");
    }
}
}
