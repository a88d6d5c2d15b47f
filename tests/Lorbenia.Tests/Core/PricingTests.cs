using Lorbenia.Core.Pos;
using Xunit;

namespace Lorbenia.Tests.Core;

public class PricingTests
{
    /// <summary>
    /// Ten or more waters sell at 9000 each, coffee carries a 10% item promotion, and tax is 11% on
    /// top.
    /// </summary>
    static readonly Catalog Shop = new()
    {
        StoreId = "s1",
        QtyPricing = true,
        Tiers = [new Tier("water", "", 10, 9000)],
        PromotionsOn = true,
        Promotions = [new Promo("p", "Coffee 10%", "percentage", "item", 10, ProductIds: ["coffee"], Status: true)],
        Tax = new TaxRule(true, 11),
    };

    [Fact]
    public void Cart_takes_tier_promotion_tax_service_and_cash_rounding()
    {
        CartLine[] lines = [new("a", "water", "Water", 10000, Qty: 12), new("b", "coffee", "Coffee", 20000, Qty: 2)];
        var priced = CartEngine.PriceLines(Shop, lines, 0, 0, TimeZoneInfo.Utc,
            service: new ServiceCharge(5, false, Shop.Tax), rounding: new CashRounding(100, "nearest"));

        Assert.Null(priced.Error);
        Assert.Equal([9000L, 20000L], priced.Unit);             // 12 waters reach the tier of 10
        Assert.Equal([true, false], priced.Tier);
        Assert.Equal(4000, priced.Price.Lines[1].PromoDiscount); // 10% of the coffees
        // 12 × 9000 + 2 × 20000 = 148000, less the 4000 promotion.
        Assert.Equal(144000, priced.Price.Subtotal);
        Assert.Equal(15840, priced.Price.Tax);                   // 11% on top
        Assert.Equal(7200, priced.Price.ServiceCharge);          // 5% of the subtotal
        // 144000 + 15840 + 7200 = 167040.
        Assert.Equal(-40, priced.Price.RoundingAdjustment);      // 167040 to the nearest 100
        Assert.Equal(167000, priced.Total);
    }

    [Fact]
    public void Buy_x_get_y_frees_no_more_than_the_free_line_in_any_order()
    {
        var shop = Shop with
        {
            Promotions = [new Promo("g", "Cookie free", "bxgy", "item", BuyQty: 1, GetQty: 1, GetProductId: "cookie",
                ProductIds: ["tea", "juice", "cookie"], Status: true)],
        };
        // Six items qualify for buy one get one, but only two cookies are in the cart. The free
        // amount is held to the cookie line.
        CartLine[] lines = [new("a", "tea", "Tea", 10000, Qty: 2), new("b", "juice", "Juice", 12000, Qty: 2), new("c", "cookie", "Cookie", 5000, Qty: 2)];
        // The same lines forwards and reversed must free the same amount.
        foreach (var cart in new[] { lines, [.. lines.Reverse()] })
        {
            var priced = CartEngine.PriceLines(shop, cart, 0, 0, TimeZoneInfo.Utc);
            Assert.Equal(10000, priced.Price.Lines.Sum(l => l.PromoDiscount)); // both cookies, once each
        }
    }

    [Fact]
    public void Line_discount_switches_the_automatic_promotion_off_and_one_above_the_line_is_an_error()
    {
        CartLine[] lines = [new("b", "coffee", "Coffee", 20000, Qty: 2, Discount: 1000)];
        var priced = CartEngine.PriceLines(Shop, lines, 0, 0, TimeZoneInfo.Utc);
        Assert.Equal(0, priced.Price.Lines[0].PromoDiscount);
        // 2 × 20000 − 1000 = 39000, plus 11% tax of 4290, with no promotion taken.
        Assert.Equal(39000 + 4290, priced.Total);

        // A discount of 1500 on a line worth 1000 is refused, and the total comes back as 0.
        var refused = CartEngine.PriceLines(Shop, [new("c", "x", "X", 1000, Discount: 1500)], 0, 0, TimeZoneInfo.Utc);
        Assert.NotNull(refused.Error);
        Assert.Equal(0, refused.Total);
    }

    [Fact]
    public void Inclusive_tax_is_backed_out_and_service_follows_its_order_types()
    {
        // Inclusive tax is taken out of the price: 11100 / 1.11 leaves 10000 net and 1100 tax, and
        // the gross stays 11100.
        var (net, tax, gross) = new TaxRule(true, 11, Inclusive: true).Taxed(11100, 0);
        Assert.Equal((10000L, 1100L, 11100L), (net, tax, gross));

        var rules = new CashierRules(ServiceOn: true, ServiceRate: 5, ServiceTypes: "dine_in", RoundOn: true, RoundStep: 500, RoundScope: "cash");
        Assert.NotNull(rules.Service("", false, new TaxRule()));      // no order type means dine-in
        Assert.Null(rules.Service("take_away", false, new TaxRule()));
        Assert.Null(rules.Rounding(cash: false));                    // rounding only for cash
        // 9750 lies midway between 9500 and 10000 on a step of 500 and comes to 10000.
        Assert.Equal(250, rules.Rounding(cash: true)!.Adjust(9750));
    }

    [Fact]
    public void Pack_units_and_weights_convert_to_the_base_unit()
    {
        var line = new CartLine("a", "water", "Water", 3000);
        // A box holds 24 base units and has its own price of 60000.
        var box = Packing.Repack(line, new PackUnit("u", "water", "", "Box", 24, 60000));
        Assert.Equal(24, box.BaseQty);
        Assert.Equal(60000, Packing.Sell(box.BaseUnit, box.F, box.UnitPrice));
        // Without a pack price, 24 units at 3000 come to 72000.
        Assert.Equal(72000, Packing.Sell(3000, 24, null));

        // A kilogram reading keeps three decimals.
        Assert.Equal(1.235, Weighing.Qty(1.2345, "kg"));
        // For a gram unit the same reading comes out as a whole count of grams.
        Assert.Equal(1235, Weighing.Qty(1.2345, "gram"));
        // Unit names match regardless of case, and gr counts as a weight.
        Assert.True(Weighing.IsWeight("Kg") && Weighing.IsWeight("gr"));
        Assert.False(Weighing.IsWeight("pcs"));
    }
}
