using System.Text.Json.Nodes;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Xunit;

namespace Lorbenia.Tests.Pos;

public class CartTests
{
    static readonly CatalogProduct Phone = new() { Id = "p1", Name = "Phone", Price = 1_000_000, HasSerial = true, Qty = 5 };
    static readonly CatalogProduct Rice = new() { Id = "p2", Name = "Rice", Price = 10_000, Qty = 50 };

    [Fact]
    public void SerialsRideTheLineIntoTheSaleAndTheQueue()
    {
        // The last argument lists the numbers still unverified.
        var first = CartEngine.WithSerials(CartEngine.ToLine(Phone, null, null, "", ""), ["IMEI1"], []);
        var more = CartEngine.WithSerials(CartEngine.ToLine(Phone, null, null, "", ""), ["IMEI2", "IMEI1"], ["IMEI2"]);

        // The same product again folds into one line: one piece a number, none twice.
        var line = Assert.Single(CartEngine.Add([first], more));
        Assert.True(line.HasSerial);
        // IMEI1 is kept once, and the quantity follows the number of serials: 2.
        Assert.Equal(["IMEI1", "IMEI2"], line.Serials);
        Assert.Equal(["IMEI2"], line.Unverified);
        Assert.Equal(2, line.Qty);

        var item = CartWire.Item(line);
        Assert.Equal(["IMEI1", "IMEI2"], item["serials"]!.AsArray().Select(n => n!.GetValue<string>()));
        // A line without serials sends no serials key.
        Assert.Null(CartWire.Item(CartEngine.ToLine(Rice, null, null, "", ""))["serials"]);

        // A sale waiting in the outbox still holds its numbers.
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var db = new LocalDb("t", dir);
        db.Enqueue("c1", new JsonObject { ["items"] = new JsonArray(item) });
        // Serials are read back from the queued sale's items.
        Assert.Equal(["IMEI1", "IMEI2"], db.QueuedSerials());
    }

    [Fact]
    public void ManualPriceStandsOverTiersAndGroupsAndTravelsWithItsReason()
    {
        var cat = new Catalog
        {
            QtyPricing = true,
            Tiers = [new Tier("p2", "", 1, 8_000)],
            PriceGroups = [new PriceGroup("vip", "VIP", 1000)],
        };
        var zone = TimeZoneInfo.Utc;
        var tiered = CartEngine.ToLine(Rice, null, null, "", "", [new ModPick("m", "Wrap", 500)]) with { Qty = 2 };
        var manual = tiered with { ManualPrice = 9_000, PriceReason = "Grosir Khusus" };

        // Tier price 8,000 plus the 500 modifier gives 8,500.
        Assert.Equal(8_500, CartEngine.PriceLines(cat, [tiered], 0, 0, zone).Unit[0]);
        var priced = CartEngine.PriceLines(cat, [manual], 0, 0, zone);
        // The manual 9,000 replaces the tier, and the modifier still adds 500. Two units make
        // 19,000.
        Assert.Equal(9_500, priced.Unit[0]);
        Assert.False(priced.Tier[0]);
        Assert.Equal(19_000, priced.Total);

        // A customer's group prices the other lines; the hand-set one keeps its price.
        var plain = CartEngine.ToLine(Rice, null, null, "", "note");
        var group = CartEngine.PriceLines(new Catalog { PriceGroups = cat.PriceGroups }, [plain, manual], 0, 0, zone,
            Service: null, Rounding: null, Voucher: null, PriceGroupId: "vip");
        // The group takes 1,000 off the plain line's 10,000. The manual line keeps its 9,500.
        Assert.Equal([9_000L, 9_500L], group.Unit);

        var item = CartWire.Item(manual);
        Assert.Equal(9_000, item["manual_price"]!.GetValue<long>());
        Assert.Equal("Grosir Khusus", item["price_reason"]!.GetValue<string>());
        // Lines without a manual price send no reason.
        Assert.Null(CartWire.Item(tiered)["price_reason"]);
    }

    /// <summary>The texts the till builds from a value have their own words in each language.</summary>
    [Fact]
    public void TheTillsComposedTextsReadInBothLanguages()
    {
        string[] keys = [.. Lorbenia.Desktop.ViewModels.PriceSheet.Reasons.Select((_, i) => $"price.reason{i}"),
            .. Enum.GetValues<SerialWhy>().Skip(1).Select(w => $"pos.serial.why.{w.ToString().ToLowerInvariant()}"),
            "pos.quota.near", "pos.quota.exhausted", "pos.gift.status.blocked", "pos.gift.status.expired", "pay.gift_card"];
        // Each key must read differently in English and Indonesian.
        Assert.All(keys, k => Assert.NotEqual(L.In("en", () => L.T(k)), L.In("id", () => L.T(k))));
        // In English, no key may fall back to the key itself.
        Assert.All(keys, k => Assert.NotEqual(k, L.In("en", () => L.T(k))));
    }
}
