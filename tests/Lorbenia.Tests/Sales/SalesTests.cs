using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Lorbenia.Api;
using Lorbenia.Core.Net;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Lorbenia.Tests.Pos;
using Xunit;

namespace Lorbenia.Tests.Sales;

/// <summary>The sales history tile as the workspace opens it, on the till of K1 with its shift open, against the API stand-in.</summary>
[Collection(nameof(Services))]
public class SalesTests
{
    /// <summary>
    /// Polls up to 300 times at 20 ms, about 6 s, and then asserts once more so a condition that
    /// never comes true fails here instead of hanging.
    /// </summary>
    internal static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>A sale rung up at the till: the products scanned, paid in full by the method given.</summary>
    internal static async Task<Sale> Sell(Till till, string method, params string[] codes)
    {
        foreach (var code in codes) Assert.True(till.Pos.Scan(code));
        // The payment covers Total exactly, and a non-null result fails the test.
        Assert.Null(await till.Pos.Pay(method, till.Pos.Total, [], "", ""));
        // Clears the till so the next Sell starts an empty basket.
        till.Pos.NewSale();
        lock (till.Server.Gate) return till.Server.Sales.Last();
    }

    /// <summary>The sales page with one sale open.</summary>
    static async Task<SalesViewModel> Opened(string noRef)
    {
        var page = new SalesViewModel();
        await Until(() => !page.Loading);
        // Widens the range so sales older than today can be picked as well as the one just rung
        // up.
        await page.PickRangeCommand.ExecuteAsync("all");
        page.Selected = page.Rows.Single(r => r.Ref == noRef);
        // Picking a row loads its detail asynchronously, so the wait is on both the header and the
        // lines.
        await Until(() => page.Ref == noRef && page.Items.Count > 0);
        return page;
    }

    [AvaloniaFact]
    public async Task Todays_sales_are_listed_and_an_old_receipt_is_found_by_scanning_its_number()
    {
        await using var till = await Till.Open();
        var sale = await Sell(till, "cash", "AIR600");
        var page = new SalesViewModel();
        await Until(() => !page.Loading);
        Assert.Contains(page.Rows, r => r.Ref == sale.NoRef);
        // The default range lists only today's sales, and SJP-0001 is dated earlier.
        Assert.DoesNotContain(page.Rows, r => r.Ref == "SJP-0001");

        await page.PickRangeCommand.ExecuteAsync("all");
        Assert.Contains(page.Rows, r => r.Ref == "SJP-0001");
        await page.PickRangeCommand.ExecuteAsync("today");
        // Back on today's range, a scanned receipt number is still found: the search looks past
        // the range.
        page.Search = "SJP-0001";
        await page.Load();
        Assert.Equal("SJP-0001", Assert.Single(page.Rows).Ref);
    }

