using System.Text.Json.Nodes;
using Lorbenia.Api;
using Lorbenia.Core.Net;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Tests.Pos;
using Xunit;

namespace Lorbenia.Tests.Sales;

/// <summary>The rules the sales, register and order jobs rest on, as the API stand-in keeps them.</summary>
[Collection(nameof(Services))]
public class SalesRulesTests
{
    /// <summary>
    /// Returns the refusal so the test can check its code.
    /// </summary>
    static Task<ApiException> Refused(string path, JsonObject body) => Assert.ThrowsAsync<ApiException>(() => Services.Api.Post(path, body));

    /// <summary>A sale of two lines with an order discount, partly paid by card, booked straight into the stand-in.</summary>
    static Sale Booked(State server, string session = "", long paid = 50_000_00)
    {
        // The sale is 100,000 less a 10,000 discount, so 90,000, with 50,000 paid and 40,000 owed.
        // Line a is worth 40,000 for 2 units and line b 60,000.
        var sale = new Sale
        {
            Id = "rule-" + Guid.NewGuid().ToString("N")[..6], NoRef = "RULE", StoreId = "s1", CreatedAt = DateTimeOffset.UtcNow, RegisterSessionId = session,
            Subtotal = 100_000_00, Discount = 10_000_00, Total = 90_000_00, Paid = paid, PaymentMethod = "card",
            Items = [new JsonObject { ["id"] = "a", ["product_id"] = "p3", ["name"] = "Air", ["qty"] = 2, ["total"] = 40_000_00 },
                new JsonObject { ["id"] = "b", ["product_id"] = "p5", ["name"] = "Beras", ["qty"] = 1, ["total"] = 60_000_00 }],
            Payments = [new JsonObject { ["method"] = "card", ["amount"] = paid }],
        };
        lock (server.Gate) server.Sales.Add(sale);
        return sale;
    }

    static JsonObject Items(params (string Id, double Qty)[] lines) => new()
    {
        ["items"] = new JsonArray([.. lines.Select(l => (JsonNode)new JsonObject { ["sale_item_id"] = l.Id, ["qty"] = l.Qty })]), ["store_id"] = "s1",
    };

    [Fact]
    public async Task A_return_is_worth_its_share_of_the_discounted_total_clears_what_is_owed_first_and_the_last_takes_all_that_is_left()
    {
        await using var till = await Till.Open("654321");
        var sale = Booked(till.Server);
        try
        {
            // One unit of a is 20,000 before the discount and 20,000 × 90/100 = 18,000 after it.
            // All 18,000 goes against the 40,000 owed, so nothing is refunded. A preview books
            // nothing.
            var preview = Items(("a", 1));
            preview["preview"] = true;
            var first = await Services.Api.Post($"/sales/{sale.Id}/returns", preview);
            Assert.Equal((0L, 18_000_00L, "partially_refunded"), (Json.Long(first, "refund_amount"), Json.Long(first, "due_cleared"), Json.Str(first, "sale_status")));
            await Services.Api.Post($"/sales/{sale.Id}/returns", Items(("a", 1)));
            // The real return leaves 40,000 − 18,000 = 22,000 owed.
            Assert.Equal(22_000_00, sale.Total - sale.Paid);

            // The last return takes all that is left: 90,000 − 18,000 = 72,000. It clears the
            // 22,000 still owed, and 50,000 is refunded.
            var rest = await Services.Api.Post($"/sales/{sale.Id}/returns", Items(("a", 1), ("b", 1)));
            Assert.Equal(72_000_00 - 22_000_00, Json.Long(rest, "refund_amount"));
            Assert.Equal("refunded", sale.Status);
            // A fully refunded sale takes no further returns.
            Assert.Equal("sale_refunded", (await Refused($"/sales/{sale.Id}/returns", Items(("b", 1)))).Code);
        }
        finally
        {
            lock (till.Server.Gate) till.Server.Moves.RemoveAll(m => m.Reference == sale.Id);
        }
    }

