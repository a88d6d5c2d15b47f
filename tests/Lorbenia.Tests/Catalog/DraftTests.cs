using System.Globalization;
using System.Text.Json.Nodes;
using Lorbenia.Core.Catalog;
using Xunit;

namespace Lorbenia.Tests.Products;

/// <summary>The product form's rules: what a draft refuses, what it sends, its quantity tiers, and which
/// stored pictures a save leaves behind.</summary>
public class DraftTests
{
    /// <summary>
    /// Read turns invariant decimal text into minor units: "5000" becomes 500000. The cast
    /// truncates, so "12.345" becomes 1234. Show does the reverse: 450000 becomes "4500".
    /// </summary>
    static long Read(string text) => (long)(decimal.Parse(text, CultureInfo.InvariantCulture) * 100);
    static string Show(long minor) => (minor / 100m).ToString(CultureInfo.InvariantCulture);
    static ProductDraft Valid() => new() { Name = "Teh", Price = "5000" };

    /// <summary>
    /// Each case starts from a valid draft and changes one thing. Validate returns the key of the
    /// first field that fails, or null when all pass. The last case shows weight, unit and serials
    /// together passing.
    /// </summary>
    [Fact]
    public void A_draft_is_refused_with_the_message_of_its_first_wrong_field()
    {
        (Action<ProductDraft> Change, string? Key)[] cases =
        [
            (d => d.Name = " ", "catalog.err.name"),
            (d => d.Cost = "abc", "catalog.err.money"),
            (d => d.Packs.Add(new PackRow { Name = "Box", Factor = "1", Price = "-1" }), "catalog.err.money"),
            (d => d.TaxRate = "101", "catalog.err.tax"),
            (d => d.Type = "variant", "catalog.err.variants"),
            (d => d.Packs.Add(new PackRow { Name = "Box", Factor = "0" }), "catalog.err.pack"),
            (d => d.Barcode = new string('1', 101), "catalog.err.barcode_long"),
            (d => { d.Barcode = "abc"; d.Codes.Add(new CodeRow { Code = "ABC" }); }, "catalog.err.barcode_dup"),
            (d => { d.Type = "variant"; d.Variants.Add(new VariantRow { Name = "S" }); d.Codes.Add(new CodeRow { Code = "X1" }); }, "catalog.err.barcode_variant"),
            (d => d.SoldByWeight = true, "catalog.err.weight_unit"),
            (d => { d.HasSerial = true; d.Opening = "2"; d.Serials = "A1"; }, "catalog.err.serials"),
            (d => { d.SoldByWeight = true; d.Unit = "Kg"; d.HasSerial = true; d.Opening = "2"; d.Serials = "A1\nA2"; }, null),
        ];
        // A fresh draft for each case keeps the changes from piling up.
        foreach (var (change, key) in cases)
        {
            var d = Valid();
            change(d);
            Assert.Equal(key, d.Validate(Read));
        }
    }

    [Fact]
    public void The_payload_sends_cost_only_when_shown_outlets_only_for_several_and_opening_stock_only_for_new_goods()
    {
        var d = Valid();
        (d.Cost, d.StoreId, d.Opening, d.Barcode) = ("3000", "s1", "4", "899");
        d.Stores.Add(new StoreRow { StoreId = "s1", Available = false, Price = "" });
        // With withCost false the cost is left out. With a count of 1, store_settings is left out
        // too.
        var p = d.ToPayload(Read, 1, withCost: false);
        Assert.False(p.ContainsKey("cost") || p.ContainsKey("store_settings"));
        Assert.Equal(("s1", 4d), ((string)p["store_id"]!, (double)p["opening_stock"]!));
        Assert.Equal("899", (string)p["packing"]!["barcodes"]![0]!["code"]!);

        p = d.ToPayload(Read, 2);
        // A cost of "3000" is sent as 300000 minor units. An empty store price goes as null.
        Assert.Equal(300000, (long)p["cost"]!);
        Assert.Null(p["store_settings"]![0]!["price"]);
        Assert.False((bool)p["store_settings"]![0]!["available"]!);

        d.Type = "variant";
        d.Variants.Add(new VariantRow { Id = "v1", Name = "S", Opening = "9" });
        d.Variants.Add(new VariantRow { Name = "M", Opening = "2" });
        var variants = d.ToPayload(Read, 1)["variants"]!.AsArray();
        // A variant that already has an id gets no opening stock. A new one gets its own. The
        // product-level opening becomes 0 once the type is variant.
        Assert.Equal(("v1", false), ((string)variants[0]!["id"]!, variants[0]!.AsObject().ContainsKey("opening_stock")));
        Assert.Equal(2d, (double)variants[1]!["opening_stock"]!);
        Assert.Equal(0d, (double)d.ToPayload(Read, 1)["opening_stock"]!);
    }

