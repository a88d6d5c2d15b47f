using System.Text.Json.Nodes;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Notify;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Settings;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Lorbenia.Tests.Driver;
using Xunit;

namespace Lorbenia.Tests.Pos;

/// <summary>The till of terminal K1 at store s1, signed in against the API stand-in, as the workspace opens it;
/// the link to the stand-in can be dropped as a lost network would.</summary>
public sealed class Till : IAsyncDisposable
{
    /// <summary>A network that can go down: while Down every call fails as a lost link does.</summary>
    public sealed class Link() : DelegatingHandler(new HttpClientHandler { AllowAutoRedirect = false })
    {
        public bool Down { get; set; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Down ? throw new HttpRequestException("down") : base.SendAsync(request, ct);
    }

    public Link Net { get; } = new();
    public Lorbenia.Api.State Server { get; private set; } = null!;
    public PosViewModel Pos { get; private set; } = null!;
    HashSet<Lorbenia.Api.Sale> before = [];

    public static async Task<Till> Open(string pin = "123456")
    {
        var till = new Till();
        till.Server = await ApiStandIn.Start();
        lock (till.Server.Gate) till.before = [.. till.Server.Sales];
        Services.Init();
        var api = new ApiClient(till.Net);
        typeof(Services).GetProperty(nameof(Services.Api))!.SetValue(null, api);
        typeof(Services).GetProperty(nameof(Services.Session))!.SetValue(null,
            new Session(api, new DeviceStore(Directory.CreateTempSubdirectory().FullName)));
        Services.Session.Start();
        await Services.Session.PairWithCode("ABCD2345", "terminal");
        await Services.Session.LoginPin(pin);
        // The database is dropped after sign-in and before the view model opens, so the view model
        // starts without local data.
        Forget();
        Services.Settings.SetFlag("pos_style", ""); // the store's own layout, whatever this machine picked before
        till.Pos = new PosViewModel(() => { }, () => { });
        while (till.Pos.Loading) await Task.Delay(20);
        // Sales need an open register. One is opened with 50_000_00 minor units only when none is
        // open, and DisposeAsync closes it.
        if (!till.Pos.HasRegister) Assert.Null(await till.Pos.OpenRegister(50_000_00));
        return till;
    }

    /// <summary>Drops this till's local database (pooled connections first), so each test starts with none.</summary>
    static void Forget()
    {
        // Clears the connection pools first, so no pooled connection still holds the database file
        // while it is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.CreateDirectory(LocalSettings.Directory);   // a first run has no data folder yet
        // "-wal" and "-shm" are SQLite's write-ahead log and shared-memory files that sit beside
        // the database. File.Delete does not throw when a file is missing, so a first run passes.
        foreach (var end in (string[])["", "-wal", "-shm"]) File.Delete(Path.Combine(LocalSettings.Directory, "pos-tm1-s1.db" + end));
    }

    /// <summary>
    /// Reads the server's stock under Gate.
    /// </summary>
    public double Stock(string product, string variant = "") { lock (Server.Gate) return Server.Qty("s1", product, variant); }

    public async ValueTask DisposeAsync()
    {
        Pos.Dispose();
        // The shift closes with the test and its sales leave the day's takings, for the next test on this stand-in.
        lock (Server.Gate)
        {
            foreach (var r in Server.Registers.Where(r => r.RegisterCode == "K1" && r.ClosedAt is null)) r.ClosedAt = DateTimeOffset.UtcNow;
            // Keeps only the sales that existed before Open.
            Server.Sales.RemoveAll(s => !before.Contains(s));
        }
        await Task.Delay(50);
        Forget();
    }
}

[Collection(nameof(Services))]
public class TillTests
{
    [Fact]
    public async Task A_scanned_sale_is_paid_booked_by_the_server_and_lowers_its_stock()
    {
        await using var till = await Till.Open();
        var pos = till.Pos;
        Assert.Contains(pos.Products, t => t.Code == "AIR600");
        // AIR600 is p3. The single bottle plus the carton of 24 lower its stock by 25 in all.
        var before = till.Stock("p3");

        Assert.True(pos.Scan("AIR600"));
        Assert.True(pos.Scan("AIR600DUS")); // the carton of 24, by its own barcode
        // Tapping this product opens the modifier sheet instead of adding a line at once.
        pos.TapCommand.Execute(pos.Products.Single(t => t.Code == "8991234567895"));
        var mods = Assert.IsType<ModsSheet>(pos.Sheet);
        mods.Groups[1].Options[0].On = true; // a paid topping
        mods.AddCommand.Execute(null);
        // Three lines: the bottle, the carton and the modified product.
        Assert.Equal(3, pos.Lines.Count);
        Assert.Null(await pos.Pay("cash", 200_000_00, [], "", ""));

        var done = Assert.IsType<DoneSheet>(pos.Sheet);
        Assert.False(done.Offline);
        var sale = till.Server.Sales.Last();
        Assert.Equal(done.Receipt.NoRef, sale.NoRef);
        Assert.Equal(pos.Total, sale.Total);
        Assert.Equal(before - 25, till.Stock("p3"));
        pos.NewSale();
        Assert.True(pos.Empty);
    }

