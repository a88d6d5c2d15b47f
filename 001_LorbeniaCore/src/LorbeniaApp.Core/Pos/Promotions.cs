namespace Lorbenia.Core.Pos;

/// <summary>
/// A promotion definition as an immutable record.
/// </summary>
public sealed record Promo(
    string Id = "",
    string Name = "",
    string Type = "",
    string Scope = "",
    double Value = 0.0,
    double BuyQty = 0.0,
    double GetQty = 0.0,
    string GetProductId = "",
    IReadOnlyList<string>? ProductIds = null,
    IReadOnlyList<string>? CategoryIds = null,
    IReadOnlyList<string>? BrandIds = null,
    long MinPurchase = 0,
    string? DateStart = null,
    string? DateEnd = null,
    string TimeStart = "",
    string TimeEnd = "",
    IReadOnlyList<int>? Days = null,
    string? StoreId = null,
    bool Status = false);

/// <summary>
/// A typed cart line the engine can read without re-parsing strings.
/// </summary>
public sealed record PromoLine(
    string ProductId,
    string VariantId,
    string CategoryId,
    string BrandId,
    long UnitPrice,
    double Qty);

/// <summary>
/// One promotion's effect on the cart.
/// Order is the whole-order discount; PerLine maps index → discount for
/// that line.
/// </summary>
public sealed record PromoResult(
    string Id,
    string Name,
    long Order,
    // lineIndex → amount
    IReadOnlyDictionary<int, long> PerLine)
{
    /// <summary>
    /// Combines the whole-order discount with every per-line amount, e.g. Order 500 with lines {0:
    /// 100, 2: 50} gives 650. An empty PerLine yields just Order; the long Sum is checked, so
    /// overflow throws.
    /// </summary>
    public long Total => Order + PerLine.Values.Sum();
}
