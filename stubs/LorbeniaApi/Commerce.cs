using System.Text.Json.Nodes;

namespace Lorbenia.Api;

// The shop's goods and their stock, shared by every area of the stand-in: the catalog defines the
// products, and sales, stock documents and purchases all move the one stock ledger below.
public sealed partial class State
{
    public List<Category> Categories { get; set; } = [];
    public List<Brand> Brands { get; set; } = [];
    public List<UnitRow> UnitNames { get; set; } = [];
    public List<ModifierGroup> ModifierGroups { get; set; } = [];
    /// <summary>Every change of stock, oldest first; a balance is the sum of its rows.</summary>
    public List<Movement> Moves { get; set; } = [];
    /// <summary>Each tracked unit by its number, where it is and whether it is still in stock.</summary>
    public List<SerialUnit> SerialUnits { get; set; } = [];
    public List<Batch> Batches { get; set; } = [];

    /// <summary>Books the seed's opening stock, serials and batches into the ledger once, at load.</summary>
    State Opened()
    {
        var first = Stores.FirstOrDefault()?.Id ?? "";
        foreach (var p in Products)
        {
            if (p.Variants.Count == 0 && p.Stock != 0 && !p.HasSerial) Move(first, p.Id, "", p.Stock, "opening", "seed");
            foreach (var v in p.Variants.Where(v => v.Stock != 0)) Move(first, p.Id, v.Id, v.Stock, "opening", "seed");
        }
        foreach (var u in SerialUnits.Where(u => u.Status == "in_stock"))
        {
            if (u.StoreId.Length == 0) u.StoreId = first;
            Move(u.StoreId, u.ProductId, u.VariantId, 1, "opening", "seed");
        }
        foreach (var b in Batches)
        {
            if (b.StoreId.Length == 0) b.StoreId = first;
            Move(b.StoreId, b.ProductId, b.VariantId, b.Qty, "opening", "seed");
        }
        return this;
    }

    /// <summary>Adds one ledger row; a positive quantity comes in, a negative one goes out.</summary>
    public Movement Move(string store, string product, string variant, double qty, string kind, string reference, string note = "")
    {
        var row = new Movement(Guid.NewGuid().ToString("N"), DateTime.UtcNow, store, product, variant, Math.Round(qty, 6), kind, reference, note);
        Moves.Add(row);
        Moved(row);
        return row;
    }

    /// <summary>The stock of one product (and variant) at one store; an empty store sums every store.</summary>
    public double Qty(string store, string product, string variant = "") =>
        Math.Round(Moves.Where(m => m.ProductId == product && m.VariantId == variant && (store.Length == 0 || m.StoreId == store)).Sum(m => m.Qty), 6);

    public Product? Product(string id) => Products.FirstOrDefault(p => p.Id == id);
}

public sealed record Movement(string Id, DateTime At, string StoreId, string ProductId, string VariantId, double Qty,
    string Kind, string Reference, string Note);

public sealed class Variant
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public long Price { get; set; }
    public long Cost { get; set; }
    public long WholesalePrice { get; set; }
    public Dictionary<string, string> Attributes { get; set; } = [];
    /// <summary>Opening stock at the first store.</summary>
    public double Stock { get; set; }
}

public sealed class Category
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ParentId { get; set; } = "";
    public string ImageUrl { get; set; } = "";
}

public sealed class Brand
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    public string Description { get; set; } = "";
    public string BannerUrl { get; set; } = "";
    public bool Status { get; set; } = true;
}

public sealed class UnitRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Short { get; set; } = "";
}

public sealed class ModifierGroup
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int MinSelect { get; set; }
    public int MaxSelect { get; set; } = 1;
    public bool Required { get; set; }
    public List<ModifierOption> Options { get; set; } = [];
}

public sealed class ModifierOption
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long Price { get; set; }
    public bool IsDefault { get; set; }
}

/// <summary>A sale unit of a product: <see cref="Factor"/> base pieces at an optional own price.</summary>
public sealed class PackUnit
{
    public string Id { get; set; } = "";
    public string VariantId { get; set; } = "";
    public string Name { get; set; } = "";
    public double Factor { get; set; } = 1;
    public long? Price { get; set; }
    public int Position { get; set; }
}

public sealed class Barcode
{
    public string Code { get; set; } = "";
    public string VariantId { get; set; } = "";
    public string? UnitId { get; set; }
}

public sealed class QtyTier
{
    public string VariantId { get; set; } = "";
    public double MinQty { get; set; }
    public long UnitPrice { get; set; }
}

public sealed class SerialUnit
{
    public string Id { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string VariantId { get; set; } = "";
    public string StoreId { get; set; } = "";
    public string Number { get; set; } = "";
    /// <summary>in_stock, sold or returned to a supplier.</summary>
    public string Status { get; set; } = "in_stock";
}

public sealed class Batch
{
    public string Id { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string VariantId { get; set; } = "";
    public string StoreId { get; set; } = "";
    public string BatchNo { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    /// <summary>What is left of the batch; the ledger books the same changes against its product.</summary>
    public double Qty { get; set; }
}