    [Fact]
    public async Task The_customer_screen_thanks_with_the_change_until_the_next_sale_has_a_line()
    {
        await using var till = await Till.Open();
        var pos = till.Pos;
        Assert.True(pos.Scan("AIR600"));
        pos.ShowPayCommand.Execute(null);
        var pay = Assert.IsType<PaySheet>(pos.Sheet);
        // The amount is the total plus 10 000_00 minor units, written in whole units (divided by
        // 100) as the settings format them. The change shown is therefore 10 000_00.
        pay.Cash = Services.Settings.Number((pos.Total + 10_000_00) / 100m);
        await pay.ConfirmCommand.ExecuteAsync(null);
        var screen = Services.Devices.Screen;
        Assert.True(screen.Thanks);
        Assert.Equal(Fmt.Money(10_000_00), screen.Change);
        pos.NewSale();
        // The thanks screen stays through NewSale and ends only when the next sale gains a line.
        Assert.True(screen.Thanks);
        Assert.True(pos.Scan("AIR600"));
        Assert.False(screen.Thanks);
    }

    [Fact]
    public async Task A_serial_is_scanned_onto_its_line_sold_once_and_refused_after()
    {
        await using var till = await Till.Open();
        var pos = till.Pos;
        Assert.True(pos.Scan("IMEI351234560003"));
        Assert.Equal(["IMEI351234560003"], pos.Lines.Single().Serials!);
        Assert.True(pos.Scan("IMEI351234560003"));   // already in the cart: said on a toast, the line untouched
        Assert.Single(pos.Lines.Single().Serials!);
        Assert.Null(await pos.Pay("card", pos.Total, [], "", ""));
        Assert.Equal("sold", till.Server.SerialUnits.Single(u => u.Number == "IMEI351234560003").Status);

        // The same number again, as a till with an older catalog would send it.
        var e = await Assert.ThrowsAsync<ApiException>(() => Services.Api.Post("/pos/sales", new JsonObject
        {
            ["client_ref"] = Guid.NewGuid().ToString("N"), ["store_id"] = "s1", ["payment_method"] = "cash", ["paid"] = 300_000_00,
            ["items"] = new JsonArray(new JsonObject { ["product_id"] = "p6", ["qty"] = 1, ["serials"] = new JsonArray("IMEI351234560003") }),
        }));
        Assert.Equal("serial_unavailable", e.Code);
        Assert.Equal(["IMEI351234560003"], Serials.Refused(e));
    }

