// PurchaseFormViewModel.cs — purchase form.
namespace Lorbenia.Desktop.ViewModels;

using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Purchasing;
using Lorbenia.Core.Stock;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Core.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static Lorbenia.Desktop.Infrastructure.Services;

/// <summary>Purchase order editor (expense, or a goods receipt when receiving).</summary>
public sealed partial class PurchaseFormViewModel : DocForm
{
    /// <summary>
    /// An empty id marks a new order; IsNew, Load and Save all branch on this, and an edited order
    /// keeps its id for the PATCH and receive calls.
    /// </summary>
    private readonly string id; // "" when new
    private readonly bool receiving;
    private readonly Func<string, Task> saved;
    private readonly Action cancelled;
    /// <summary>
    /// Sent only when a new order is posted. It is replaced only after a successful save, so a
    /// failed attempt and its retry carry the same reference.
    /// </summary>
    private string clientRef = Guid.NewGuid().ToString("N");

    public PurchaseFormViewModel(string id, bool receiving,
        Func<string, Task> saved, Action cancelled)
    {
        this.id = id; this.receiving = receiving;
        this.saved = saved; this.cancelled = cancelled;
        // Recalc runs first so the totals already reflect the "0" amount fields. Load is started
        // without being awaited, so the constructor returns before any data arrives.
        Recalc();
        _ = Load();
    }

    public bool IsNew => id.Length == 0;
    public bool Locked => !IsNew;

    /// <summary>Window title: receiving, new or edit.</summary>
    public string Title => L.T(receiving ? "buy.form.receive"
        : IsNew ? "buy.form.new" : "buy.form.edit");

    /// <summary>"Save as received" when new, "Save & receive" when editing a draft.</summary>
    public string ReceiveLabel => L.T(IsNew ? "buy.save.received" : "buy.save.receive");

    /// <summary>Receiving needs purchase.create.</summary>
    public bool CanReceiveNow => Can("purchase", "create");

    public string OfflineNote => L.T("stock.offline.save");

    public ObservableCollection<Opt> Suppliers { get; } = [];
    public ObservableCollection<Opt> Outlets { get; } = [];

    [ObservableProperty] private string supplierId = "";
    [ObservableProperty] private string storeId = MoneyIn.Store;
    [ObservableProperty] private string invoiceNo = "";
    [ObservableProperty] private string note = "";
    [ObservableProperty] private string orderTax = "0";
    [ObservableProperty] private string shipping = "0";
    [ObservableProperty] private string discount = "0";
    [ObservableProperty] private DateTime? date = Fmt.Now.Date;
    [ObservableProperty] private DateTime? dueDate = Fmt.Now.Date;
    [ObservableProperty] private string subtotalText = "";
    [ObservableProperty] private string totalText = "";
    [ObservableProperty] private bool ready;

    /// <summary>Recompute the subtotal and total from what has been typed.</summary>
    private void Recalc()
    {
        // Recalc parses the typed text on every change, so it must tolerate half-typed or invalid
        // amounts.
        try
        {
            var sub = PurchaseMath.Subtotal(Lines, MoneyIn.Read);
            SubtotalText = Fmt.Money(sub);
            TotalText = Fmt.Money(PurchaseMath.Total(sub, MoneyIn.Read(OrderTax),
                MoneyIn.Read(Shipping), MoneyIn.Read(Discount)));
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            // If any line or header amount fails to parse or overflows, both totals show "-"
            // rather than a stale figure.
            SubtotalText = TotalText = "-";
        }
    }

    protected override string StoreFor() => StoreId;
    partial void OnOrderTaxChanged(string value) => Recalc();
    partial void OnShippingChanged(string value) => Recalc();
    partial void OnDiscountChanged(string value) => Recalc();
    /// <summary>
    /// Line edits reach Recalc through this override; header amount edits reach it through the
    /// three partial change hooks above.
    /// </summary>
    protected override void Changed() => Recalc();

