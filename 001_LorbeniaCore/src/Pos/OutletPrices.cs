namespace Lorbenia.Core.Pos;

/// <summary>
/// An outlet's price for one variant. Null columns fall back to the product's base price.
/// When several rows share a (product, variant), the last one wins.
/// </summary>
public sealed record OutletPrice(string ProductId, string VariantId, long? Price, long? Wholesale);

/// <summary>What the outlet charges for each variant.</summary>
public sealed class OutletPrices
{
    private readonly Dictionary<(string product, string variant), OutletPrice> byKey;

    public OutletPrices(IEnumerable<OutletPrice> rows)
    {
        // GroupBy keeps input order within a group, so Last() takes the final row given for that
        // key.
        byKey = rows
            .GroupBy(r => (r.ProductId, r.VariantId))
            .ToDictionary(g => g.Key, g => g.Last());
    }

    /// <summary>Resolve a variant's prices, falling back to the base price when the outlet has no row for it.</summary>
    public (long price, long wholesale) Resolve(
        string productId,
        string variantId,
        long basePrice,
        long baseWholesale
    )
    {
        if (!byKey.TryGetValue((productId, variantId), out var row))
            return (basePrice, baseWholesale);
        // Each column falls back separately; a row with both columns null acts like no row.
        return (row.Price ?? basePrice, row.Wholesale ?? baseWholesale);
    }
}