    [Fact]
    public async Task Sales_made_offline_are_sent_in_order_and_a_refused_one_waits_in_the_failed_list()
    {
        await using var till = await Till.Open();
        var pos = till.Pos;
        // Sales already on the server; the first sale sent from the outbox lands at index count.
        var count = till.Server.Sales.Count;
        till.Net.Down = true;
        Assert.True(pos.Scan("8990000000017"));
        Assert.Null(await pos.Pay("cash", 50_000_00, [], "", ""));
        Assert.True(Assert.IsType<DoneSheet>(pos.Sheet).Offline);
        pos.NewSale();
        Assert.True(pos.Scan("IMEI351234560002"));
        Assert.Null(await pos.Pay("cash", 300_000_00, [], "", ""));
        pos.NewSale();
        Assert.Equal(2, pos.Outbox.Pending);

        // Meanwhile another till sold that unit.
        lock (till.Server.Gate) till.Server.SerialUnits.Single(u => u.Number == "IMEI351234560002").Status = "sold";
        till.Net.Down = false;
        await pos.Outbox.Drain();
        Assert.Equal(0, pos.Outbox.Pending);
        // The refused sale leaves Pending for the failed list. The other sale is still sent, and
        // its p2 line is the first new one.
        Assert.Equal(1, pos.Outbox.FailedCount);
        Assert.Equal("p2", till.Server.Sales[count].Items.Single()["product_id"]!.ToString());
        Assert.Equal(count + 1, till.Server.Sales.Count);

        pos.ShowFailedCommand.Execute(null);
        var failed = Assert.IsType<FailedQueue>(pos.Sheet);
        var row = Assert.Single(failed.Rows);
        Assert.Contains("IMEI351234560002", row.Reason);
        await failed.RetryCommand.ExecuteAsync(row);
        Assert.Equal(1, pos.Outbox.FailedCount); // still refused
        failed.DiscardCommand.Execute(Assert.Single(failed.Rows));
        Assert.Equal(0, pos.Outbox.FailedCount);
    }

    [Fact]
    public async Task A_cashier_discount_needs_a_managers_pin()
    {
        await using var till = await Till.Open();
        var pos = till.Pos;
        Assert.True(pos.Scan("AIR600"));
        pos.SetDiscount(1_000_00, 0);
        Assert.Equal(L.T("pos.approval.required"), await pos.Pay("cash", 50_000_00, [], "", ""));
        Assert.True(pos.NeedsApproval);
        // A wrong PIN gives an error; 654321 is accepted below.
        Assert.NotNull((await pos.ExchangePin("000000")).Error);
        var (asked, _) = await pos.RequestApproval();
        Assert.Equal("pending", await pos.ApprovalStatus(asked!));
        lock (till.Server.Gate) till.Server.Approvals.Single(a => a.Id == asked).Status = "rejected"; // the manager's answer on their device
        Assert.Equal("rejected", await pos.ApprovalStatus(asked!));
        // A rejected approval id refuses the payment.
        Assert.Equal(L.T("pos.approval.rejected"), await pos.Pay("cash", 50_000_00, [], asked!, ""));
        var (id, error) = await pos.ExchangePin("654321");
        Assert.Null(error);
        // The id from the PIN exchange is the approval passed to Pay.
        Assert.Null(await pos.Pay("cash", 50_000_00, [], id!, ""));
        // The 1_000_00 discount reaches the server once the sale is approved.
        Assert.Equal(1_000_00, till.Server.Sales.Last().Discount);
    }

    [Fact]
    public async Task A_table_order_saves_against_the_version_it_read()
    {
        await using var till = await Till.Open();
        var api = Services.Api;
        var lines = new JsonArray(new JsonObject { ["key"] = "p2::", ["product_id"] = "p2", ["name"] = "Roti", ["qty"] = 1, ["total"] = 18_000_00 });
        // Each order gets a deep copy, because a JsonNode can have only one parent. Reusing lines
        // would throw on the second order.
        JsonObject Order(long version) => new() { ["version"] = version, ["note"] = "", ["lines"] = lines.DeepClone() };
        try
        {
            // Version 0 creates the order, and each save returns the version it read plus one.
            var first = await api.Put("/pos/tables/t2/order", Order(0));
            Assert.Equal(1, first.Obj("order").Long("version"));
            Assert.Equal(2, (await api.Put("/pos/tables/t2/order", Order(1))).Obj("order").Long("version"));
            // Sending version 1 again, after the order is already at 2, is refused. The error body
            // carries the current order.
            var clash = await Assert.ThrowsAsync<ApiException>(() => api.Put("/pos/tables/t2/order", Order(1)));
            Assert.Equal("order_changed", clash.Code);
            Assert.Equal(2, clash.Body.Obj("order").Long("version"));
            Assert.Equal("occupied", (await api.Get("/pos/tables?store_id=s1")).List("tables").Single(t => t.Str("id") == "t2").Str("status"));
        }
        finally { await api.Delete("/pos/tables/t2/order"); }
    }

