using System.Diagnostics;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Purchasing;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// the purchase business — list, detail, the create/edit form, the receive step, the payment, the email/WhatsApp send,
/// the return and the delete.
public sealed partial class PurchaseListViewModel : PagedViewModel<PurchaseRow>
{
    /// <summary>
    /// Reference sent with each payment. It is renewed only after a payment is saved, so a retried
    /// send after a failed or rejected submit carries the same value.
    /// </summary>
    private string clientRef = Guid.NewGuid().ToString("N");

    public bool IsList => Mode == "list";
    public bool IsDetail => Mode == "detail";
    public bool IsForm => Mode == "form";
    public bool IsReturn => Mode == "return";

    /// the purchase business's methods — web's `$methods` map (PurchaseCreate + ReceivePurchase).
    public Opt[] Methods { get; } = [
        new("bank_transfer", L.T("buy.m.bank_transfer")),
        new("cash", L.T("buy.m.cash")),
        new("qris", "QRIS"),
        new("cheque", L.T("buy.m.cheque"))
    ];

    /// <summary>
    /// Every mode change raises the four Is* flags, so exactly one view shows for the known mode
    /// strings.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsList), nameof(IsDetail), nameof(IsForm), nameof(IsReturn))] private string mode = "list";
    [ObservableProperty] private PurchaseDetail? detail;
    [ObservableProperty] private PurchaseFormViewModel? form;
    [ObservableProperty] private PurchaseReturnViewModel? returning;

    // the detail's payment form — one at a time, web's PurchaseDetail.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPay))] private bool paying;
    [ObservableProperty] private string payAmount = "";
    [ObservableProperty] private string payMethod = "bank_transfer";
    [ObservableProperty] private string payRef = "";
    [ObservableProperty] private string payNote = "";
    [ObservableProperty] private string outstanding = "";
    [ObservableProperty] private string payable = "";

    public bool HasPay => Paying;
    public bool CanCreate => Services.Can("purchase", "create");
    public bool CanEdit => Services.Can("purchase", "edit");
    public bool CanDelete => Services.Can("purchase", "delete");

    protected override string Path => "/purchases";
    protected override string Key => "purchases";
    // web's `store` scope — the list lands on the operating store automatically.
    protected override string Filters() => "&store=" + MoneyIn.Esc(MoneyIn.Store);
    protected override PurchaseRow Map(JsonObject row) => new(row);

    public PurchaseListViewModel()
    {
        // the web's purchase menu — all, draft, received, returned, canceled.
        SetStatuses([
            new("", L.T("stock.status.all")),
            new("draft", L.T("buy.status.draft")),
            new("received", L.T("buy.status.received")),
            new("returned", L.T("buy.status.returned")),
            new("canceled", L.T("buy.status.canceled"))
        ]);
        // The first page load starts here and is not awaited; the constructor returns before it
        // finishes.
        _ = Fetch(false);
    }

    /// the outstanding debt and the page's payables kpi — derived in the core, painted here.
    protected override void Summarize(JsonObject body)
    {
        var w = Json.Obj(body, "widgets");
        Outstanding = L.T("buy.outstanding", Fmt.Money(Json.Long(w, "outstanding")));
        Payable = L.T("buy.kpi", Fmt.Money(Json.Long(w, "amount")), Fmt.Money(Json.Long(w, "paid")));
    }

    [RelayCommand] private void Back() { Mode = "list"; Detail = null; Form = null; Paying = false; }

    /// web's `detail($id)`: the purchase and its payments and returns {PurchasePage}.
    [RelayCommand] private async Task Open(PurchaseRow row) => await OpenId(row.Id);

