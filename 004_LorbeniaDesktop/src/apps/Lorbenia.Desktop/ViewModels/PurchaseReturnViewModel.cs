/*
 * Builds the form for sending goods from one purchase back to its supplier. Load fetches the
 * purchase and its earlier returns. It makes one SupplierReturnLine per purchased item, with its
 * open amount reduced by what was already returned, and it gathers every serial already sent back.
 * Pick opens a serial picker whose search lists in-stock serials from the purchase's store,
 * keeping only those bought on this purchase and not returned before. Submit checks the counts and
 * the reason, then posts the return with a client reference. Pick relies on the store id and the
 * spent set that Load fills in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Purchasing;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static Lorbenia.Core.Net.Json;

namespace Lorbenia.Desktop.ViewModels;

public sealed partial class SupplierReturnLine : ObservableObject
{
    /// <summary>
    /// The caller works out left, the amount still open for this item. numbered decides whether
    /// Count comes from the chosen serials or from the typed quantity.
    /// </summary>
    public SupplierReturnLine(System.Text.Json.Nodes.JsonObject item, double left, bool numbered)
    {
        ItemId = Json.Str(item, "id");
        ProductId = Json.Str(item, "product_id");
        VariantId = Json.Str(item, "variant_id");
        Name = Json.Str(item, "name");
        Left = left;
        LeftText = L.T("buy.return.left", Fmt.Qty(left), Json.Str(item, "unit"));
        Numbered = numbered;
        Bought = new HashSet<string>(Serials.Read(item, "serials"));
        // Starting at "0" makes an untouched plain line count as zero, so Submit leaves it out.
        qty = "0";
        picked = [];
    }

    public string ItemId { get; }
    public string ProductId { get; }
    public string VariantId { get; }
    public string Name { get; }
    public double Left { get; }
    public string LeftText { get; }
    public bool Numbered { get; }
    /// <summary>The serials this supplier actually sold us, so a return only takes back
    /// what came from that purchase.</summary>
    public IReadOnlySet<string> Bought { get; }
    public bool Plain => !Numbered;

    /// <summary>What leaves the shelf: the counted quantity under a plain item, every
    /// chosen number under an identified one.</summary>
    public double Count => Numbered ? Picked.Count : CartEngine.ParseQty(Qty) ?? 0;

    /// <summary>
    /// This is the raw typed text. If CartEngine.ParseQty cannot read it, Count falls to 0 and the
    /// line is dropped from the return.
    /// </summary>
    [ObservableProperty] private string qty;
    /// <summary>
    /// Setting a new Picked list also raises PickedText, so the label showing how many serials are
    /// chosen updates.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PickedText))]
    private IReadOnlyList<string> picked;

    public string PickedText => L.T("buy.return.picked", Picked.Count);
}

/// <summary>Send a batch back to the supplier, within what stands open of it.</summary>
public sealed partial class PurchaseReturnViewModel : SheetHost
{
    private readonly string id;
    private readonly Func<Task> done;
    private readonly Action cancelled;
    private string store = "";
    /// <summary>
    /// Every return post sends this reference. It is replaced only after a successful post, so a
    /// submit retried after a failure carries the same value.
    /// </summary>
    private string clientRef = Guid.NewGuid().ToString("N");

    public string Title { get; }
    public ObservableCollection<SupplierReturnLine> Lines { get; } = [];
    public ObservableCollection<CatalogLine> Past { get; } = [];
    /// <summary>True once a follow-up with nothing left has nothing to send.</summary>
    public bool Nothing => Ready && Lines.All(l => l.Left <= 0);
    public bool HasPast => Past.Count > 0;
    [ObservableProperty] private string reason = "";
    [ObservableProperty] private bool ready;
    /// <summary>Numbers already sold back on an earlier round, withheld from this one.</summary>
    private IReadOnlySet<string> spent = new HashSet<string>();

    public PurchaseReturnViewModel(string id, string title, Func<Task> done, Action cancelled)
    {
        this.id = id;
        this.done = done;
        this.cancelled = cancelled;
        Title = L.T("buy.return.title", title);
        // Load is started without being awaited. Ready stays false until it finishes, and it stays
        // false if loading stops early.
        _ = Load();
    }

    private async Task Load()
    {
        var head = new System.Text.Json.Nodes.JsonObject();
        var past = new System.Text.Json.Nodes.JsonObject();
        // If Run reports failure, nothing below runs: Lines and Past stay empty and Ready stays
        // false.
        if (!await Run(async () =>
        {
            head = await Api.Get("/purchases/" + MoneyIn.Esc(id));
            past = await Api.Get("/purchases/" + MoneyIn.Esc(id) + "/returns");
        }, false)) return;
        store = Json.Str(Json.Obj(head, "purchase"), "store_id");
        // Stock already handed back, so the bar shows only what still stands; numbers
        // already returned are kept out of the picker.
        var Done = Json.List(past, "returns").SelectMany(r => Json.List(r, "items"))
            .Select(i => (Item: Json.Str(i, "purchase_item_id"), Qty: Json.Num(i, "qty"))).ToList();
        // Collects the serials from every earlier return round on this purchase, across all of its
        // items.
        var numbers = Json.List(past, "returns").SelectMany(r => Json.List(r, "items"))
            .SelectMany(i => Serials.Read(i, "serials")).ToHashSet();
        foreach (var item in Json.List((System.Text.Json.Nodes.JsonNode?)head, "items"))
        {
            // Returnable is given the bought quantity, all earlier (item, qty) return pairs and
            // this item's id. A line counts as numbered only when the purchase item lists at least
            // one serial.
            var line = new SupplierReturnLine(item,
                PurchaseMath.Returnable(Json.Num(item, "qty"), Done, Json.Str(item, "id")),
                Serials.Read(item, "serials").Count > 0);
            Lines.Add(line);
        }
        foreach (var r in Json.List((System.Text.Json.Nodes.JsonNode?)past, "returns"))
            Past.Add(new CatalogLine(Json.Str(r, "no_ref")
                + (Json.Str(r, "created_at").Length > 0 ? " · " + MoneyIn.Day(Json.Str(r, "created_at")) : ""),
                Fmt.Money(Json.Long(r, "total"))));
        // spent is set only after the lines are built.
        spent = numbers;
        Ready = true;
        // Nothing and HasPast are computed properties, so their change notices are raised by hand
        // once loading completes.
        OnPropertyChanged(nameof(Nothing));
        OnPropertyChanged(nameof(HasPast));
    }

    [RelayCommand]
    private void Pick(SupplierReturnLine line)
    {
        var rules = new SerialRules(null, false, new HashSet<string>(), L.T("stock.serial.confirm"));
        Sheet = new SerialSheet(line.Name, [], line.Picked, [], rules,
            picked =>
            {
                // Only the chosen numbers are kept on the line, and the picker sheet is then
                // closed.
                line.Picked = [.. picked.Select(p => p.Number)];
                Sheet = null;
                return Task.FromResult("");
            },
            async (term, token) =>
            {
                // Asks for up to 200 in-stock serials, oldest first, for the line's product and
                // variant in the purchase's store. The search filter is added only when the term
                // is not empty.
                var res = await Api.Get("/inventory/serials?status=in_stock&sort=oldest&limit=200&product_id="
                    + MoneyIn.Esc(line.ProductId) + "&variant_id=" + MoneyIn.Esc(line.VariantId)
                    + "&store_id=" + MoneyIn.Esc(store)
                    + (term.Length > 0 ? "&search=" + MoneyIn.Esc(term) : ""), token);
                // The server's results are narrowed to serials bought on this purchase and not
                // already returned, so the list shown can be shorter than the page returned.
                return Json.List(res, "serials")
                    .Select(s => Json.Str(s, "number"))
                    .Where(n => line.Bought.Contains(n) && !spent.Contains(n))
                    .ToList();
            });
    }

    [RelayCommand]
    private void Cancel() => cancelled();

    [RelayCommand]
    private async Task Submit()
    {
        if (!CanSave) return;
        // Only lines with a positive Count are sent. For example, a plain line left at "0" drops
        // out.
        var lines = Lines.Where(l => l.Count > 0).ToList();
        if (lines.Count == 0) { Error = L.T("buy.err.return_none"); return; }
        // Never more than still stands open of the line.
        if (lines.Any(l => l.Count > l.Left + 1e-9
            || (!l.Numbered && l.Count <= 0))) { Error = L.T("buy.err.return_over"); return; }
        // A reason made only of spaces is rejected.
        if (Reason.Trim().Length == 0) { Error = L.T("buy.err.reason"); return; }
        // Numbered lines send their chosen serials, and plain lines send an empty list.
        var body = PurchasePayload.Return(lines.Select(l => (l.ItemId, l.Count,
            (IReadOnlyList<string>)(l.Numbered ? l.Picked : []))), Reason, clientRef);
        if (!await Do(() => Api.Post("/purchases/" + MoneyIn.Esc(id) + "/returns", body))) return;
        // A fresh reference makes the next return a separate request.
        clientRef = Guid.NewGuid().ToString("N");
        Services.Toasts.Success(L.T("buy.toast.returned"));
        await done();
    }
}
