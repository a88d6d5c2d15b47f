using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Lorbenia.Tests.Pos;
using Xunit;
using static Lorbenia.Tests.Sales.SalesTests;

namespace Lorbenia.Tests.Sales;

/// <summary>Online orders, the register, the kitchen display and the customer screen as the workspace and the till open
/// them, on K1 against the API stand-in.</summary>
[Collection(nameof(Services))]
public class CounterTests
{
    /// <summary>A web-shop order of one product, placed for the test and taken away with its stock moves after.</summary>
    sealed class Order : IDisposable
    {
        readonly Lorbenia.Api.State server;
        public readonly JsonObject Doc;
        public string Ref => Doc.Str("no_ref");
        public string Status => Doc.Str("order_status");

        public Order(Till till, string product, string name, double qty, string status = "ordered", bool paid = true)
        {
            server = till.Server;
            // A random id, so orders from different tests or reruns never share a reference.
            var id = "t" + Guid.NewGuid().ToString("N")[..8];
            Doc = new JsonObject
            {
                ["id"] = id, ["sale_id"] = "ws-" + id, ["no_ref"] = "WEB-" + id, ["store_id"] = "s1", ["customer_name"] = "Test",
                ["order_status"] = status, ["payment_status"] = paid ? "paid" : "unpaid", ["payment_method"] = "qris",
                ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
                ["lines"] = new JsonArray(new JsonObject { ["id"] = "l-" + id, ["product_id"] = product, ["name"] = name, ["qty"] = qty, ["unit_price"] = 5_000_00 }),
            };
            lock (server.Gate) server.ShopOrders.Add(Doc);
        }

        public void Dispose()
        {
            lock (server.Gate)
            {
                server.ShopOrders.Remove(Doc);
                server.Moves.RemoveAll(m => m.Reference == Doc.Str("id"));
                // Serial numbers attached to the single line are set back to in_stock, so the next
                // test can pick them again.
                foreach (var n in Lorbenia.Core.Pos.Serials.Read(Doc.List("lines").Single(), "serials"))
                    server.SerialUnits.Single(u => u.Number == n).Status = "in_stock";
            }
        }
    }

    static async Task<OrdersViewModel> Orders(string lane, string noRef)
    {
        var page = new OrdersViewModel();
        // The page is ready once all five lanes exist.
        await Until(() => page.Tabs.Count == 5);
        page.PickCommand.Execute(lane);
        // Selecting a row loads its lines. The wait below covers that load.
        page.Selected = page.Rows.Single(r => r.Ref == noRef);
        await Until(() => page.Lines.Count > 0);
        return page;
    }

    [AvaloniaFact]
    public async Task Orders_are_seen_by_lane_and_a_new_one_is_announced()
    {
        await using var till = await Till.Open("654321");
        var page = new OrdersViewModel();
        await Until(() => page.Tabs.Count == 5);
        Assert.Contains(page.Rows, r => r.Ref == "WEB-1001");
        page.PickCommand.Execute("processing");
        Assert.True(page.Tabs.Single(t => t.Key == "processing").On);
        Assert.Contains(page.Rows, r => r.Ref == "WEB-0998");

        using var order = new Order(till, "p3", "Air Mineral 600ml", 2);
        await page.Load();
        // The order added after the first load counts as one new order.
        await Until(() => Services.Toasts.Items.Any(t => t.Title == L.T("orders.new", 1)));
    }

    [AvaloniaFact]
    public async Task An_order_moves_through_processing_and_delivering_to_completed_and_leaves_stock()
    {
        await using var till = await Till.Open("654321");
        using var order = new Order(till, "p3", "Air Mineral 600ml", 2);
        var stock = till.Stock("p3");
        var page = await Orders("ordered", order.Ref);
        Assert.Equal("Test", page.Customer);
        // Each move must land before the next one is sent.
        foreach (var next in (string[])["processing", "delivering", "completed"])
        {
            await page.MoveCommand.ExecuteAsync(next);
            Assert.Equal(next, order.Status);
        }
        // Stock drops by the ordered 2 once over the whole journey, not once per lane.
        Assert.Equal(stock - 2, till.Stock("p3"));
    }

    [AvaloniaFact]
    public async Task An_order_completes_only_once_its_serial_numbers_are_attached()
    {
        await using var till = await Till.Open("654321");
        using var order = new Order(till, "p6", "Nokia 105", 1, "processing");
        var page = await Orders("processing", order.Ref);
        await page.MoveCommand.ExecuteAsync("completed");
        // Completing is refused while a serial product has none attached, and the order stays in
        // processing.
        Assert.Equal("processing", order.Status);
        Assert.Equal(L.T("code.serial_pending"), page.Error);

        page.PickFirstPendingCommand.Execute(null);
        var sheet = page.Sheet!;
        await Until(() => sheet.Visible.Count > 0);
        // Attaching the first serial shown is enough to clear the pending line.
        sheet.Visible[0].On = true;
        await sheet.ConfirmCommand.ExecuteAsync(null);
        await Until(() => !page.HasPending);
        await page.MoveCommand.ExecuteAsync("completed");
        Assert.Equal("completed", order.Status);
    }

    [AvaloniaFact]
    public async Task Cancelling_a_paid_order_takes_an_approval()
    {
        await using var till = await Till.Open("654321");
        using var order = new Order(till, "p3", "Air Mineral 600ml", 1);
        var page = await Orders("ordered", order.Ref);
        Assert.True(page.CanCancel);
        await page.MoveCommand.ExecuteAsync("canceled");
        // A paid order's first cancel only asks for approval. The second, with a manager PIN, goes
        // through.
        Assert.True(page.NeedsApproval);
        page.Pin = "999999";
        await page.MoveCommand.ExecuteAsync("canceled");
        Assert.Equal("canceled", order.Status);
    }

