using System.Text.Json;
using Lorbenia.Core.Settings;

namespace Lorbenia.Api;

/// <summary>Everything the stand-in knows, in memory. Lock <see cref="Gate"/> around changes.</summary>
public sealed partial class State
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public object Gate { get; } = new();
    public Tenant Tenant { get; set; } = new();
    public List<Store> Stores { get; set; } = [];
    public List<Terminal> Terminals { get; set; } = [];
    public User Owner { get; set; } = new();
    public List<User> Operators { get; set; } = [];
    public List<Product> Products { get; set; } = [];
    /// <summary>Printer drivers paired with a store's driver code.</summary>
    public List<Driver> Drivers { get; set; } = [];

    public static State Load(string file) => JsonSerializer.Deserialize<State>(File.ReadAllText(file), Json)!.Opened();

    /// <summary>How the tenant writes money, for clients that format it themselves.</summary>
    public object Money() => new
    {
        currency = Tenant.Currency, symbol = Tenant.Symbol, decimals = LocalSettings.Decimals(Tenant.Currency),
        thousands = ".", @decimal = ",", position = "before", suffix = "",
    };
}

public sealed class Tenant
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string BusinessType { get; set; } = "";
    public string Currency { get; set; } = "IDR";
    public string Symbol { get; set; } = "Rp";
    public string Timezone { get; set; } = "Asia/Jakarta";
    /// <summary>The printer driver add-on is switched on for this tenant.</summary>
    public bool DriverActive { get; set; } = true;
}

public sealed class Store
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    /// <summary>The code a printer driver pairs with.</summary>
    public string DriverCode { get; set; } = "";
}

public sealed class Terminal
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string StoreId { get; set; } = "";
    public string PairingCode { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool IsBase { get; set; }
    /// <summary>Any operator of the store may sign in here; else only the assigned user.</summary>
    public bool SharedOperator { get; set; } = true;
    public string AssignedUserId { get; set; } = "";
}

public sealed class User
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Pin { get; set; } = "";
    public string Badge { get; set; } = "";
    /// <summary>Base32 secret of the one-time code step; empty when the account has none.</summary>
    public string TotpSecret { get; set; } = "";
    /// <summary>Locked by the shop, or after too many wrong PINs.</summary>
    public bool Locked { get; set; }
    public int FailedPins { get; set; }
}

public sealed class Product
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The barcode printed on labels.</summary>
    public string Code { get; set; } = "";
    /// <summary>Minor units (hundredths).</summary>
    public long Price { get; set; }
    public string Unit { get; set; } = "pcs";
    /// <summary>Opening stock at the first store, booked into the ledger at start.</summary>
    public double Stock { get; set; }
    public string Type { get; set; } = "standard";
    public string CategoryId { get; set; } = "";
    public string SubCategoryId { get; set; } = "";
    public string BrandId { get; set; } = "";
    public string PurchaseUnit { get; set; } = "";
    public string Description { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    public List<string> Gallery { get; set; } = [];
    public long Cost { get; set; }
    public long WholesalePrice { get; set; }
    public double TaxRate { get; set; }
    public string TaxType { get; set; } = "";
    public double StockAlert { get; set; }
    public bool Status { get; set; } = true;
    public bool DisplayPos { get; set; } = true;
    public bool HideOnline { get; set; }
    public bool HasSerial { get; set; }
    public bool SoldByWeight { get; set; }
    public string Station { get; set; } = "";
    public double WeightGrams { get; set; }
    public int DurationMinutes { get; set; }
    public List<Variant> Variants { get; set; } = [];
    /// <summary>Modifier group ids, in the order the till shows them.</summary>
    public List<string> Modifiers { get; set; } = [];
    public List<PackUnit> Units { get; set; } = [];
    public List<Barcode> Barcodes { get; set; } = [];
    public List<QtyTier> Tiers { get; set; } = [];
    /// <summary>Per-store price and availability, as the product form sends them.</summary>
    public List<System.Text.Json.Nodes.JsonObject> StoreSettings { get; set; } = [];
}

public sealed class Driver
{
    public string Id { get; set; } = "";
    public string Token { get; set; } = "";
    public string Name { get; set; } = "";
    public string StoreId { get; set; } = "";
    public bool Revoked { get; set; }
    /// <summary>Refused by the shop: it stays known but may not print.</summary>
    public bool Blocked { get; set; }
    public DateTime LastSeen { get; set; }
}