    [Fact]
    public async Task Gift_cards_are_issued_topped_up_read_and_spent()
    {
        await using var till = await Till.Open();
        var pos = till.Pos;
        pos.ShowGiftCommand.Execute(null);
        var gift = Assert.IsType<GiftSheet>(pos.Sheet);
        gift.Amount = "20000";
        await gift.SellCommand.ExecuteAsync(null);
        var code = gift.Code;
        Assert.StartsWith("GC-", code);
        gift.Amount = "5000";
        await gift.SellCommand.ExecuteAsync(null);
        // 20 000 + 5 000 = 25 000_00. The lowercased code still finds the card.
        Assert.Equal((25_000_00, code, ""), await pos.LookupGiftCardAsync(code.ToLowerInvariant()));

        pos.SetCustomer(null);
        Assert.True(pos.Scan("AIR600"));
        Assert.Null(await pos.Pay("gift_card", pos.Total, [new Tender("gift_card", "", pos.Total, "", code)], "", ""));
        // The 25 000_00 balance less one AIR600 at 5 000_00 leaves 20 000_00.
        Assert.Equal(20_000_00, (await pos.LookupGiftCardAsync(code)).Balance);
        Assert.NotEqual("", (await pos.LookupGiftCardAsync("GC-NONE")).Error);
    }

    [Fact]
    public async Task A_QRIS_code_pays_the_sale_once_the_provider_reports_it_paid()
    {
        await using var till = await Till.Open();
        var pos = till.Pos;
        Assert.True(pos.Scan("AIR600"));
        var (id, text, _, error) = await pos.CreateQris();
        Assert.Null(error);
        Assert.NotEmpty(text);
        Assert.Equal("pending", await pos.QrisStatus(id!));
        // Paying with a QRIS code the provider has not reported paid is refused.
        Assert.Equal(L.T("code.qris_unpaid"), await pos.Pay("qris", pos.Total, [], "", id!));
        await Services.Api.Post($"/pos/qris/{id}/paid"); // the customer's bank, through the provider
        Assert.Equal("paid", await pos.QrisStatus(id!));
        Assert.True(await pos.CancelQris(id!)); // too late to withdraw: it is paid
        Assert.Null(await pos.Pay("qris", pos.Total, [], "", id!));
    }

    [Fact]
    public async Task Vouchers_apply_or_say_why_not()
    {
        await using var till = await Till.Open();
        var pos = till.Pos;
        Assert.True(pos.Scan("AIR600"));
        Assert.Equal(L.T("pos.voucher.reason.not_found"), await pos.ApplyVoucher("nope"));
        Assert.Equal(L.T("pos.voucher.reason.expired"), await pos.ApplyVoucher("lama50"));
        Assert.Equal("", await pos.ApplyVoucher("hemat10"));
        var quote = await Services.Api.Post("/pos/quote", pos.Body());
        Assert.Equal("min_purchase", quote.Obj("voucher").Str("reason")); // below its Rp 50.000 minimum
        // Ten more steps make 11 bottles at 5 000_00, which is 55 000_00 and passes the 50 000
        // minimum. The 10 000_00 voucher leaves 45 000_00.
        for (var i = 0; i < 10; i++) pos.StepCommand.Execute("+|" + pos.Lines[0].Key);
        quote = await Services.Api.Post("/pos/quote", pos.Body());
        Assert.Equal("", quote.Obj("voucher").Str("reason"));
        Assert.Equal(pos.Priced.Total, quote.Obj("quote").Long("total"));
        Assert.Equal(55_000_00 - 10_000_00, pos.Priced.Total);
    }

