using Lorbenia.Core.Stock;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Lorbenia.Tests.Chat;
using Xunit;

namespace Lorbenia.Tests.Inventory;

/// <summary>
/// Tests in this collection never run at the same time.
/// </summary>
[CollectionDefinition("services", DisableParallelization = true)]
public sealed class ServicesCollection;

/// <summary>The inventory tile's jobs through its view models, as the workspace creates them, against the
/// API stand-in; a manager of the first outlet is signed in on a paired till.</summary>
[Collection("services")]
public class InventoryTests : IAsyncLifetime
{
    private Lorbenia.Api.State api = null!;

    public async ValueTask InitializeAsync() => api = await Till.SignedIn();

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>Waits for <paramref name="done"/>; the page fills its lists off the test's thread, so a look mid-change counts as not yet.</summary>
    private static async Task Until(Func<bool> done)
    {
        // Reading a list while it is being filled can throw InvalidOperationException, which
        // counts as not ready.
        bool Seen() { try { return done(); } catch (InvalidOperationException) { return false; } }
        // Up to 100 polls of 50 ms, about five seconds.
        for (var i = 0; i < 100 && !Seen(); i++) await Task.Delay(50);
        // The final check runs outside the catch, so a real failure shows its own exception.
        Assert.True(done());
    }

    private double Qty(string store, string product, string variant = "") => api.Qty(store, product, variant);

    private static async Task<DocLine> Add(DocForm form, string code)
    {
        form.Picker.Query = code;
        await form.Picker.SubmitCommand.ExecuteAsync(null);
        // The code must yield exactly one line.
        return Assert.Single(form.Lines, l => l.Code == code);
    }

    [Fact]
    public async Task Stock_lists_balances_filters_low_and_opens_movements()
    {
        var stock = new InventoryViewModel().Stock;
        await Until(() => stock.Loaded && !stock.Busy);
        // The seeded stock puts this product below its warning level.
        Assert.Contains(stock.Rows, r => r.Name == "Roti Bakar Cokelat" && r.Tag.Warn);
        Assert.True(stock.HasWarning);
        Assert.NotEqual("", stock.Valuation);

        stock.ShowLowCommand.Execute(null);
        // Filtering fills the rows off the test's thread. Wait until every row shown is a warning.
        await Until(() => stock.Status.Value == "low" && !stock.Busy && stock.Rows.All(r => r.Tag.Warn));
        var roti = Assert.Single(stock.Rows, r => r.ProductId == "p2");

        await stock.OpenHistoryCommand.ExecuteAsync(roti);
        Assert.True(stock.IsHistory);
        Assert.Contains(stock.Moves, m => m.Ref == "seed" && m.Gain);
    }

    [Fact]
    public async Task Adjustment_refuses_a_line_without_quantity_saves_a_draft_and_posts_it_with_serials()
    {
        var inventory = new InventoryViewModel();
        await inventory.ShowCommand.ExecuteAsync("adjust");
        var list = inventory.Adjustments;
        list.NewCommand.Execute(null);
        var form = list.Form!;
        // Lines are added only after both outlets have loaded.
        await Until(() => form.Outlets.Count == 2);
        var strips = await Add(form, "PCT500");
        var phone = await Add(form, "NOKIA105");
        phone.Subtract = true;
        strips.Qty = "";
        await form.PostCommand.ExecuteAsync(null);
        // A line with an empty quantity stops the post, showing the quantity error.
        Assert.Equal(L.T("stock.err.qty"), form.Error);

        // The removed phone is picked from the outlet's own serials.
        strips.Qty = "5";
        form.PickSerialsCommand.Execute(phone);
        var sheet = form.Sheet!;
        await Until(() => sheet.Visible.Count > 0);
        sheet.ToggleCommand.Execute(sheet.Visible[0]);
        var number = sheet.Visible[0].Number;
        await sheet.ConfirmCommand.ExecuteAsync(null);
        Assert.Equal([number], phone.Serials);
        form.Reason = "damage";
        await form.SaveDraftCommand.ExecuteAsync(null);
        // Saving a draft returns to the list.
        Assert.True(list.IsList);

        // Read before submitting: the saved draft has not moved any stock yet.
        var (pct, nokia) = (Qty("s1", "p7"), Qty("s1", "p6"));
        var draft = Assert.Single(list.Rows, r => r.Tag.Text == L.T("stock.adj.status.draft"));
        await list.OpenCommand.ExecuteAsync(draft);
        Assert.True(list.Detail!.IsDraft);
        // A subtraction shows as a negative quantity carrying the picked number.
        Assert.Contains(list.Detail.Items, i => i.Qty == "-1" && i.Serials == number);
        await list.SubmitCommand.ExecuteAsync(null);
        Assert.Equal((pct + 5, nokia - 1), (Qty("s1", "p7"), Qty("s1", "p6")));
        // Once posted, the removed phone's serial is no longer in stock.
        Assert.DoesNotContain(api.SerialUnits, u => u.Number == number && u.Status == "in_stock");
    }

