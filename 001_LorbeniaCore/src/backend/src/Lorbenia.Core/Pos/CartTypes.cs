namespace Lorbenia.Core.Pos;

/// <summary>A variant as the cart's downstream sees it. Empty strings read as nil.</summary>
public sealed record CatalogVariant
{
    /// <summary>
    /// ToLine stores an empty Id where there is no variant.
    /// </summary>
    public string Id { get; init; } = "";
    public string ProductId { get; init; } = "";
    /// <summary>
    /// An empty Code makes ToLine use the product's code instead.
    /// </summary>
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public long Price { get; init; }
    public long Cost { get; init; }
    public long WholesalePrice { get; init; }
    public IReadOnlyDictionary<string, string> Attributes { get; init; } = new Dictionary<string, string>();
    public double Qty { get; init; }
}