    [Fact]
    public async Task The_registers_drawer_and_reports_add_up_its_sales_change_settlements_movements_and_refunds()
    {
        await using var till = await Till.Open("654321");
        var server = till.Server;
        // A separate register, K9, opened with 50,000, so seeded sessions don't mix into its
        // figures.
        var shift = new RegisterSession { Id = "rule-shift", RegisterCode = "K9", StoreId = "s1", UserId = "u2", OpenedAt = DateTimeOffset.UtcNow, OpeningBalance = 50_000_00 };
        lock (server.Gate)
        {
            server.Registers.Add(shift);
            server.Sales.Add(new Sale
            {
                Id = "rule-cash", StoreId = "s1", RegisterSessionId = shift.Id, Total = 15_000_00, Subtotal = 15_000_00, Paid = 20_000_00, Change = 5_000_00,
                Payments = [new JsonObject { ["method"] = "cash", ["amount"] = 15_000_00 }],
            });
            server.Settlements.Add(new JsonObject { ["session_id"] = shift.Id, ["method"] = "cash", ["amount"] = 7_000_00 });
            foreach (var (kind, amount) in new[] { ("in", 20_000_00), ("out", 3_000_00), ("petty", 1_000_00) })
                server.CashMoves.Add(new JsonObject { ["session_id"] = shift.Id, ["kind"] = kind, ["amount"] = amount });
            server.Refunds.Add(new Refund { Kind = "return", SessionId = shift.Id, DrawerId = shift.Id, Amount = 4_000_00, Cash = 4_000_00 });
        }
        try
        {
            var report = await Services.Api.Get("/register/report?kind=x&register=K9&store=s1");
            var cash = Json.Obj(report, "cash");
            // 20,000 tendered for a 15,000 sale gives 5,000 change. Expected = 50 + 15 + 7 + 20 −
            // 3 − 1 − 4 = 84 thousand.
            Assert.Equal((20_000_00L, 5_000_00L, 50_000_00L + 15_000_00 + 7_000_00 + 20_000_00 - 3_000_00 - 1_000_00 - 4_000_00),
                (Json.Long(cash, "tendered"), Json.Long(cash, "change"), Json.Long(cash, "expected")));
            // The same expected figure must rebuild from the report's own fields.
            Assert.Equal(Json.Long(cash, "expected"), Json.Long(report, "opening_balance") + Json.Long(cash, "tendered") - Json.Long(cash, "change")
                + Json.Long(cash, "settled") + Json.Long(cash, "added") - Json.Long(cash, "removed") - Json.Long(cash, "petty"));
            Assert.Equal((1L, 4_000_00L), (Json.Long(Json.Obj(report, "refunds"), "count"), Json.Long(Json.Obj(report, "refunds"), "total")));

            // A pay-out larger than the drawer holds is refused; closing counts against what it should hold.
            var drawer = server.DrawerOf(shift).Expected;
            Assert.Equal("cash_insufficient", (await Refused("/register/cash", new JsonObject
            {
                ["session_id"] = shift.Id, ["kind"] = "out", ["amount"] = drawer + 100, ["client_ref"] = "rule",
            })).Code);
            // A count 1,000 short of what the drawer should hold gives a difference of −1,000.
            await Services.Api.Post("/register/close", new JsonObject { ["session_id"] = shift.Id, ["counted"] = drawer - 1_000_00 });
            var z = await Services.Api.Get("/register/report?kind=z&register=K9&store=s1");
            Assert.Equal(-1_000_00, Json.Long(Json.Obj(z, "cash"), "difference"));
        }
        finally
        {
            lock (server.Gate)
            {
                server.Registers.Remove(shift);
                server.Sales.RemoveAll(s => s.Id == "rule-cash");
            }
        }
    }

    [Fact]
    public async Task An_approval_is_spent_once_and_one_left_waiting_expires_after_five_minutes()
    {
        await using var till = await Till.Open();
        var server = till.Server;
        var sale = Booked(server, paid: 90_000_00);
        var ask = new JsonObject { ["kind"] = "void", ["amount"] = sale.Total, ["store_id"] = "s1", ["payload"] = new JsonObject { ["sale_id"] = sale.Id } };
        var waiting = Json.Str(Json.Obj(await Services.Api.Post("/pos/approvals", ask), "approval"), "id");
        Assert.Equal("pending", Json.Str(Json.Obj(await Services.Api.Get("/pos/approvals/" + waiting), "approval"), "status"));
        JsonObject Void(string approval) => new() { ["reason"] = "rule", ["store_id"] = "s1", ["approval_id"] = approval };
        // A pending approval cannot authorise a void yet.
        Assert.Equal("approval_pending", (await Refused($"/sales/{sale.Id}/void", Void(waiting))).Code);
        // Backdated 6 minutes, just past the 5-minute limit, so the pending approval reads as
        // expired.
        lock (server.Gate) server.Approvals.Single(a => a.Id == waiting).CreatedAt -= TimeSpan.FromMinutes(6);
        Assert.Equal("expired", Json.Str(Json.Obj(await Services.Api.Get("/pos/approvals/" + waiting), "approval"), "status"));

        ask["pin"] = "654321";
        // A PIN given with the request grants the approval at once.
        var granted = Json.Str(Json.Obj(await Services.Api.Post("/pos/approvals/pin", ask), "approval"), "id");
        await Services.Api.Post($"/sales/{sale.Id}/void", Void(granted));
        Assert.Equal("void", sale.Status);
        // The sale is set back to completed so the second void fails on the spent approval, not on
        // the sale already being void.
        lock (server.Gate) sale.Status = "completed";
        Assert.Equal("approval_used", (await Refused($"/sales/{sale.Id}/void", Void(granted))).Code);
        lock (server.Gate) server.Moves.RemoveAll(m => m.Reference == sale.Id);
    }

    [Fact]
    public async Task An_order_moves_only_forward_through_its_lanes_and_an_unpaid_one_cancels_without_approval()
    {
        await using var till = await Till.Open("654321");
        var order = new JsonObject
        {
            ["id"] = "rule-order", ["store_id"] = "s1", ["order_status"] = "ordered", ["payment_status"] = "unpaid",
            ["lines"] = new JsonArray(new JsonObject { ["id"] = "l", ["product_id"] = "p3", ["qty"] = 1, ["unit_price"] = 5_000_00 }),
        };
        lock (till.Server.Gate) till.Server.ShopOrders.Add(order);
        try
        {
            async Task<string> Move(string to)
            {
                try { await Services.Api.Post("/shop/orders/rule-order/status", new JsonObject { ["status"] = to }); return "ok"; }
                catch (ApiException e) { return e.Code; }
            }
            // From ordered, completed is refused but delivering is taken. Going back to processing
            // is refused. An unpaid order cancels with no approval, and a canceled order cannot
            // return to ordered.
            Assert.Equal(["status_invalid", "ok", "status_invalid", "ok", "status_invalid"],
                [await Move("completed"), await Move("delivering"), await Move("processing"), await Move("canceled"), await Move("ordered")]);
        }
        finally
        {
            lock (till.Server.Gate) till.Server.ShopOrders.Remove(order);
        }
    }
}
