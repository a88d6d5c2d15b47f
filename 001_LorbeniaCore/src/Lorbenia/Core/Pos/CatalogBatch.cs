namespace Lorbenia.Core.Pos;

/// <summary>Stok per batch produk.</summary>
public sealed record CatalogBatch(
    string Id = "",
    string ProductId = "",
    string VariantId = "",
    string BatchNo = "",
    string ExpiresAt = null,
    double Qty = 0
);