    [AvaloniaFact]
    public async Task The_register_opens_with_its_cash_pays_in_and_out_and_its_X_report_adds_up()
    {
        await using var till = await Till.Open();
        // K1's sessions are removed, so the register starts closed and is not treated as reopening
        // the same day.
        lock (till.Server.Gate) till.Server.Registers.RemoveAll(r => r.RegisterCode == "K1");
        var cash = new CashViewModel();
        await Until(() => cash.IsClosed && !cash.NeedsOvertime);
        cash.OpenAmount = "100000";
        await cash.OpenRegisterCommand.ExecuteAsync(null);
        Assert.True(cash.IsOpen);

        foreach (var (kind, amount, note) in new[] { ("in", "20000", ""), ("out", "30000", "Bank"), ("petty", "5000", "Ice") })
        {
            cash.StartMoveCommand.Execute(kind);
            cash.Amount = amount;
            cash.Note = note;
            await cash.SaveMoveCommand.ExecuteAsync(null);
        }
        Assert.Equal(3, cash.Moves.Count);
        // 100,000 + 20,000 − 30,000 − 5,000 = 85,000. Amounts are typed in whole rupiah and held
        // with two minor digits.
        Assert.Equal(Fmt.Money(85_000_00), cash.Expected);

        await cash.ReportCommand.ExecuteAsync("x");
        Assert.Contains(cash.Paper, p => p.Left == L.T("home.register.expected") && p.Right == Fmt.Money(85_000_00));
    }

    [AvaloniaFact]
    public async Task The_register_closes_with_counted_cash_into_a_Z_report_and_reopens_as_overtime_with_approval()
    {
        await using var till = await Till.Open();
        var cash = new CashViewModel();
        await Until(() => cash.IsOpen);
        cash.StartCloseCommand.Execute(null);
        cash.Counted = "48000";
        await cash.CloseRegisterCommand.ExecuteAsync(null);
        Assert.True(cash.IsClosed);
        // The drawer expected 50,000 here, so a count of 48,000 reads as −2,000.
        Assert.Contains(cash.Paper, p => p.Left == L.T("cash.difference") && p.Right == Fmt.Money(-2_000_00));

        // Reopening after a close is overtime and needs both a reason and a PIN.
        Assert.True(cash.NeedsOvertime && cash.NeedsPin);
        cash.OvertimeReason = "Late customers";
        cash.OvertimePin = "654321";
        await cash.OpenOvertimeCommand.ExecuteAsync(null);
        Assert.True(cash.IsOpen);
    }

    [AvaloniaFact]
    public async Task Kitchen_tickets_from_the_till_appear_by_station_and_move_on_until_served()
    {
        await using var till = await Till.Open("654321");
        var kds = new KdsViewModel();
        await Until(() => kds.Error.Length == 0);
        await Services.Api.Post("/pos/kitchen", new JsonObject
        {
            ["store_id"] = "s1", ["note"] = "", ["append"] = true,
            ["lines"] = new JsonArray(new JsonObject { ["product_id"] = "p1", ["name"] = "Kopi Susu", ["qty"] = 2 },
                new JsonObject { ["product_id"] = "p2", ["name"] = "Roti Bakar", ["qty"] = 1 }),
        });
        await kds.Load();
        // On the bar station only the drink shows. The bread goes to the kitchen station.
        kds.SetStationCommand.Execute("bar");
        var ticket = kds.New.Single(t => t.Lines.Single().Name == "Kopi Susu");
        Assert.DoesNotContain(kds.New, t => t.Station == "kitchen");
        // Each advance moves the ticket one lane: new, cooking, ready, then served and gone from
        // the board.
        await kds.AdvanceCommand.ExecuteAsync(ticket);
        await kds.AdvanceCommand.ExecuteAsync(kds.Cooking.Single(t => t.Id == ticket.Id));
        await kds.AdvanceCommand.ExecuteAsync(kds.Ready.Single(t => t.Id == ticket.Id));
        Assert.DoesNotContain(kds.New.Concat(kds.Cooking).Concat(kds.Ready), t => t.Id == ticket.Id);
        // Polling is stopped before the server state is checked.
        kds.Stop();
        lock (till.Server.Gate) Assert.Equal("served", till.Server.KitchenTickets.Single(t => t.Str("id") == ticket.Id).Str("status"));
    }

    [AvaloniaFact]
    public async Task The_customer_screen_shows_the_slideshow_message_the_cart_the_QRIS_code_and_the_thanks()
    {
        await using var till = await Till.Open();
        var screen = Services.Devices.Screen;
        await screen.Media();
        Assert.Equal("Terima kasih telah berbelanja", screen.Message);
        Assert.True(till.Pos.Scan("AIR600"));
        Assert.Equal(till.Pos.TotalText, screen.Total);
        Assert.True(screen.ShowItems);
        Services.Devices.ShowQris("00020101021226", till.Pos.Total);
        Assert.True(screen.HasQr);
        Assert.Null(await till.Pos.Pay("cash", 10_000_00, [], "", ""));
        Assert.True(screen.Thanks);
        // Change is the 10,000 cash minus the recorded sale's total.
        Assert.Equal(Fmt.Money(10_000_00 - till.Server.Sales.Last().Total), screen.Change);
    }
}
