/*
 * Decides whether a character may buy and wear makeup and carries out purchases as pure functions.
 * Refusal compares sex, role and day against the catalog's who block and returns the first failing
 * message, and CanWear turns that into a yes or no. Purchase checks the product, ownership and
 * credits, and returns a new result instead of changing its inputs. Summary builds a short locker
 * status line.
 */
namespace Bars.Gameplay;

public static class MakeupRules
{
    public const string NotAWomensCounter = "Makeup is sold at the women's institutions' commissary counter.";
    public const string NotGeneralPopulation = "Makeup is commissary for the women in general population.";
    public const string InIntake = "Arrivals in intake keep authorized hygiene items only; makeup is sold after the first night.";
    public const string NotSold = "That makeup is not sold here.";

    /// <summary>
    /// Checks run in a fixed order, so a caller who fails on sex gets the counter message even if
    /// role and day fail too. Null means no refusal. Sex is compared without case and with null
    /// read as empty, while role must match exactly. With afterIntake set, day 1 returns InIntake
    /// and day 2 passes.
    /// </summary>
    public static string Refusal(CosmeticsCatalog catalog, string sex, string role, int day)
    {
        if (!string.Equals(sex ?? "", catalog.who.sex, StringComparison.OrdinalIgnoreCase)) return NotAWomensCounter;
        if (role != catalog.who.role) return NotGeneralPopulation;
        if (catalog.who.afterIntake && day <= 1) return InIntake;
        return null;
    }

    /// <summary>
    /// A null catalog gives false here, because Refusal would dereference it.
    /// </summary>
    public static bool CanWear(CosmeticsCatalog catalog, string sex, string role, int day)
        => catalog is not null && Refusal(catalog, sex, role, day) is null;

    /// <summary>
    /// Refusals leave credits and owned unset, so callers should read them only when refused is
    /// false. Example: price 30 with 22 credits asks for 8 more. A success builds a new owned array
    /// with the id appended.
    /// </summary>
    public static MakeupPurchase Purchase(CosmeticsCatalog catalog, string productId, int credits,
                                          IReadOnlyCollection<string> owned)
    {
        var product = catalog.Product(productId);
        if (product is null) return new MakeupPurchase { refused = true, unknownProduct = true, message = NotSold };
        if (owned.Contains(product.id)) return new MakeupPurchase
        {
            refused = true,
            message = $"{product.name} is already in your locker: one of each is the limit."
        };
        if (credits < product.price) return new MakeupPurchase
        {
            refused = true,
            message = $"You need {product.price - credits} more credits for {product.name.ToLowerInvariant()}."
        };
        return new MakeupPurchase
        {
            credits = credits - product.price,
            owned = owned.Concat(new[] { product.id }).ToArray(),
            message = $"{product.name} is in your locker. Put it on at the mirror."
        };
    }

    public static string Summary(CosmeticsCatalog catalog, IReadOnlyCollection<string> owned, MakeupLook today)
    {
        // Ids no longer in the catalog are not counted, while the denominator is the whole
        // catalog.
        var carried = owned.Count(id => catalog.Product(id) is not null);
        if (carried == 0) return "No makeup yet - buy it at the commissary";
        if (today.Bare) return $"Bare-faced today - {carried} of {catalog.products.Length} products in your locker";
        return "Made up today - it comes off tonight";
    }
}