    public async Task OpenId(string id)
    {
        Error = "";
        // Both start as empty objects so they are never null after the lambda, even where an
        // assignment inside it is skipped.
        var body = new JsonObject();
        var past = new JsonObject();
        // When Run reports failure, Detail and Mode keep their previous values.
        if (!await Run(async () =>
        {
            body = await Api.Get("/purchases/" + MoneyIn.Esc(id));
            // The returns call goes through Soft while the purchase call does not, so the two can
            // fail differently.
            past = await Soft(() => Api.Get("/purchases/" + MoneyIn.Esc(id) + "/returns"));
        })) return;

        var p = Json.Obj(body, "purchase");
        // Sum of all payment amounts, e.g. 300000 and 200000 give 500000.
        long paid = Json.List(body, "payments").Sum(x => Json.Long(x, "amount"));
        long returned = Json.List(past, "returns").Sum(r => Json.Long(r, "total"));
        // The owed figure comes from the status as well as the amounts, so it is computed in the
        // core rather than as total minus paid.
        var owed = PurchaseMath.Owed(Json.Str(p, "status"), Json.Long(p, "total"), returned, paid);

        Detail = new PurchaseDetail
        {
            Id = id,
            NoRef = Json.Str(p, "no_ref"),
            Status = Json.Str(p, "status"),
            Tag = PurchaseRow.TagFor(Json.Str(p, "status"), Json.Long(p, "total"), paid),
            Supplier = Json.Str(p, "supplier").Length > 0 ? Json.Str(p, "supplier") : L.T("buy.no_supplier"),
            Meta = string.Join(" · ", new[]
            {
                MoneyIn.Day(Json.Str(p, "date")),
                Json.Str(p, "due_date").Length > 0 ? L.T("buy.due", MoneyIn.Day(Json.Str(p, "due_date"))) : "",
                Json.Str(p, "supplier_invoice_no")
            }.Where(x => x.Length > 0)),
            Note = Json.Str(p, "note"),
            Subtotal = Fmt.Money(Json.Long(p, "subtotal")),
            OrderTax = Fmt.Money(Json.Long(p, "order_tax")),
            Shipping = Fmt.Money(Json.Long(p, "shipping")),
            Discount = Fmt.Money(Json.Long(p, "discount")),
            Total = Fmt.Money(Json.Long(p, "total")),
            Paid = Fmt.Money(paid),
            Returned = Fmt.Money(returned),
            Owed = Fmt.Money(owed),
            OwedMinor = owed,
            Items = [.. Json.List(body, "items").Select(i =>
            {
                string name = Json.Str(i, "name");
                string qty = Fmt.Qty(Json.Num(i, "qty")) + (Json.Str(i, "unit").Length > 0 ? " " + Json.Str(i, "unit") : "");
                string unitCost = Fmt.Money(Json.Long(i, "unit_cost"));
                string lineTotal = Fmt.Money(Json.Long(i, "subtotal"));
                string meta = string.Join(" · ", new[]
                {
                    Json.Str(i, "batch_no").Length > 0 ? L.T("buy.batch.line", Json.Str(i, "batch_no")) : "",
                    Json.Str(i, "expires_at").Length > 0 ? L.T("buy.expires.line", MoneyIn.Day(Json.Str(i, "expires_at"))) : ""
                }.Where(x => x.Length > 0));
                var serials = Serials.Read(i, "serials");
                return new PurchaseItemRow(name, qty, unitCost, lineTotal, meta,
                    serials is { Count: > 0 } ? string.Join(", ", serials) : "");
            })],
            Payments = [.. Json.List(body, "payments").Select(p => new CatalogLine(
                MoneyIn.Day(Json.Str(p, "date")) + " · " + Json.Str(p, "method")
                    + (Json.Str(p, "reference").Length > 0 ? " · " + Json.Str(p, "reference") : ""),
                Fmt.Money(Json.Long(p, "amount"))))],
            Returns = [.. Json.List(past, "returns").Select(r => new CatalogLine(
                Json.Str(r, "no_ref") + (Json.Str(r, "reason").Length > 0 ? " · " + Json.Str(r, "reason") : ""),
                Fmt.Money(Json.Long(r, "total"))))]
        };
        Mode = "detail";
    }

    /// web's create/edit `form()` — only for the create role.
    [RelayCommand]
    private void New()
    {
        if (CanCreate)
            OpenForm("", false);
    }

    /// web's edit — draft-only; the one payload moves both ways, opening with the saved lines.
    [RelayCommand]
    private void Edit()
    {
        if (CanEdit && Detail is { IsDraft: true })
            OpenForm(Detail.Id, false);
    }

    /// web's "receive" — the editor opened on the arrival counts.
    [RelayCommand]
    private void Receive()
    {
        if (CanEdit && Detail is { IsDraft: true })
            OpenForm(Detail.Id, true);
    }

    private void OpenForm(string id, bool receiving)
    {
        // A new purchase has no id yet, so cancelling returns to the list; an edit or receive
        // returns to its detail.
        string back = id.Length > 0 ? "detail" : "list";
        Form = new PurchaseFormViewModel(id, receiving, async saved =>
        {
            Form = null;
            await Fetch(false);
            // The saved id is reopened, which for a create is the id of the newly created
            // purchase.
            await OpenId(saved);
        }, () => { Form = null; Mode = back; });
        Mode = "form";
    }

    /// one send, one toast, back to the detail to see.
    private async Task Act(string path, string toast)
    {
        // No role check here; each caller tests CanEdit before calling.
        if (Detail is not { } d || !CanSave) return;
        if (!await Do(() => Api.Post("/purchases/" + MoneyIn.Esc(d.Id) + path))) return;
        Services.Toasts.Success(L.T(toast));
        await Fetch(false);
        await OpenId(d.Id);
    }

