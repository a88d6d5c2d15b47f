using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Stock;
using Xunit;

namespace Lorbenia.Tests.Inventory;

/// <summary>The rules stock documents rest on: a line's variance and serials, counting by scan, and the request shapes.</summary>
public class CountingTests
{
    /// <summary>
    /// Phone is serialized; Rice is sold by the kilo and is not.
    /// </summary>
    private static readonly ProductHit Phone = new("p6", "", "Phone", "PH1", "pcs", true, 19_000_000);
    private static readonly ProductHit Rice = new("p5", "", "Rice", "RC1", "kg", false, 1_100_000);

    [Fact]
    public void A_line_compares_its_count_with_the_book_and_wants_one_serial_per_whole_unit()
    {
        var line = new DocLine { Recorded = 10, Qty = "7" };
        // Variance is count minus book: 7 - 10 = -3.
        Assert.Equal((-3d, "-3", "10", false), (line.Variance, line.VarianceText, line.RecordedText, line.Matches));
        line.Qty = "12.5";
        // Positive variances carry a "+": 12.5 - 10.
        Assert.Equal("+2.5", line.VarianceText);
        line.Qty = "10";
        Assert.True(line.Matches);

        // A count of 2 needs exactly two serials.
        var phone = DocLine.From(Phone, "2");
        phone.Serials = ["A1"];
        Assert.False(phone.SerialsOk);
        phone.Serials = ["A1", "A2"];
        Assert.True(phone.SerialsOk);
        // A fractional count of a serialized item never satisfies its serials.
        phone.Qty = "1.5";
        Assert.False(phone.SerialsOk);
        // Switching to subtraction clears the serials.
        phone.Subtract = true;
        Assert.Empty(phone.Serials);
        // Items without serials accept fractions.
        Assert.True(DocLine.From(Rice, "0.75").SerialsOk);
    }

    [Fact]
    public void A_scan_adds_one_to_its_line_and_the_differences_net_up()
    {
        var lines = new List<DocLine> { DocLine.From(Rice, "4"), DocLine.From(Phone, "1") };
        // A scan returns the matching line and raises it from 4 to 5.
        Assert.Same(lines[0], Counting.Scan(lines, Rice));
        Assert.Equal("5", lines[0].Qty);
        // A different variant matches no line, so the result is null.
        Assert.Null(Counting.Scan(lines, Rice with { VariantId = "v1" }));

        lines[0].Recorded = 8;
        lines[1].Recorded = 0;
        // Rice 5 against 8 is -3, and the phone 1 against 0 is +1. Both lines count as
        // differences.
        Assert.Equal(2, Counting.Differences(lines).Count);
        // Gains and losses are both given as positive amounts: (1, 3).
        Assert.Equal((1d, 3d), Counting.Net(lines));
        // Zero is not counted as whole, only positive whole numbers are.
        Assert.Equal([false, false, true], new[] { 0, 0.5, 2 }.Select(Counting.Whole));
    }

    [Theory]
    [InlineData("", "s2", "stock.err.stores")]
    [InlineData("s1", "s1", "stock.err.same_store")]
    [InlineData("s1", "s2", null)]
    public void A_transfer_needs_two_different_outlets(string from, string to, string? error) =>
        Assert.Equal(error, StockPayload.ValidateTransfer(from, to, [DocLine.From(Rice)]));

    [Fact]
    public void Lines_are_refused_empty_without_quantity_or_short_of_serials_and_a_count_may_be_zero()
    {
        Assert.Equal("stock.err.lines", StockPayload.ValidateLines([]));
        Assert.Equal("stock.err.qty", StockPayload.ValidateLines([DocLine.From(Rice, "")]));
        Assert.Equal("stock.err.serials", StockPayload.ValidateLines([DocLine.From(Phone, "1")]));
        // A count of zero is valid, but a negative one is not.
        Assert.Null(StockPayload.ValidateTake("s1", [DocLine.From(Rice, "0")]));
        Assert.Equal("stock.err.qty", StockPayload.ValidateTake("s1", [DocLine.From(Rice, "-1")]));
        Assert.Equal("stock.err.stores", StockPayload.ValidateTake("", [DocLine.From(Rice)]));
    }

    [Fact]
    public void Payloads_carry_direction_serials_costs_and_counts()
    {
        var phone = DocLine.From(Phone, "1");
        phone.Subtract = true;
        phone.Serials = ["IMEI1"];
        var rice = DocLine.From(Rice, "2.5");
        rice.Cost = "11000";

        // The note is trimmed.
        var adjustment = StockPayload.Adjustment("s1", "2026-12-10", "damage", " broken ", "draft", [phone, rice]);
        Assert.Equal("broken", adjustment.Str("note"));
        var items = adjustment["items"]!.AsArray();
        Assert.Equal(("subtraction", "IMEI1"), (items[0]!.Str("type"), items[0]!["serials"]![0]!.ToString()));
        // A line without serials sends null serials, not an empty array.
        Assert.Equal(("addition", 2.5, null), (items[1]!.Str("type"), items[1]!["qty"]!.GetValue<double>(), items[1]!["serials"]));

        // The cost parser turns "11000" into 11000 × 100 = 1,100,000.
        var transfer = StockPayload.Transfer("s1", "s2", "2026-12-10", "", "", [rice], t => long.Parse(t) * 100);
        // An empty arrival date is sent as null.
        Assert.Null(transfer["expected_arrival"]);
        Assert.Equal(1_100_000, transfer["items"]![0]!["unit_cost"]!.GetValue<long>());
        // With withCost off, unit_cost is left out.
        Assert.Null(StockPayload.Transfer("s1", "s2", "", "", "", [rice], _ => 0, withCost: false)["items"]![0]!["unit_cost"]);

        // on_hand becomes Recorded and counted_qty becomes the Qty text. The variance is 47 - 50.
        var counted = StockPayload.TakeItem(new JsonObject { ["id"] = "i1", ["product_id"] = "p5", ["on_hand"] = 50, ["counted_qty"] = 47 });
        Assert.Equal((50d, "47", -3d), (counted.Recorded, counted.Qty, counted.Variance));
        var counts = StockPayload.Counts([counted])["items"]![0]!;
        Assert.Equal(("i1", 47d), (counts.Str("id"), counts["counted_qty"]!.GetValue<double>()));
        Assert.Equal(47d, StockPayload.Take("s1", " Year end ", "2026-12-10", "", [counted])["items"]![0]!["counted_qty"]!.GetValue<double>());
    }
}