    [Fact]
    public async Task The_draft_survives_a_restart_and_held_sales_come_back()
    {
        await using var till = await Till.Open();
        Assert.True(till.Pos.Scan("AIR600"));
        // Holding sets the AIR600 (p3) sale aside, so the draft left at restart holds only p2.
        till.Pos.HoldCommand.Execute(null);
        Assert.True(till.Pos.Scan("8990000000017"));
        // Disposing and opening a new view model stands in for a restart; the draft must come back
        // from local storage.
        till.Pos.Dispose();
        var again = new PosViewModel(() => { }, () => { });
        while (again.Loading) await Task.Delay(20);
        Assert.Equal("p2", again.Lines.Single().ProductId);
        // The draft is cleared first, so the recalled order is the only line.
        again.ClearCommand.Execute(null);
        again.ShowHeldCommand.Execute(null);
        var held = Assert.IsType<HeldSheet>(again.Sheet);
        held.RecallCommand.Execute(held.Orders.Single());
        Assert.Equal("p3", again.Lines.Single().ProductId);
        again.Dispose();
    }

    [Fact]
    public async Task A_restaurant_table_is_opened_saved_sent_to_the_kitchen_and_closed_by_paying()
    {
        await using var till = await Till.Open();
        var pos = till.Pos;
        try
        {
            // The finally block puts the style pick back to null for the tests that follow.
            pos.PickStyle(PosMode.Restaurant);
            Assert.True(pos.IsRestaurant);
            while (!pos.HasTables) await Task.Delay(20);
            await pos.OpenTableCommand.ExecuteAsync(pos.Tables.Single(t => t.Table.Id == "t1"));
            Assert.True(pos.Scan("8990000000017"));
            await pos.KitchenCommand.ExecuteAsync(null);
            Assert.Contains(till.Server.KitchenTickets, t => t.Str("table_name") == "Meja 1" && t.Str("station") == "kitchen");
            await pos.BackToFloorCommand.ExecuteAsync(null);
            // Going back to the floor saves the order as its first version.
            Assert.Equal(1, till.Server.Tables.Single(t => t.Id == "t1").Order!.Long("version"));

            while (pos.Tables.Single(t => t.Table.Id == "t1").Free) await Task.Delay(20);
            await pos.OpenTableCommand.ExecuteAsync(pos.Tables.Single(t => t.Table.Id == "t1"));
            // Sent 1: the line already went to the kitchen.
            Assert.Equal(1, pos.Lines.Single().Sent);
            Assert.Null(await pos.Pay("cash", 50_000_00, [], "", ""));
            // Paying ends the table's order.
            Assert.Null(till.Server.Tables.Single(t => t.Id == "t1").Order);
        }
        finally { pos.NewSale(); pos.PickStyle(null); }
    }

    [Fact]
    public async Task The_catalog_is_searched_browsed_and_refreshed_by_a_change_signal()
    {
        await using var till = await Till.Open();
        var pos = till.Pos;
        pos.Query = "kopi";
        Assert.Equal("p1", pos.Products.Single().Product.Id);
        pos.Query = "";
        pos.PickCategoryCommand.Execute("c4");
        Assert.Equal("p5", pos.Products.Single().Product.Id);
        pos.Query = "kopi"; // not in this category: the note offers all of them
        Assert.True(pos.SearchMissed);
        pos.PickCategoryCommand.Execute(null);
        Assert.Equal("p1", pos.Products.Single().Product.Id);
        pos.Query = "";
        pos.ShowBrandsCommand.Execute(null);
        var brands = Assert.IsType<TaxonomySheet>(pos.Sheet);
        brands.PickCommand.Execute(brands.Rows.Single(r => r.Name == "Nokia"));
        Assert.Equal("p6", pos.Products.Single().Product.Id);
        pos.SetViewCommand.Execute("list");
        Assert.True(pos.List);

        // Another till sells rice: the signal of the change brings the new stock.
        var rice = till.Stock("p5");
        // The finally block moves the 10 back, so the stock is as before for the next test.
        lock (till.Server.Gate) till.Server.Move("s1", "p5", "", -10, "sale", "other till");
        try
        {
            // The signal names stock as the change and s1 as the store, which makes the till
            // refetch its catalog.
            await pos.Signal(new ChangeFrame([ChangeFrame.Stock], ["s1"]));
            Assert.Equal(rice - 10, pos.Catalog!.Products.Single(p => p.Id == "p5").Qty);
        }
        finally { lock (till.Server.Gate) till.Server.Move("s1", "p5", "", 10, "adjustment", "test"); }
    }
}