    /// cancel a draft send too — web's `$this->act('cancel', ...)`.
    [RelayCommand]
    private Task Cancel() => CanEdit ? Act("/cancel", "buy.toast.canceled") : Task.CompletedTask;

    /// send by email — web's `send($this->detail->id, 'email')`.
    [RelayCommand]
    private Task SendEmail() => CanEdit ? Act("/send/email", "buy.toast.emailed") : Task.CompletedTask;

    /// send by WhatsApp — web's `send(..., 'whatsapp')`; an https composer link the reply brings is opened in the
    /// browser, otherwise a toast says it was sent.
    [RelayCommand]
    private async Task SendWhatsapp()
    {
        if (!CanEdit || Detail is not { } d) return;
        var reply = new JsonObject();
        // The reply is captured inside the lambda so its url can be read after Do succeeds.
        if (!await Do(async () => reply = await Api.Post("/purchases/" + MoneyIn.Esc(d.Id) + "/send/whatsapp"))) return;
        string url = Json.Str(reply, "url");
        // A browser is opened only on Windows and only for an absolute https URL; anything else
        // falls back to the toast. UseShellExecute hands the URL to the default handler.
        if (OperatingSystem.IsWindows() && url is { Length: > 0 } && Uri.TryCreate(url, UriKind.Absolute, out var w) && w.Scheme == Uri.UriSchemeHttps)
            Process.Start(new ProcessStartInfo(w.AbsoluteUri) { UseShellExecute = true });
        else
            Services.Toasts.Success(L.T("buy.toast.whatsapp"));
        // Only the detail is reloaded here; the list is not refetched.
        await OpenId(d.Id);
    }

    /// web's `confirmDelete()` — the detail's own guard is the delete role.
    [RelayCommand]
    private async Task Delete()
    {
        if (!CanDelete || Detail is not { } d || !CanSave) return;
        if (!await Do(() => Api.Delete("/purchases/" + MoneyIn.Esc(d.Id)))) return;
        Services.Toasts.Success(L.T("buy.toast.deleted"));
        await Fetch(false);
        // The deleted purchase cannot be reopened, so the view returns to the list and the detail
        // is cleared.
        Back();
    }

    /// web's "Klik untuk mengelola" headline action — the amount prefilled with what's still owed; opens one per {PurchasePage}.
    [RelayCommand]
    private void OpenPay()
    {
        if (!CanEdit || Detail is not { CanPay: true } d) return;
        // Prefilled with the full outstanding amount, shown from minor units.
        PayAmount = MoneyIn.Show(d.OwedMinor);
        // Clears any earlier message so a stale payment error does not show on the new form.
        PayMethod = "bank_transfer"; PayRef = PayNote = ""; Error = "";
        Paying = true;
    }

    [RelayCommand] private void ClosePay() => Paying = false;

    /// web's `addPayment()` — the core's verdict first, then the send.
    [RelayCommand]
    private async Task SubmitPay()
    {
        if (Detail is not { } d || !CanSave) return;
        // Checked locally against the owed amount before any request. A failure shows the
        // translated message and sends nothing.
        if (PurchasePayload.ValidatePayment(PayAmount, PayMethod, d.OwedMinor, MoneyIn.Read) is { } err)
        {
            Error = L.T(err);
            return;
        }
        var body = PurchasePayload.Payment(PayAmount, PayMethod, PayRef, PayNote, MoneyIn.Read, clientRef);
        if (!await Do(() => Api.Post("/purchases/" + MoneyIn.Esc(d.Id) + "/payments", body))) return;
        // the fresh reference after each saved payment.
        clientRef = Guid.NewGuid().ToString("N");
        Paying = false;
        Services.Toasts.Success(L.T("buy.toast.paid"));
        await Fetch(false);
        await OpenId(d.Id);
    }

    /// web's "Retur barang" — only a received purchase; its own sheet, the returned lines, the restore.
    [RelayCommand]
    private void OpenReturn()
    {
        // Returns are offered only for a received purchase and only with the edit role.
        if (!CanEdit || Detail is not { IsReceived: true } d) return;
        Returning = new PurchaseReturnViewModel(d.Id, d.NoRef, async () =>
        {
            // Clearing the sheet first, then refreshing the list and reopening the detail, leaves
            // the view on the updated purchase.
            Returning = null;
            await Fetch(false);
            await OpenId(d.Id);
        }, () => { Returning = null; Mode = "detail"; });
        Mode = "return";
    }
}
