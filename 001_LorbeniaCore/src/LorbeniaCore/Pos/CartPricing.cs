using System.Collections.Generic;

namespace Lorbenia.Core.Pos;

/// <summary>One line on the ticket. Immutable: every edit (qty, disc, mods/variant pick, send-to-kitchen) is a <c>with</c> so the ViewModel list is the
/// previous value with one changed element. Every property has a default so <c>new CartLine(Key, ProductId, Name, Price)</c> is a plain line; the named
/// arguments at call sites document stock (Mods/Picks/BatchId), multi-unit (UnitId/Factor/UnitPrice), and the kitchen station.</summary>
public sealed record CartLine(string Key, string ProductId, string Name, long Price, string VariantId = "", string BatchId = "", string BatchNo = "",
    string BatchExpires = "", double MaxQty = -1, string Code = "", string Unit = "", string CategoryId = "", string BrandId = "",
    double TaxRate = 0, string TaxType = "", long WholesalePrice = 0, bool Wholesale = false, double Qty = 1, long Discount = 0, string Mods = "", string Note = "",
    double Sent = 0, IReadOnlyList<ModPick>? Picks = null, string UnitId = "", string UnitName = "", double Factor = 1, long? UnitPrice = null, string Station = "", bool SoldByWeight = false,
    IReadOnlyList<string>? Serials = null, IReadOnlyList<string>? Unverified = null, long? ManualPrice = null, string PriceReason = "")
{
    /// <summary>A line of numbered units: one serial per piece; <see cref="Unverified"/> are the numbers taken by hand, off the roster.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool HasSerial => Serials is { Count: > 0 };

    /// <summary>Units of the BASE product this line moves per Qty — multi-unit products (dus of 24) carry a factor. Falls back to 1 when the factor
    /// is not positive, so a 0-factor line never zeroes.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public double F => Factor > 0 ? Factor : 1;

    /// <summary>The line's quantity expressed in the product's BASE unit (pcs) — every stock write uses this so a dus line depletes 24 pcs.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public double BaseQty => Packing.Base(Qty, F);

    /// <summary>The base unit price (wholesale when the line is in wholesale mode and a wholesale price is set).</summary>
    [System.Text.Json.Serialization.JsonIgnore] public long BaseUnit => Wholesale && WholesalePrice > 0 ? WholesalePrice : Price;

    /// <summary>The frozen mod (option) picks; an empty list when <see cref="Picks"/> is null.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public IReadOnlyList<ModPick> Chosen => Picks ?? [];
}

/// <summary>The result of pricing a cart: the per-unit cost list, the per-line tier flags, and the totals. <see cref="Error"/> carries a failure
/// message when pricing did not complete; <see cref="Total"/> is 0 when there is no price.</summary>
public sealed record Priced(IReadOnlyList<long> Unit, IReadOnlyList<bool> Tier, CartPrice Price, string? Error = null)
{
    /// <summary>
    /// Total is left out of the JSON because it is read through from Price, so only Price is stored
    /// and the two cannot disagree. The null check still applies although the parameter is declared
    /// non-null: a Priced built or deserialized with a null Price reports 0 instead of throwing.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public long Total => Price?.Total ?? 0;
}
