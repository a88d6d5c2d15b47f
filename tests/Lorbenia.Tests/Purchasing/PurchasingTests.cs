using Lorbenia.Core.Stock;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Lorbenia.Tests.Chat;
using Xunit;
using State = Lorbenia.Api.State;

namespace Lorbenia.Tests.Purchasing;

/// <summary>The purchase tile as the workspace opens it, signed in as the seed's manager on a till paired
/// with the API stand-in.</summary>
[Collection("services")]
public class PurchasingTests
{
    static readonly Lazy<Task<State>> Signed = new(Till.SignedIn);

    static async Task<(State, PurchaseViewModel)> Open()
    {
        var state = await Signed.Value;
        var page = new PurchaseViewModel();
        await Until(() => page.Orders.Loaded);
        return (state, page);
    }

    static async Task Until(Func<bool> done)
    {
        // Polls for up to 200 × 25 ms, about 5 s. The final assert makes a timeout fail the test.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    /// <summary>A new order from the list's form with one line each of the given product, quantity and cost.</summary>
    static async Task<PurchaseFormViewModel> NewForm(PurchaseListViewModel orders, params (string Product, string Qty, string Cost, string[] Serials)[] lines)
    {
        orders.NewCommand.Execute(null);
        var form = orders.Form!;
        await Until(() => form.Ready);
        form.SupplierId = "sp2";
        foreach (var (product, qty, cost, serials) in lines)
            form.Lines.Add(new DocLine { ProductId = product, Name = product, Qty = qty, Cost = cost, HasSerial = serials.Length > 0, Serials = serials });
        return form;
    }

    [Fact]
    public async Task A_draft_is_listed_opened_edited_canceled_and_deleted()
    {
        var (state, page) = await Open();
        var orders = page.Orders;
        var form = await NewForm(orders, ("p2", "4", "9000", []));
        await form.SaveDraftCommand.ExecuteAsync(null);
        Assert.True(orders.IsDetail);
        var d = orders.Detail!;
        Assert.True(d.IsDraft);
        Assert.Equal("CV Sumber Elektronik", d.Supplier);
        Assert.Single(d.Items);

        orders.EditCommand.Execute(null);
        var edit = orders.Form!;
        await Until(() => edit.Ready && edit.Lines.Count == 1);
        Assert.Equal("4", edit.Lines[0].Qty);
        edit.Lines[0].Qty = "6";
        await edit.SaveDraftCommand.ExecuteAsync(null);
        // Contains rather than Equal, as the detail shows the quantity formatted.
        Assert.Contains("6", orders.Detail!.Items[0].Qty);

        // The list as a search and a status pick leave it (the search waits for typing to pause; the test reloads at once).
        orders.Query = orders.Detail.NoRef;
        await orders.Reload();
        Assert.Equal(orders.Detail.NoRef, Assert.Single(orders.Rows).NoRef);
        orders.Status = orders.Statuses.First(s => s.Value == "received");
        await orders.Reload();
        // The draft is not received, so the received filter leaves nothing.
        Assert.Empty(orders.Rows);

        await orders.CancelCommand.ExecuteAsync(null);
        Assert.Equal("canceled", orders.Detail!.Status);
        var no = orders.Detail.NoRef;
        await orders.DeleteCommand.ExecuteAsync(null);
        Assert.True(orders.IsList);
        Assert.DoesNotContain(state.Purchases, p => p.NoRef == no);
    }

    [Fact]
    public async Task A_line_without_quantity_or_a_bad_cost_is_refused_with_its_message()
    {
        var (state, page) = await Open();
        var before = state.Purchases.Count;
        var form = await NewForm(page.Orders, ("p2", "0", "9000", []));
        await form.SaveReceivedCommand.ExecuteAsync(null);
        // The quantity is checked before the cost.
        Assert.Equal(Lorbenia.Core.Text.L.T("buy.err.qty"), form.Error);
        form.Lines[0].Qty = "1";
        form.Lines[0].Cost = "";
        await form.SaveDraftCommand.ExecuteAsync(null);
        Assert.Equal(Lorbenia.Core.Text.L.T("buy.err.money"), form.Error);
        // Neither refused save reached the server.
        Assert.Equal(before, state.Purchases.Count);
    }

    [Fact]
    public async Task Receiving_books_stock_batches_serials_and_average_cost_then_payment_lowers_what_is_owed()
    {
        var (state, page) = await Open();
        var orders = page.Orders;
        var stock = state.Qty("s1", "p7");
        var phones = state.Qty("s1", "p6");
        var form = await NewForm(orders, ("p7", "10", "7000", []), ("p6", "2", "1500000", ["IMEI-T-1", "IMEI-T-2"]));
        form.Lines[0].Batch = "B-T1";
        form.Lines[0].Expires = new DateTime(2028, 1, 31);
        await form.SaveDraftCommand.ExecuteAsync(null);
        orders.ReceiveCommand.Execute(null);
        var receive = orders.Form!;
        await Until(() => receive.Ready && receive.Lines.Count == 2);
        await receive.SaveReceivedCommand.ExecuteAsync(null);

        var d = orders.Detail!;
        Assert.True(d.IsReceived);
        Assert.Equal(stock + 10, state.Qty("s1", "p7"));
        Assert.Equal(phones + 2, state.Qty("s1", "p6"));
        Assert.Contains(state.Batches, b => b.BatchNo == "B-T1" && b.ExpiresAt == "2028-01-31" && b.Qty == 10);
        Assert.Contains(state.SerialUnits, u => u.Number == "IMEI-T-2" && u.Status == "in_stock");
        Assert.Equal("IMEI-T-1, IMEI-T-2", d.Items.Single(i => i.HasSerials).Serials);
        // The new cost of 7 000 is 700 000 minor units. Averaged with the stock already held it
        // lands lower, so the test takes a range.
        Assert.InRange(state.Product("p7")!.Cost, 500_000, 700_000);
        // 10 × 7 000 + 2 × 1 500 000 = 3 070 000, in minor units 3_070_000_00.
        Assert.Equal(3_070_000_00, d.OwedMinor);

        orders.OpenPayCommand.Execute(null);
        Assert.True(orders.Paying);
        orders.PayAmount = "500000";
        await orders.SubmitPayCommand.ExecuteAsync(null);
        // 3 070 000 - 500 000 = 2 570 000.
        Assert.Equal(2_570_000_00, orders.Detail!.OwedMinor);
        Assert.Single(orders.Detail.Payments);
        Assert.Contains(orders.Rows, r => r.NoRef == d.NoRef && r.HasOwed);

        orders.OpenPayCommand.Execute(null);
        orders.PayAmount = "99999999";
        await orders.SubmitPayCommand.ExecuteAsync(null);
        Assert.Equal(Lorbenia.Core.Text.L.T("buy.err.pay_over"), orders.Error);
    }

    [Fact]
    public async Task Goods_go_back_to_the_supplier_by_quantity_and_by_serial()
    {
        var (state, page) = await Open();
        var orders = page.Orders;
        var form = await NewForm(orders, ("p3", "24", "2500", []), ("p6", "1", "1500000", ["IMEI-R-1"]));
        await form.SaveReceivedCommand.ExecuteAsync(null);
        // The stock is read after receiving, so the return is measured from it.
        var water = state.Qty("s1", "p3");

        orders.OpenReturnCommand.Execute(null);
        var back = orders.Returning!;
        await Until(() => back.Ready);
        back.Lines.Single(l => l.Plain).Qty = "4";
        back.Lines.Single(l => l.Numbered).Picked = ["IMEI-R-1"];
        await back.SubmitCommand.ExecuteAsync(null);
        // A return needs a reason, so the first submit is refused.
        Assert.Equal(Lorbenia.Core.Text.L.T("buy.err.reason"), back.Error);
        back.Reason = "Rusak";
        await back.SubmitCommand.ExecuteAsync(null);

        Assert.True(orders.IsDetail);
        Assert.Single(orders.Detail!.Returns);
        Assert.Equal(water - 4, state.Qty("s1", "p3"));
        Assert.Equal("returned", state.SerialUnits.Single(u => u.Number == "IMEI-R-1").Status);
        // The phone's 1 500 000 goes back in full, leaving 20 bottles × 2 500 owed.
        Assert.Equal((24 - 4) * 2500_00L, orders.Detail.OwedMinor);

        orders.OpenReturnCommand.Execute(null);
        var again = orders.Returning!;
        await Until(() => again.Ready);
        // 24 - 4 = 20 bottles can still go back. The only serial is gone, so nothing is left on
        // that line.
        Assert.Equal(20, again.Lines.Single(l => l.Plain).Left);
        Assert.Equal(0, again.Lines.Single(l => l.Numbered).Left);
    }

    [Fact]
    public async Task An_order_is_sent_by_email_and_WhatsApp_needs_the_suppliers_phone()
    {
        var (state, page) = await Open();
        var orders = page.Orders;
        var form = await NewForm(orders, ("p2", "1", "9000", []));
        await form.SaveDraftCommand.ExecuteAsync(null);
        await orders.SendEmailCommand.ExecuteAsync(null);
        Assert.False(orders.HasError);

        var phone = state.Suppliers.Single(s => s.Id == "sp2").Phone;
        // The phone is put back in the finally block, because the state is shared with the other
        // tests.
        state.Suppliers.Single(s => s.Id == "sp2").Phone = "";
        try
        {
            await orders.SendWhatsappCommand.ExecuteAsync(null);
            Assert.Equal(Lorbenia.Core.Text.L.T("code.supplier_no_phone"), orders.Error);
        }
        finally { state.Suppliers.Single(s => s.Id == "sp2").Phone = phone; }
    }

    [Fact]
    public async Task Suppliers_are_added_edited_with_balances_and_removed()
    {
        var (_, page) = await Open();
        await page.ShowCommand.ExecuteAsync("suppliers");
        var suppliers = page.Suppliers;
        await Until(() => suppliers.Loaded);

        suppliers.AddCommand.Execute(null);
        suppliers.Name = "  UD Plastik Jaya ";
        suppliers.Opening = "250000";
        suppliers.Credit = "-1";
        await suppliers.SaveCommand.ExecuteAsync(null);
        Assert.Equal(Lorbenia.Core.Text.L.T("buy.err.money"), suppliers.Error);
        suppliers.Credit = "";
        await suppliers.SaveCommand.ExecuteAsync(null);
        Assert.True(suppliers.IsList);
        var row = suppliers.Rows.Single(r => r.Name == "UD Plastik Jaya");
        Assert.True(row.HasOutstanding);

        suppliers.EditCommand.Execute(row);
        // The opening balance comes back formatted with thousands dots, which are stripped before
        // comparing.
        Assert.Equal("250000", suppliers.Opening.Replace(".", ""));
        suppliers.Active = false;
        await suppliers.SaveCommand.ExecuteAsync(null);
        suppliers.Status = suppliers.Statuses.First(s => s.Value == "inactive");
        await suppliers.Reload();
        // The inactive filter shows only the supplier just set inactive.
        Assert.True(Assert.Single(suppliers.Rows).Inactive);

        await suppliers.RemoveCommand.ExecuteAsync(suppliers.Rows[0]);
        Assert.Empty(suppliers.Rows);
    }
}