    [Fact]
    public async Task Stock_take_loads_stocked_items_saves_counts_and_posts_them_into_stock()
    {
        var inventory = new InventoryViewModel();
        await inventory.ShowCommand.ExecuteAsync("takes");
        var takes = inventory.Takes;
        takes.NewCommand.Execute(null);
        var form = takes.Form!;
        await Until(() => form.Outlets.Count == 2);
        // Loading all items sets each line's book figure to the outlet's current quantity.
        await form.LoadAllCommand.ExecuteAsync(null);
        var rice = Assert.Single(form.Lines, l => l.ProductId == "p5");
        Assert.Equal(Qty("s1", "p5"), rice.Recorded);
        form.Name = "Year end";
        await form.SaveCommand.ExecuteAsync(null);

        Assert.True(takes.IsCount);
        var count = takes.Count!;
        // The count page loads its lines off the test's thread.
        await Until(() => count.IsDraft && count.Lines.Count == form.Lines.Count);
        // Everything counted as the book has it, but three kilos of rice are missing.
        foreach (var line in count.Lines) line.Qty = Counting.Plain(line.Recorded);
        var counted = Qty("s1", "p5") - 3;
        count.Lines.Single(l => l.ProductId == "p5").Qty = Counting.Plain(counted);
        await count.SaveCountsCommand.ExecuteAsync(null);
        Assert.True(takes.IsList);

        var row = Assert.Single(takes.Rows, r => r.Tag.Text == L.T("stock.take.status.draft"));
        takes.OpenCommand.Execute(row);
        count = takes.Count!;
        // The Post button shows once the draft status arrives after the page is bound.
        var shown = false;
        // The flag keeps a CanPost that turned true even if it changes again before the check.
        count.PropertyChanged += (_, e) => shown |= e.PropertyName == nameof(count.CanPost) && count.CanPost;
        await Until(() => shown && count.Lines.Any(l => l.ProductId == "p5" && l.Count == counted));
        await count.PostTakeCommand.ExecuteAsync(null);
        // Posting sets stock to the counted figure, 3 kg below the book.
        Assert.Equal(counted, Qty("s1", "p5"));
        Assert.Equal(0, takes.Rows.Count(r => r.Tag.Text == L.T("stock.take.status.draft")));
    }

    [Fact]
    public async Task Transfer_is_sent_received_or_canceled_moving_stock_between_outlets()
    {
        var inventory = new InventoryViewModel();
        await inventory.ShowCommand.ExecuteAsync("transfers");
        var transfers = inventory.Transfers;
        transfers.NewCommand.Execute(null);
        var form = transfers.Form!;
        await Until(() => form.Outlets.Count == 2);
        (await Add(form, "AIR600")).Qty = "10";
        await form.SaveSendCommand.ExecuteAsync(null);
        // With no destination outlet, the transfer is refused.
        Assert.Equal(L.T("stock.err.stores"), form.Error);
        form.ToStore = "s2";
        var (here, there) = (Qty("s1", "p3"), Qty("s2", "p3"));
        await form.SaveSendCommand.ExecuteAsync(null);
        Assert.True(transfers.IsList);
        // Sending takes the stock from the source straight away.
        Assert.Equal(here - 10, Qty("s1", "p3"));

        var sent = Assert.Single(transfers.Rows, r => r.Tag.Text == L.T("stock.tr.status.sent"));
        await transfers.OpenCommand.ExecuteAsync(sent);
        Assert.True(transfers.Detail!.IsSent);
        await transfers.ReceiveCommand.ExecuteAsync(null);
        // Receiving adds the same ten units at the destination.
        Assert.Equal(there + 10, Qty("s2", "p3"));

        // A draft takes nothing until sent, and a sent one canceled gives its stock back.
        transfers.NewCommand.Execute(null);
        form = transfers.Form!;
        await Until(() => form.Outlets.Count == 2);
        (await Add(form, "BERAS")).Qty = "2";
        form.ToStore = "s2";
        var rice = Qty("s1", "p5");
        await form.SaveDraftCommand.ExecuteAsync(null);
        Assert.Equal(rice, Qty("s1", "p5"));
        await transfers.OpenCommand.ExecuteAsync(Assert.Single(transfers.Rows, r => r.Tag.Text == L.T("stock.tr.status.draft")));
        await transfers.DispatchCommand.ExecuteAsync(null);
        Assert.Equal(rice - 2, Qty("s1", "p5"));
        await transfers.OpenCommand.ExecuteAsync(Assert.Single(transfers.Rows, r => r.Tag.Text == L.T("stock.tr.status.sent")));
        await transfers.CancelCommand.ExecuteAsync(null);
        Assert.Equal(rice, Qty("s1", "p5"));
    }
}
