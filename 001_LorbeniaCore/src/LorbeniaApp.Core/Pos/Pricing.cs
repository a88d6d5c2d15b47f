namespace Lorbenia.Core.Pos;

/// <summary>
/// Everything needed to price one cart line.
/// </summary>
public sealed record LineInput(
    long UnitPrice,
    double Qty,
    long Discount,
    TaxRule Tax);
