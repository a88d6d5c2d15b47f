namespace Lorbenia.Core.Pos;

/// <summary>Kategori produk.</summary>
public sealed record CatalogCategory(
    string Id = "",
    string Name = "",
    string ImageUrl = "",
    string ParentId = null
);