    private async Task Load()
    {
        var doc = new JsonObject();
        var items = new List<DocLine>();
        // If Run reports failure, Load returns before Ready is set, so the form never becomes
        // ready.
        if (!await Run(async () =>
        {
            var suppliers = new List<JsonObject>();
            // Page with limit/offset until the total is read: a plain get returns a
            // bounded page, so a list over a second page would lose the selection.
            while (true)
            {
                // The offset is the count already fetched. With a total of 450, requests use
                // offsets 0, 200 and 400, and the loop stops once 450 suppliers are held. An empty
                // page also ends the loop, even if the total has not been reached.
                var pageDoc = await Api.Get($"/suppliers?limit=200&offset={suppliers.Count}");
                var page = Json.List(pageDoc, "suppliers").ToList();
                suppliers.AddRange(page);
                if (page.Count == 0 || suppliers.Count >= Json.Long(pageDoc, "total")) break;
            }
            // The blank option comes first. Only suppliers whose status flag is true are offered.
            Suppliers.Clear(); Suppliers.Add(new Opt("", L.T("buy.no_supplier")));
            foreach (var s in suppliers.Where(s => Json.Bool(s, "status")))
                Suppliers.Add(new Opt(Json.Str(s, "id"), Json.Str(s, "name")));
            foreach (var o in await MoneyIn.Outlets()) Outlets.Add(o);

            // A new order stops here, with no document and no lines.
            if (IsNew) return;
            doc = await Api.Get($"/purchases/{MoneyIn.Esc(id)}");
            // has_serial comes from the CATALOGUE, so a serial-tracking product would
            // silently lose its serial. One softened fetch per distinct product, none
            // of it fatal to the load.
            var numbered = new Dictionary<string, bool>();
            // numbered maps each distinct product_id to its catalogue has_serial flag, with one
            // softened request per product. The flag is passed into LineFromItem for every line of
            // that product.
            foreach (var pid in Json.List(doc, "items").Select(i => Json.Str(i, "product_id")).Distinct())
                numbered[pid] = Json.Bool(Json.Obj(await OnlineViewModel.Soft(() =>
                    Api.Get($"/catalog/products/{MoneyIn.Esc(pid)}")), "product"),
                    "has_serial");
            items = Json.List(doc, "items").Select(i => PurchasePayload.LineFromItem(i,
                numbered.GetValueOrDefault(Json.Str(i, "product_id")))).ToList();
        }, false)) return;
        // Header fields and amounts are applied only after Run succeeds, so a failed load leaves
        // the form at its defaults.
        if (!IsNew)
        {
            var head = Json.Obj(doc, "purchase");
            SupplierId = Json.Str(head, "supplier_id");
            StoreId = Json.Str(head, "store_id");
            InvoiceNo = Json.Str(head, "supplier_invoice_no");
            Note = Json.Str(head, "note");
            OrderTax = MoneyIn.Show(Json.Long(head, "order_tax"));
            Shipping = MoneyIn.Show(Json.Long(head, "shipping"));
            Discount = MoneyIn.Show(Json.Long(head, "discount"));
            Date = Pick(Json.Str(head, "date"));
            DueDate = Pick(Json.Str(head, "due_date"));
            // raw and items come from the same "items" list in the same order, so index i matches.
            // Stored amounts are whole numbers that MoneyIn.Show turns back into editable text.
            var raw = Json.List(doc, "items").ToList();
            for (var i = 0; i < items.Count; i++)
            {
                items[i].Cost = MoneyIn.Show(Json.Long(raw[i], "unit_cost"));
                items[i].Discount = MoneyIn.Show(Json.Long(raw[i], "discount"));
                items[i].Tax = MoneyIn.Show(Json.Long(raw[i], "tax"));
                Lines.Add(items[i]);
            }
        }
        // Ready is set only after both the option lists and any existing order have been loaded.
        Ready = true;
    }

    /// <summary>The picked date, else null (no due date on the order).</summary>
    private static DateTime? Pick(string iso) =>
        iso.Length >= 10 && DateOnly.TryParseExact(iso[..10], "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToDateTime(TimeOnly.MinValue) : null;

    /// <summary>
    /// Amounts stay as the typed strings; Validate and Build read them with MoneyIn.Read.
    /// </summary>
    private PurchaseHeader Header() => new(SupplierId, StoreId, InvoiceNo,
        MoneyIn.DateText(Date), MoneyIn.DateText(DueDate), Note, OrderTax, Shipping, Discount);

    [RelayCommand] private void Cancel() => cancelled();
    [RelayCommand] private Task SaveDraft() => Save(false);
    [RelayCommand] private Task SaveReceived() => Save(true);

    private async Task Save(bool receive)
    {
        if (!CanSave) return;
        var head = Header();
        // Validate returns a message key or null. A key is shown through L.T and stops the save
        // before any request is made.
        var gate = PurchasePayload.Validate(Lines.ToArray(), head, MoneyIn.Read);
        if (gate != null) { Error = L.T(gate); return; }
        // Only a new order saved with receive is posted directly as "received"; an existing order
        // is always sent as "draft". clientRef goes only with a new order.
        var body = PurchasePayload.Build(head, Lines.ToArray(), MoneyIn.Read,
            receive && IsNew ? "received" : "draft", IsNew ? clientRef : null);
        // target keeps the existing id for an edit; for a new order it becomes the id returned by
        // the POST.
        var target = id;
        if (!await Do(async () =>
        {
            if (IsNew)
            {
                var res = await Api.Post("/purchases", body);
                target = Json.Str(Json.Obj(res, "purchase"), "id");
            }
            else
            {
                // The PATCH is sent before the receive call, so the receive applies to the lines
                // just saved.
                await Api.Patch($"/purchases/{MoneyIn.Esc(id)}", body);
                if (receive) await Api.Post(
                    $"/purchases/{MoneyIn.Esc(id)}/receive", null);
            }
        })) return;
        // A fresh reference is generated only on success, so the next new order does not reuse the
        // one just sent.
        clientRef = Guid.NewGuid().ToString("N");
        Services.Toasts.Success(L.T(receive ? "buy.toast.received" : "buy.toast.saved"));
        // The caller receives the saved order's id, whether the order was new or an existing one.
        await saved(target);
    }
}