    [Fact]
    public void Tiers_send_their_valid_rows_while_on_and_always_the_variant_tiers_read()
    {
        var d = Valid();
        // Reading tiers switches TiersOn on and shows prices in major units: 450000 becomes
        // "4500".
        d.ApplyTiers([new JsonObject { ["min_qty"] = 12, ["unit_price"] = 450000 },
            new JsonObject { ["variant_id"] = "v1", ["min_qty"] = 6, ["unit_price"] = 100 }], Show);
        Assert.True(d.TiersOn);
        Assert.Equal(("12", "4500"), (d.Tiers.Single().MinQty, d.Tiers.Single().Price));
        // A row with minimum 0 or a blank price is not sent.
        d.Tiers.Add(new TierRow { MinQty = "0", Price = "10" });
        d.Tiers.Add(new TierRow { MinQty = "24", Price = "" });
        static string[] Sent(JsonObject body) =>
            [.. body["tiers"]!.AsArray().Select(t => $"{t!["variant_id"]}:{t["min_qty"]}:{t["unit_price"]}")];
        Assert.Equal([":12:450000", "v1:6:100"], Sent(d.TiersPayload(Read)));
        // Switched off, the plain tiers drop out, but the variant tiers are still sent.
        d.TiersOn = false;
        Assert.Equal(["v1:6:100"], Sent(d.TiersPayload(Read)));
    }

    [Fact]
    public void A_read_product_keeps_its_first_plain_barcode_in_the_field_and_the_others_in_the_list()
    {
        var packing = new JsonObject
        {
            ["units"] = new JsonArray(new JsonObject { ["name"] = "Dus", ["factor"] = 24, ["price"] = 10800000 }),
            ["barcodes"] = new JsonArray(new JsonObject { ["code"] = "AIR600DUS", ["unit"] = "Dus" }, new JsonObject { ["code"] = "899" }),
        };
        // "899" has no unit, so it goes into Barcode even though it is listed second. The Dus
        // barcode stays in Codes.
        var d = ProductDraft.From(new JsonObject { ["id"] = "p3", ["name"] = "Air", ["price"] = 500000 }, packing, [],
            new Dictionary<string, string>(), Show);
        Assert.Equal(("899", "5000"), (d.Barcode, d.Price));
        Assert.Equal(("AIR600DUS", "Dus"), (d.Codes.Single().Code, d.Codes.Single().Unit));
        Assert.Equal(("Dus", "108000"), (d.Packs.Single().Name, d.Packs.Single().Price));
    }

    [Fact]
    public void Pictures_are_checked_keyed_by_their_stored_address_and_only_dropped_ones_not_kept_are_deleted()
    {
        // The extension check ignores case, and a size of exactly MaxBytes passes.
        Assert.Null(MediaKeys.Check("A.JPG", MediaKeys.MaxBytes));
        Assert.Equal("catalog.err.image_size", MediaKeys.Check("a.png", MediaKeys.MaxBytes + 1));
        Assert.Equal("catalog.err.image_type", MediaKeys.Check("a.gif", 1));
        Assert.Equal("tenants/t1/products/a.png", MediaKeys.Of("http://localhost:3110/tenants/t1/products/a.png"));
        // An address outside the stored media has the empty key.
        Assert.Equal("", MediaKeys.Of("/seed/roti.png"));
        // Orphans returns dropped keys that are not kept, with empties skipped and each key once,
        // in order.
        Assert.Equal(["b", "c"], MediaKeys.Orphans(["b", "", "c", "k", "b"], ["k"]));
    }
}