    [AvaloniaFact]
    public async Task An_opened_sale_shows_its_lines_and_its_invoice_and_receipt_go_out()
    {
        await using var till = await Till.Open();
        var sale = await Sell(till, "card", "AIR600", "AIR600");
        var page = await Opened(sale.NoRef);
        // Two scans of one product are shown as a single line with quantity 2.
        Assert.Equal("2 btl", Assert.Single(page.Items).Qty);
        Assert.Equal("Sari", page.Cashier);

        // The invoice is expected at this name in the temp folder, and it is deleted first so the
        // check reads this run's file.
        var pdf = Path.Combine(Path.GetTempPath(), "Lorbenia-" + sale.NoRef + ".pdf");
        File.Delete(pdf);
        await page.PrintInvoiceCommand.ExecuteAsync(null);
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));

        await page.SendCommand.ExecuteAsync("email");
        await page.SendCommand.ExecuteAsync("whatsapp");
        lock (till.Server.Gate)
            Assert.Equal(["email", "whatsapp"], till.Server.SentReceipts.Where(r => r.Str("sale_id") == sale.Id).Select(r => r.Str("channel")));
    }

    [AvaloniaFact]
    public async Task A_receipt_is_reprinted_and_a_return_prints_its_slip()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var prints = Directory.CreateTempSubdirectory().FullName;
        using var printer = System.Diagnostics.Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "PrinterStandIn.dll"), port.ToString(), prints]);
        // Waits until the printer process accepts connections before the till is pointed at it.
        await Until(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } });
        await using var till = await Till.Open("654321");
        // Services is shared across the collection, so the printer setting is put back in finally.
        var before = Services.Devices.Config;
        Services.Devices.Save(before with { Printer = new("network", $"127.0.0.1:{port}", AutoPrint: false) });
        try
        {
            var sale = await Sell(till, "card", "AIR600", "AIR600");
            var page = await Opened(sale.NoRef);
            await Until(() => page.CanReturn);
            await page.ReprintCommand.ExecuteAsync(null);
            page.ReturnLines.Single().MoreCommand.Execute(null);
            await Until(() => page.ReturnReady);
            page.Reason = "Leaking";
            await page.ReturnItemsCommand.ExecuteAsync(null);
            await Until(() => Directory.GetFiles(prints).Length == 2);
            var jobs = Directory.GetFiles(prints).Order().Select(f => System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(f))).ToList();
            Assert.Contains(sale.NoRef, jobs[0]);
            Assert.Contains("Leaking", jobs[1]);
            // A return slip is expected to carry no rounding line.
            Assert.DoesNotContain(Lorbenia.Core.Text.L.T("receipt.rounding"), jobs[1]);   // the slip's figures add up without one
        }
        finally
        {
            Services.Devices.Save(before);
            printer!.Kill();
        }
    }

    [AvaloniaFact]
    public async Task A_cashier_voids_a_sale_with_a_managers_pin_and_its_stock_comes_back()
    {
        await using var till = await Till.Open();
        var sale = await Sell(till, "card", "AIR600");
        var before = till.Stock("p3");
        var page = await Opened(sale.NoRef);

        await page.VoidCommand.ExecuteAsync(null);
        // Each press moves one step: without a reason it fails, then it asks for approval, and
        // with a manager's PIN it goes through.
        Assert.NotEmpty(page.Error); // no reason yet
        page.Reason = "Wrong item";
        await page.VoidCommand.ExecuteAsync(null);
        Assert.True(page.NeedsApproval);
        page.Pin = "654321";
        await page.VoidCommand.ExecuteAsync(null);
        // Sale is the server's own object, so its status changes as the server voids it.
        Assert.Equal("void", sale.Status);
        // In this seed the product scanned as AIR600 is stock item p3.
        Assert.Equal(before + 1, till.Stock("p3"));
    }

    [AvaloniaFact]
    public async Task A_refund_approved_on_a_managers_device_goes_through_and_a_refused_one_says_so()
    {
        await using var till = await Till.Open();
        var sale = await Sell(till, "card", "AIR600");
        var page = await Opened(sale.NoRef);
        page.Reason = "Customer changed mind";
        await page.RefundCommand.ExecuteAsync(null);
        Assert.True(page.NeedsApproval);

        await page.RemoteCommand.ExecuteAsync("refund");
        Assert.True(page.Waiting);
        // Stands in for the manager's device answering the request.
        lock (till.Server.Gate) till.Server.Approvals.Last().Status = "approved";
        await Until(() => sale.Status == "refunded");

        var other = await Sell(till, "card", "AIR600");
        // The new sale may not be listed yet, so the first row is picked before the list is
        // reloaded.
        page.Selected = page.Rows.FirstOrDefault(r => r.Ref == other.NoRef) ?? page.Rows[0];
        await page.Load();
        page.Selected = page.Rows.Single(r => r.Ref == other.NoRef);
        await Until(() => page.Ref == other.NoRef);
        page.Reason = "Again";
        await page.RemoteCommand.ExecuteAsync("void");
        lock (till.Server.Gate) till.Server.Approvals.Last().Status = "rejected";
        await Until(() => !page.Waiting);
        // A refused void leaves the sale as it was.
        Assert.Equal("completed", other.Status);
        Assert.NotEmpty(page.Error);
    }

    [AvaloniaFact]
    public async Task A_cash_refund_the_drawer_cannot_pay_asks_where_the_cash_comes_from()
    {
        await using var till = await Till.Open("654321");
        var sale = await Sell(till, "cash", "8990000000017");
        RegisterSession shift;
        lock (till.Server.Gate)
        {
            shift = till.Server.Registers.Single(r => r.ClosedAt is null && r.RegisterCode == "K1");
            // Moving the drawer's whole expected amount out leaves nothing to pay a cash refund
            // from.
            till.Server.CashMoves.Add(new JsonObject { ["session_id"] = shift.Id, ["kind"] = "out", ["amount"] = till.Server.DrawerOf(shift).Expected });
        }
        var page = await Opened(sale.NoRef);
        page.Reason = "Stale bread";
        await page.RefundCommand.ExecuteAsync(null);
        Assert.True(page.NeedsCashSource);
        Assert.DoesNotContain(page.CashSources, s => s.Id == shift.Id);   // the drawer that is short
        var outside = page.CashSources.Last();
        Assert.True(outside.Outside);
        await page.PickCashSourceCommand.ExecuteAsync(outside);
        Assert.Equal("refunded", sale.Status);
        // A refund paid from outside any drawer is recorded with an empty drawer id.
        lock (till.Server.Gate) Assert.Equal("", till.Server.Refunds.Last().DrawerId);
    }

    [AvaloniaFact]
    public async Task Some_items_and_a_serial_go_back_with_the_refund_previewed_first()
    {
        await using var till = await Till.Open("654321");
        string imei;
        // Only a unit still in stock can be sold, and after the return it must read in_stock
        // again.
        lock (till.Server.Gate) imei = till.Server.SerialUnits.First(u => u.ProductId == "p6" && u.Status == "in_stock").Number;
        var sale = await Sell(till, "card", "AIR600", "AIR600", "AIR600", imei);
        var page = await Opened(sale.NoRef);
        await Until(() => page.CanReturn);
        var water = page.ReturnLines.Single(l => l.Free);
        var phone = page.ReturnLines.Single(l => l.Numbered);
        water.MoreCommand.Execute(null);
        phone.Serials.Single().On = true;
        await Until(() => page.ReturnReady);
        Assert.Contains(Fmt.Money(5_000_00 + 250_000_00), page.ReturnSummary);

        page.Reason = "Faulty";
        var stock = till.Stock("p3");
        await page.ReturnItemsCommand.ExecuteAsync(null);
        // One of three bottles and the phone go back, so the sale is only partly refunded.
        Assert.Equal("partially_refunded", sale.Status);
        Assert.Equal(stock + 1, till.Stock("p3"));
        lock (till.Server.Gate) Assert.Equal("in_stock", till.Server.SerialUnits.Single(u => u.Number == imei).Status);
    }

    [AvaloniaFact]
    public async Task What_is_owed_on_a_sale_is_settled_in_part()
    {
        await using var till = await Till.Open("654321");
        var sale = till.Server.Sales.Single(s => s.NoRef == "SJP-0002");
        var page = await Opened("SJP-0002");
        Assert.True(page.CanSettle);
        Assert.Equal(45_000_00, page.Due);
        page.SettleMethod = page.SettleMethods.Single(m => m.Id == "bank_transfer");
        // The amount is typed in whole units: 20000 takes 45_000_00 down to 25_000_00.
        page.SettleAmount = "20000";
        await page.SettleCommand.ExecuteAsync(null);
        try
        {
            await Until(() => page.Ref == "SJP-0002" && page.HasSettlements);
            Assert.Equal(25_000_00, page.Due);
        }
        finally
        {
            lock (till.Server.Gate)
            {
                // Restores the seeded sale, which other tests in the collection also read.
                sale.Paid = 30_000_00;
                till.Server.Settlements.RemoveAll(p => p.Str("sale_id") == sale.Id);
            }
        }
    }
}
