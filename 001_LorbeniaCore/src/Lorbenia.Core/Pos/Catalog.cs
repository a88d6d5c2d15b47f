using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorbenia.Core.Pos;

/// <summary>
/// Record equality compares these lists and dictionaries by reference, so two catalogs with equal
/// contents held in separate collections are not equal.
/// </summary>
public sealed record Catalog
{
    public string StoreId { get; init; } = "";

    public IReadOnlyList<CatalogProduct> Products { get; init; } = Array.Empty<CatalogProduct>();
    public IReadOnlyList<CatalogCategory> Categories { get; init; } = Array.Empty<CatalogCategory>();
    public IReadOnlyList<CatalogBrand> Brands { get; init; } = Array.Empty<CatalogBrand>();
    public IReadOnlyList<PriceGroup> PriceGroups { get; init; } = Array.Empty<PriceGroup>();
    public IReadOnlyList<Tier> Tiers { get; init; } = Array.Empty<Tier>();

    public IReadOnlyDictionary<string, IReadOnlyList<PackUnit>> Units { get; init; }
        = new Dictionary<string, IReadOnlyList<PackUnit>>();

    public IReadOnlyDictionary<string, IReadOnlyList<BarcodeRow>> Barcodes { get; init; }
        = new Dictionary<string, IReadOnlyList<BarcodeRow>>();

    public IReadOnlyList<CatalogBatch> Batches { get; init; } = Array.Empty<CatalogBatch>();

    /// <summary>The serial numbers in stock per product id; a product whose roster was cut off is in <see cref="SerialsTruncated"/>.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<CatalogSerial>> Serials { get; init; }
        = new Dictionary<string, IReadOnlyList<CatalogSerial>>();
    public IReadOnlyList<string> SerialsTruncated { get; init; } = Array.Empty<string>();
    public IReadOnlyList<Promo> Promotions { get; init; } = Array.Empty<Promo>();
    public IReadOnlyList<PosTable> Tables { get; init; } = Array.Empty<PosTable>();
    public IReadOnlyList<ModifierGroup> ModifierGroups { get; init; } = Array.Empty<ModifierGroup>();

    public IReadOnlyDictionary<string, IReadOnlyList<string>> ProductModifiers { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>();

    public TaxRule Tax { get; init; } = new(false, 0, false, "");
    public bool SplitBill { get; init; }
    public CashierRules Cashier { get; init; } = new(false, 0, "all", false, "", false, 0, "nearest", "cash");

    public bool QtyPricing { get; init; }

    public bool PromotionsOn { get; init; }
    public bool VouchersOn { get; init; }
    public Loyalty Loyalty { get; init; } = new(false, 0, 0, 0);

    public string SnapshotVersion { get; init; } = "";

    public long FetchedAt { get; init; }

    public string Source { get; init; } = "api";

    /// <summary>Variant-filtered unit rows for a product: a restricted unit only surfaces for its variant.</summary>
    public IReadOnlyList<PackUnit> UnitsOf(string productId, string variantId = "")
    {
        // An unknown product gets an empty list, never null.
        if (!Units.TryGetValue(productId, out var rows)) return Array.Empty<PackUnit>();
        // A row with an empty VariantId applies to every variant, while a tagged row matches only
        // that exact variant. With the default empty variantId, only untagged rows come back.
        return [.. rows.Where(u => u.VariantId.Length == 0 || u.VariantId == variantId)];
    }

    /// <summary>
    /// A product's modifier groups, in the order the back-office assigned them, with empty groups
    /// left out — a group with no options has nothing for the cashier to pick.
    /// </summary>
    public IReadOnlyList<ModifierGroup> GroupsFor(string productId)
    {
        if (!ProductModifiers.TryGetValue(productId, out var ids)) return Array.Empty<ModifierGroup>();
        // An id with no matching group gives null from FirstOrDefault, and OfType drops it, so
        // stale assignments vanish without error. A repeated id returns its group twice, and each
        // lookup scans the whole group list.
        return [.. ids.Select(id => ModifierGroups.FirstOrDefault(g => g.Id == id))
            .OfType<ModifierGroup>()
            .Where(g => g.Options.Count > 0)];
    }
}
