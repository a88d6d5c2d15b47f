/*
 * Loads the bound store's sales from the API and opens one sale's details. It then drives the
 * follow-up actions on that sale: reprint, invoice PDF, sending the receipt, void or refund, item
 * returns and settling an unpaid balance. Selecting a row runs Open, which replaces the shared
 * `sale` JSON object that all the detail properties read, then loads settlements and then returns.
 * Guarded actions either exchange a typed PIN for an approval id or post a remote approval and
 * poll it. A cash_source_required reply parks the action as a retry until a cash source is picked.
 * After a successful change, the list is reloaded and the same sale reopened.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Threading;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json.Nodes;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// Sales of the bound store: the list, one sale's details, reprints, voids,
/// refunds, item returns and settling what is still owed.
/// </summary>
public sealed partial class SalesViewModel : ViewModelBase
{
    readonly ApiClient api = Services.Api;
    /// <summary>
    /// Search debounce: each keystroke restarts it, so only a 350 ms pause in typing reaches Load.
    /// </summary>
    readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(350) };

    /// <summary>
    /// Falls back to an empty string when no binding exists, and that value goes into query strings
    /// and request bodies as is.
    /// </summary>
    static string StoreId => Services.Session.Binding?.StoreId ?? "";

    public ObservableCollection<SaleRow> Rows { get; } = [];
    public ObservableCollection<DetailLine> Items { get; } = [];
    public ObservableCollection<string> Payments { get; } = [];

    [ObservableProperty] string search = "";
    [ObservableProperty] string range = "today";
    [ObservableProperty] bool loading;

    /// <summary>
    /// Besides the two notified flags, every change also reaches OnSelectedChanged, which opens the
    /// new row.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSale), nameof(NoSale))]
    SaleRow? selected;

    public bool HasSale => Selected is not null;
    public bool NoSale => Selected is null;
    /// <summary>
    /// Depends on both Loading and Rows, so Load raises it by hand once it finishes.
    /// </summary>
    public bool Empty => !Loading && Rows.Count == 0;
    public bool Today => Range == "today";
    public bool Week => Range == "week";
    public bool All => Range == "all";

    /// <summary>
    /// Full JSON of the opened sale. It starts as an empty object and is replaced in Open only
    /// after a successful fetch, so every getter below reads whichever sale was last opened.
    /// </summary>
    JsonObject sale = new();
    [ObservableProperty] string reason = "";
    [ObservableProperty] string pin = "";
    [ObservableProperty] string error = "";
    [ObservableProperty] string summary = "";
    [ObservableProperty] bool needsApproval;
    [ObservableProperty] bool waiting;
    [ObservableProperty] bool busy;

    public SalesViewModel()
    {
        // The timer stops itself before loading, so one pause triggers exactly one Load.
        debounce.Tick += async (_, _) =>
        {
            debounce.Stop();
            await Load();
        };
        // Fire-and-forget first load. Errors are handled inside Load as a toast.
        _ = Load();
    }

    /// <summary>Lines still open for return.</summary>
    public ObservableCollection<ReturnLine> ReturnLines { get; } = [];
    [ObservableProperty] string returnSummary = "";
    [ObservableProperty] bool canReturn;
    [ObservableProperty] string returnHistory = "";
    [ObservableProperty] bool returnReady;

    /// <summary>Typing in a quantity knob fires on every keystroke, so the
    /// repricing waits for a pause instead of hitting the server per digit.</summary>
    readonly DispatcherTimer returnTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// LoadReturns runs every time a sale opens. This flag attaches the Tick handler only once;
    /// otherwise each opening would add another handler and one tick would preview several times.
    /// </summary>
    bool returnWired;
    /// <summary>
    /// Holds the last successful preview reply and is cleared at the start of each preview.
    /// </summary>
    JsonObject? lastReturn;

    /// <summary>
    /// Stop then Start restarts the 300 ms countdown, so only the last of a burst of calls leads to
    /// a PreviewReturn.
    /// </summary>
    internal void ReturnChanged()
    {
        returnTimer.Stop();
        returnTimer.Start();
    }

    /// <summary>
    /// Builds the request's items from lines with a positive quantity only. For example, lines with
    /// Qty 2 and 0 give one entry. Serials are sent only for numbered lines and are null otherwise.
    /// </summary>
    JsonArray Picked() =>
        new(ReturnLines.Where(l => l.Qty > 0)
            .Select(l => (JsonNode?)new JsonObject
            {
                ["sale_item_id"] = l.Id,
                ["qty"] = l.Qty,
                ["serials"] = l.Numbered ? new JsonArray(l.Chosen.Select(n => (JsonNode?)n).ToArray()) : null,
            })
            .ToArray());

    async Task LoadReturns(string id)
    {
        if (!returnWired)
        {
            returnWired = true;
            returnTimer.Tick += async (_, _) => { returnTimer.Stop(); await PreviewReturn(); };
        }

        // Clears the previous sale's return state before any early exit, so a sale that cannot be
        // returned never shows stale lines.
        ReturnLines.Clear();
        ReturnSummary = "";
        ReturnReady = false;
        ReturnHistory = "";
        CanReturn = false;
        // These computed flags read `sale`, which Open has just replaced, so the view must be told
        // to re-read them.
        OnPropertyChanged(nameof(CanVoid));
        OnPropertyChanged(nameof(CanRefund));
        OnPropertyChanged(nameof(ReverseDenied));
        OnPropertyChanged(nameof(HasReturnHistory));

        // Returns are offered only for completed or partially refunded sales that are not online,
        // and only when the refund permission is not denied. Otherwise CanReturn stays false.
        if (Json.Str(sale, "status") is not ("completed" or "partially_refunded")
            || Json.Str(sale, "kind") == "online" || !CanRefund)
        {
            return;
        }

        try
        {
            var doc = await api.Get($"/sales/{id}/returns");
            // A server answer of not returnable leaves the reset state in place.
            if (!Json.Bool(doc, "returnable")) return;

            // Lines already fully given back (remaining_qty of 0) are left out, so only returnable
            // quantities show.
            foreach (var l in Json.List(doc, "items").Where(l => Json.Num(l, "remaining_qty") > 0))
            {
                ReturnLines.Add(new ReturnLine(this,
                    Json.Str(l, "sale_item_id"), Json.Str(l, "name"),
                    Json.Num(l, "qty"), Json.Num(l, "remaining_qty"),
                    HeldNumbers(Json.Str(l, "sale_item_id"))));
            }

            // Summarises earlier returns as a count plus the sum of their totals, e.g. two returns
            // of 15000 and 5000 give 2 and 20000.
            var earlier = Json.List(doc, "returns").ToList();
            if (earlier.Count > 0)
            {
                ReturnHistory = L.T("sales.return.earlier",
                    earlier.Count, Fmt.Money(earlier.Sum(r => Json.Long(r, "total"))));
            }
            // Set last, so the return form only opens once its lines are in place.
            CanReturn = ReturnLines.Count > 0;
        }
        catch (ApiException x) when (x.Offline)
        {
            ReturnSummary = L.T("sales.return.offline");
        }
        catch (ApiException)
        {
            // Any other failure leaves returns closed for this sale.
        }

        // Raised again because ReturnHistory may have been filled after the first notification.
        OnPropertyChanged(nameof(HasReturnHistory));
    }

    /// <summary>Serial numbers sold on this line that have not been given back yet.</summary>
    IReadOnlyList<string> HeldNumbers(string itemId)
    {
        // Matches the return line's sale_item_id against the opened sale's item ids. An unknown id
        // yields an empty list.
        var item = Json.List(sale, "items").FirstOrDefault(i => Json.Str(i, "id") == itemId);
        var back = Serials.Read(item, "returned_serials").ToHashSet();
        // Removes serials already returned, e.g. sold [A, B, C] with [B] returned leaves [A, C].
        return item is null ? [] :
            [.. Serials.Read(item, "serials").Where(n => !back.Contains(n))];
    }

    async Task PreviewReturn()
    {
        // Each preview starts by withdrawing the previous one, so a failed call never leaves an
        // old amount marked ready.
        var items = Picked();
        lastReturn = null;
        ReturnReady = false;

        // With nothing picked, the hint is shown only when returns are actually open for this
        // sale.
        if (Selected is null || items.Count == 0)
        {
            ReturnSummary = CanReturn ? L.T("sales.return.nothing") : "";
            return;
        }

        try
        {
            // The same endpoint as the real return, with preview set to true, so the server prices
            // the pick without recording it.
            var doc = await api.Post($"/sales/{Selected.Id}/returns", new JsonObject
            {
                ["items"] = items,
                ["preview"] = true,
                ["store_id"] = StoreId,
            });
            lastReturn = doc;
            ReturnReady = true;

            var amount = Json.Long(doc, "refund_amount");
            // A resulting sale status of refunded means this return would close the sale entirely.
            // Anything else keeps it open.
            var takesBack = Json.Str(doc, "sale_status") == "refunded";
            ReturnSummary = L.T("sales.return.summary", Fmt.Money(amount))
                          + " · " + L.T(takesBack ? "sales.return.closes" : "sales.return.keeps");
        }
        catch (ApiException e)
        {
            ReturnSummary = e.Offline ? L.T("sales.return.offline") : e.Friendly;
        }
    }

    [RelayCommand]
    Task ReturnItems() => SubmitReturn();

    /// <summary>
    /// A non-empty approval arrives from a granted remote approval or from a cash-source retry, and
    /// it skips the PIN exchange.
    /// </summary>
    async Task SubmitReturn(string approval = "")
    {
        if (Selected is null) return;
        if (Reason.Trim().Length == 0)
        {
            Error = L.T("sales.reason.required");
            return;
        }

        var items = Picked();
        if (items.Count == 0)
        {
            Error = L.T("sales.return.nothing");
            return;
        }

        Busy = true;
        Error = "";
        try
        {
            // A typed PIN is traded for an approval id only when none was passed in. The PIN is
            // cleared after use so it is not sent twice.
            if (approval.Length == 0 && Pin.Trim().Length > 0)
            {
                approval = await PinApproval("refund");
                Pin = "";
            }

            var body = new JsonObject
            {
                ["reason"] = Reason.Trim(),
                ["store_id"] = StoreId,
                ["items"] = items,
                ["approval_id"] = approval.Length > 0 ? approval : null,
            };
            // Adds the picked cash source, if any, to the body. It is null unless an earlier
            // attempt asked for one.
            Approvals.Apply(body, chosenSource);

            var done = await api.Post($"/sales/{Selected.Id}/returns", body);
            var doc = Json.Obj(done, "return");
            Services.Toasts.Success(L.T("sales.return.done"),
                Json.Str(doc, "no_ref") + " · " + Fmt.Money(Json.Long(done, "refund_amount")));
            NeedsApproval = false;
            // The source applies to one submission only, so the next action must pick again if the
            // server asks.
            chosenSource = null;

            // The slip lists what came back, not the whole sale.
            if (Services.Devices.Config.Printer.Kind != "none"
                && await Services.Devices.Print(ReturnReceipt(doc), false))
            {
                Services.Toasts.Success(L.T("sales.return.printed"), "");
            }

            // Re-read before leaving: the open sale's status has just moved to
            // partially_refunded or refunded and its remaining quantities changed.
            var kept = Selected.Id;
            // Clearing Selected first makes sure the change handler fires and Open re-reads the
            // sale, even if the found row compares equal to the old one. If the sale is no longer
            // in the list, no sale stays open.
            await Load();
            Selected = null;
            Selected = Rows.FirstOrDefault(r => r.Id == kept);
        }
        catch (ApiException e) when (e.Code == "cash_source_required")
        {
            // Opens the cash source picker and stores a retry that resubmits with the same
            // approval id.
            await AskCashSource(() => SubmitReturn(approval));
        }
        catch (ApiException e)
        {
            if (e.Offline)
            {
                Error = L.T("sales.return.offline");
            }
            else if (e.Status == 403)
            {
                // A 403 means the role needs approval. This shows the PIN or remote approval path
                // instead of a plain error.
                NeedsApproval = true;
                Error = e.Code.Length > 0 ? Approvals.Message(e) : L.T("pos.approval.needed");
            }
            else
            {
                Error = e.Friendly;
            }
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Slip for a return: the lines given back and the amount refunded.</summary>
    Receipt ReturnReceipt(JsonObject doc)
    {
        var t = Services.Session.Binding;
        // Uses the return reply's lines, not the sale's, so the slip lists only what came back.
        var lines = Json.List(doc, "items").Select(i =>
        {
            var qty = Json.Num(i, "qty");
            var total = Json.Long(i, "total");
            return new ReceiptLine(Json.Str(i, "name"), qty, "",
                qty > 0 ? (long)Math.Round(total / qty) : total, total, 0,
                "", null, false, Serials.Read(i, "serials"));
        }).ToList();

        // The refunded amount is the return total less due_cleared. For example, 50000 less 20000
        // gives 30000, which is printed as both the paid amount and the single payment line.
        var due = Json.Long(doc, "total") - Json.Long(doc, "due_cleared");
        return new Receipt(
            t.TenantName, t.StoreName, "", "",
            L.T("sales.return.receipt") + " · " + L.T("sales.return.of", Ref)
                + (Json.Str(doc, "reason").Length > 0 ? " · " + Json.Str(doc, "reason") : ""),
            Json.Str(doc, "no_ref"),
            Fmt.Local(Json.Str(doc, "created_at")) is { } lt ? Fmt.Full(lt) : "",
            Services.Session.Current?.Name ?? "",
            Json.Str(sale, "customer_name"), "", lines,
            Json.Long(doc, "subtotal"), Json.Long(doc, "discount"),
            Json.Long(doc, "tax"), Json.Long(doc, "shipping"),
            Json.Long(doc, "total"), due, 0,
            [new ReceiptPayment(Json.Str(doc, "refund_method"), due)],
            Services.Session.Context.Currency, false, t.TerminalName,
            "", "",
            Json.Long(doc, "service_charge"),
            Json.Long(doc, "rounding_adjustment"),
            "", Json.Str(doc, "created_at"), "");
    }

    /// <summary>A copy of the sale's receipt as it was charged.</summary>
    Receipt AsReceipt()
    {
        var t = Services.Session.Binding;
        var lines = Json.List(sale, "items").Select(i =>
        {
            // A line with a unit is a measured item, so its quantity comes from unit_qty instead
            // of qty.
            var measured = Json.Str(i, "unit").Length > 0;
            // Parsed with the invariant culture so "1.5" reads the same on every locale. An
            // unparseable value falls back to 1.
            var qty = double.TryParse(Json.Str(i, measured ? "unit_qty" : "qty"),
                System.Globalization.CultureInfo.InvariantCulture, out var q) ? q : 1;
            return new ReceiptLine(Json.Str(i, "name"), qty, Json.Str(i, "unit"),
                Json.Long(i, "unit_price"), Json.Long(i, "total"),
                Json.Long(i, "discount") + Json.Long(i, "promo_discount"), "",
                [.. Json.List(i, "modifiers").Select(m => new ReceiptMod(Json.Str(m, "name"), Json.Long(m, "price")))],
                measured, Serials.Read(i, "serials"));
        }).ToList();

        var payments = Json.List(sale, "payments")
            .Select(p => new ReceiptPayment(Json.Str(p, "method"), Json.Long(p, "amount")))
            .ToList();
        // Sales without a payment list get one line built from payment_method and paid.
        if (payments.Count == 0)
        {
            payments.Add(new ReceiptPayment(Json.Str(sale, "payment_method"), Json.Long(sale, "paid")));
        }

        var orderType = Json.Str(sale, "order_type");
        return new Receipt(
            t.TenantName, Json.Str(sale, "store_name") is { Length: > 0 } store ? store : t.StoreName, "", "",
            L.T("sales.copy"), Ref,
            Fmt.Local(Json.Str(sale, "created_at")) is { } lt ? Fmt.Full(lt) : "",
            Cashier, Json.Str(sale, "customer_name"), "", lines,
            Json.Long(sale, "subtotal"), Json.Long(sale, "discount") + Json.Long(sale, "promo_discount"),
            Json.Long(sale, "tax"), Json.Long(sale, "shipping"),
            Json.Long(sale, "total"), Json.Long(sale, "paid"), Json.Long(sale, "change"),
            payments, Services.Session.Context.Currency, false, t.TerminalName,
            orderType is { Length: > 0 } ? L.T("pos.order." + orderType) : "",
            Json.Str(sale, "id"),
            Json.Long(sale, "service_charge"),
            Json.Long(sale, "rounding_adjustment"),
            "", Json.Str(sale, "created_at"), Json.Str(sale, "einvoice_url"));
    }

    [RelayCommand]
    async Task Reprint()
    {
        if (await Services.Devices.Print(AsReceipt(), false))
        {
            Services.Toasts.Success(L.T("sales.printed"), "");
        }
    }

    [RelayCommand]
    async Task PrintInvoice()
    {
        if (Selected is null) return;
        try
        {
            // Strips characters that are not allowed in file names by splitting on them and
            // rejoining. For example, "A/12" becomes "A12".
            var file = Path.Combine(Path.GetTempPath(),
                "Lorbenia-" + string.Concat(Ref.Split(Path.GetInvalidFileNameChars())) + ".pdf");
            // The stream is closed before the file is opened or reported, so the download is fully
            // written.
            await using (var output = File.Create(file))
            {
                await api.Download($"/sales/{Selected.Id}/invoice/pdf", output);
            }
            // On Windows the PDF opens in the default viewer. Elsewhere the saved path is shown in
            // a toast.
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            else Services.Toasts.Success(L.T("sales.invoice.saved"), file);
        }
        catch (Exception e) when (e is ApiException or IOException or System.ComponentModel.Win32Exception)
        {
            Services.Toasts.Error(L.T("sales.invoice.failed"), e is ApiException a ? a.Friendly : e.Message);
        }
    }

    [RelayCommand]
    async Task Send(string channel)
    {
        try
        {
            var doc = await api.Post($"/sales/{Selected!.Id}/receipt/{channel}", (JsonObject?)null);
            // When the server returns a link for this channel, Windows opens it instead of
            // confirming the send.
            if (OperatingSystem.IsWindows() && Json.Str(doc, "url") is { Length: > 0 } url)
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return;
            }
            Services.Toasts.Success(L.T("sales.sent"), "");
        }
        catch (ApiException e)
        {
            Services.Toasts.Error(L.T("sales.send.failed"), e.Friendly);
        }
    }

    /// <summary>Void or refund, direct when the role allows and by PIN when not.</summary>
    [RelayCommand]
    Task Void() => Reverse("void");
    [RelayCommand]
    Task Refund() => Reverse("refund");

    async Task Reverse(string kind, string approval = "")
    {
        if (Selected is null) return;
        if (Reason.Trim().Length == 0)
        {
            Error = L.T("sales.reason.required");
            return;
        }

        Busy = true;
        Error = "";
        // The cash source prompt is opened after the try block, once the exception has been
        // handled.
        bool retryCash = false;
        try
        {
            // Same PIN rule as returns, but the approval is requested for the given kind.
            if (approval.Length == 0 && Pin.Trim().Length > 0)
            {
                approval = await PinApproval(kind);
                Pin = "";
            }

            var body = new JsonObject
            {
                ["reason"] = Reason.Trim(),
                ["store_id"] = StoreId,
                ["approval_id"] = approval.Length > 0 ? approval : null,
            };
            Approvals.Apply(body, chosenSource);

            await api.Post($"/sales/{Selected.Id}/{kind}", body);
            Services.Toasts.Success(L.T("sales." + kind + ".done"), Ref);
            NeedsApproval = false;
            chosenSource = null;

            var id = Selected.Id;
            await Load();
            // Reopens the sale from the fresh list so its status and buttons reflect the void or
            // refund.
            Selected = Rows.FirstOrDefault(r => r.Id == id);
        }
        catch (ApiException e) when (e.Code == "cash_source_required")
        {
            retryCash = true;
        }
        catch (ApiException e)
        {
            if (e.Status == 403)
            {
                NeedsApproval = true;
                Error = e.Code.Length > 0 ? Approvals.Message(e) : L.T("pos.approval.needed");
            }
            else
            {
                Error = e.Friendly;
            }
        }
        if (retryCash)
        {
            // The retry repeats the same kind with the same approval, once a source is picked.
            await AskCashSource(() => Reverse(kind, approval));
        }

        Busy = false;
    }

    [RelayCommand]
    async Task Remote(string kind)
    {
        if (Selected is null || Reason.Trim().Length == 0)
        {
            Error = L.T("sales.reason.required");
            return;
        }
        try
        {
            // Return requests are filed as refunds and always carry the full sale total as the
            // amount.
            var created = await api.Post("/pos/approvals", new JsonObject
            {
                ["kind"] = kind == "return" ? "refund" : kind, ["amount"] = Json.Long(sale, "total"),
                ["store_id"] = StoreId,
                ["payload"] = new JsonObject
                {
                    ["sale_id"] = Selected.Id, ["reason"] = Reason.Trim(), ["summary"] = Ref + " · " + Total,
                },
            });
            var id = Json.Str(Json.Obj(created, "approval"), "id");
            Waiting = true;
            // Polls every 2 seconds for up to 5 minutes from creation.
            var until = DateTime.UtcNow.AddMinutes(5);
            var poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            poll.Tick += async (_, _) =>
            {
                // The timer is stopped during each check and restarted only while pending, so slow
                // calls never overlap.
                poll.Stop();
                string status;
                try
                {
                    status = Json.Str(Json.Obj(await api.Get($"/pos/approvals/{id}"), "approval"), "status");
                }
                catch (ApiException)
                {
                    // A failed poll counts as still pending and does not end the wait.
                    status = "pending";
                }
                if (status == "pending" && DateTime.UtcNow < until)
                {
                    poll.Start();
                    return;
                }

                Waiting = false;
                // On approval, the same action runs with the approval id. Anything else ends as
                // rejected, or as expired when the time limit ran out while still pending.
                if (status == "approved") await (kind == "return" ? SubmitReturn(id) : Reverse(kind, id));
                else Error = L.T("pos.approval." + (status == "rejected" ? "rejected" : "expired"));
            };
            poll.Start();
        }
        catch (ApiException e)
        {
            Error = e.Message;
        }
    }

    /// <summary>
    /// Only a fully completed sale can be voided. A partially refunded one can only be refunded
    /// further.
    /// </summary>
    public bool CanVoid => Json.Str(sale, "status") == "completed" && Services.ModeOf("pos.void") != Level.Deny;
    public bool CanRefund => Services.ModeOf("pos.refund") != Level.Deny;
    /// <summary>
    /// True when the sale could be reversed but the role is denied void or refund, so the screen
    /// can say so.
    /// </summary>
    public bool ReverseDenied => CanReverse && (Services.ModeOf("pos.void") == Level.Deny || !CanRefund);
    public bool HasReturnHistory => ReturnHistory.Length > 0;

    public string Ref => Json.Str(sale, "no_ref");
    public string Date => Fmt.Stamp(Json.Str(sale, "created_at"));
    public string Cashier => Json.Str(sale, "cashier_name");
    public string Customer => Json.Str(sale, "customer_name") is { Length: > 0 } c ? c : L.T("pos.walkin");
    public string Status => L.T("sale.status." + Json.Str(sale, "status"));
    public string Subtotal => Fmt.Money(Json.Long(sale, "subtotal"));
    public string Discount => "-" + Fmt.Money(Json.Long(sale, "discount") + Json.Long(sale, "promo_discount"));
    public bool HasDiscount => Json.Long(sale, "discount") + Json.Long(sale, "promo_discount") > 0;
    public string Tax => Fmt.Money(Json.Long(sale, "tax"));
    public bool HasTax => Json.Long(sale, "tax") > 0;
    public string Service => Fmt.Money(Json.Long(sale, "service_charge"));
    public bool HasService => Json.Long(sale, "service_charge") > 0;
    /// <summary>
    /// The sign is prefixed separately from the magnitude, e.g. -200 shows "-" followed by the
    /// formatted 200.
    /// </summary>
    public string Rounding => (Json.Long(sale, "rounding_adjustment") < 0 ? "-" : "") + Fmt.Money(Math.Abs(Json.Long(sale, "rounding_adjustment")));
    public bool HasRounding => Json.Long(sale, "rounding_adjustment") != 0;
    public string Total => Fmt.Money(Json.Long(sale, "total"));
    public string Paid => Fmt.Money(Json.Long(sale, "paid"));
    public string Change => Fmt.Money(Json.Long(sale, "change"));
    public bool CanReverse => Json.Str(sale, "status") is "completed" or "partially_refunded";
    public string Note => Json.Str(sale, "note");
    public bool HasNote => Note.Length > 0;

    [RelayCommand]
    public async Task Load()
    {
        // The loading state shows only when the list is empty, so a refresh keeps the old rows
        // visible.
        Loading = Rows.Count == 0;
        var now = Fmt.Now;
        // "today" starts at midnight, and "week" covers today plus the six days before. For
        // example, on the 10th it runs from the 4th to the 10th. Any other range sends no dates.
        var from = Range switch
        {
            "today" => now.Date,
            "week" => now.Date.AddDays(-6),
            _ => (DateTime?)null,
        };

        var term = Search.Trim();
        var path = $"/sales?limit=100&store={Uri.EscapeDataString(StoreId)}"
                   + (term.Length > 0 ? $"&search={Uri.EscapeDataString(term)}" : "")
                   + (from is null ? "" : $"&from={from:yyyy-MM-dd}&to={now:yyyy-MM-dd}");

        try
        {
            var doc = await api.Get(path);

            // Nothing deeper in range is not the same as nothing matching — a receipt
            // from last month should still be findable by scanning it once.
            if (term.Length > 0 && !Json.List(doc, "sales").Any())
            {
                doc = await api.Get($"/sales?lookup=1&search={Uri.EscapeDataString(term)}");
            }

            // Rows are cleared only after a successful fetch, so a failure keeps the previous
            // list.
            Rows.Clear();
            foreach (var r in Json.List(doc, "sales"))
            {
                Rows.Add(new SaleRow(
                    Json.Str(r, "id"),
                    Json.Str(r, "no_ref"),
                    Fmt.Stamp(Json.Str(r, "created_at")),
                    Fmt.Money(Json.Long(r, "total")),
                    Json.Str(r, "status"),
                    L.T("pay." + Json.Str(r, "payment_method")),
                    L.T("home.items", Json.List(r, "items").Count()),
                    Json.Long(r, "total")));
            }

            // The total adds only rows whose Reversed is false, while the count includes every
            // row.
            Summary = L.T("sales.summary", Rows.Count, Fmt.Money(Rows.Where(r => !r.Reversed).Sum(r => r.Amount)));
        }
        catch (ApiException e)
        {
            Services.Toasts.Error(L.T("sales.failed"), e.Message);
        }

        Loading = false;
        OnPropertyChanged(nameof(Empty));
    }

    [RelayCommand]
    Task PickRange(string value)
    {
        // The three range flags are computed, so each must be raised when Range changes.
        Range = value;
        OnPropertyChanged(nameof(Today));
        OnPropertyChanged(nameof(Week));
        OnPropertyChanged(nameof(All));
        return Load();
    }

    partial void OnSearchChanged(string value)
    {
        // Restarts the 350 ms debounce. The constructor's Tick handler does the Load.
        debounce.Stop();
        debounce.Start();
    }

    partial void OnSelectedChanged(SaleRow? value)
    {
        // Clearing the selection does not clear the details. They stay on the last opened sale.
        if (value is not null) _ = Open(value);
    }

    async Task Open(SaleRow row)
    {
        // Resets the action form so a reason, PIN or approval state never carries over to another
        // sale.
        Error = "";
        Reason = "";
        Pin = "";
        NeedsApproval = false;
        NeedsCashSource = false;
        chosenSource = null;
        try
        {
            var doc = await api.Get($"/sales/{row.Id}");
            sale = Json.Obj(doc, "sale");
        }
        catch (ApiException e)
        {
            Error = e.Message;
            // On a failed fetch, the previous sale and its lists remain.
            return;
        }

        Items.Clear();
        foreach (var i in Json.List(sale, "items"))
        {
            Items.Add(new DetailLine(Json.Str(i, "name"), DetailLine.QtyOf(i),
                Fmt.Money(Json.Long(i, "unit_price")), Fmt.Money(Json.Long(i, "total")),
                Json.Str(i, "promotion_name"),
                [.. DetailLine.ModsOf(i), .. DetailLine.SerialsOf(i)]));
        }

        Payments.Clear();
        foreach (var p in Json.List(sale, "payments"))
        {
            Payments.Add(L.T("pay." + Json.Str(p, "method")) + " · " + Fmt.Money(Json.Long(p, "amount")));
        }
        // Same fallback as the receipt: a single line built from payment_method and paid.
        if (Payments.Count == 0)
        {
            Payments.Add(L.T("pay." + Json.Str(sale, "payment_method")) + " · " + Fmt.Money(Json.Long(sale, "paid")));
        }

        // All these getters read `sale`, so each needs a change notification after it is replaced.
        foreach (var p in new[] { nameof(Ref), nameof(Date), nameof(Cashier), nameof(Customer), nameof(Status),
            nameof(Subtotal), nameof(Discount), nameof(HasDiscount), nameof(Tax), nameof(HasTax),
            nameof(Service), nameof(HasService), nameof(Rounding), nameof(HasRounding), nameof(Total), nameof(Paid), nameof(Change),
            nameof(CanReverse), nameof(Note), nameof(HasNote) }) OnPropertyChanged(p);

        // Settlements load before returns, and each call resets its own section of the screen.
        await LoadSettlements(row.Id);
        await LoadReturns(row.Id);
    }

    /// <summary>What is still owed on this sale.</summary>
    public long Due => Math.Max(0, Json.Long(sale, "total") - Json.Long(sale, "paid"));
    public string DueText => L.T("sales.settle.due", Fmt.Money(Due));
    /// <summary>
    /// Only non-online sales that are completed or partially refunded, with a positive balance, can
    /// be settled.
    /// </summary>
    public bool CanSettle => Due > 0 && Json.Str(sale, "kind") != "online"
        && Json.Str(sale, "status") is "completed" or "partially_refunded";
    public bool HasSettlements => Settlements.Count > 0;

    /// <summary>
    /// Sends the full sale total and a summary, so the approver sees the same reference and amount
    /// as a remote request.
    /// </summary>
    Task<string> PinApproval(string kind) => Approvals.ExchangePin(api, kind, Json.Long(sale, "total"), StoreId, Pin.Trim(),
        new JsonObject { ["sale_id"] = Selected?.Id, ["reason"] = Reason.Trim(), ["summary"] = Ref + " · " + Total });

    /// <summary>Payments already taken against this sale.</summary>
    public ObservableCollection<string> Settlements { get; } = [];

    public IReadOnlyList<PayMethod> SettleMethods { get; } =
    [
        new("cash", L.T("pay.cash"), "CircleDollar"),
        new("qris", L.T("pay.qris"), "QrCode"),
        new("card", L.T("pay.card"), "CreditCard"),
        new("bank_transfer", L.T("pay.transfer"), "Bank"),
    ];

    [ObservableProperty] string settleAmount = "";
    [ObservableProperty] string settleNote = "";

    [ObservableProperty]
    PayMethod? settleMethod;

    async Task LoadSettlements(string id)
    {
        Settlements.Clear();
        // Keeps the method picked on a previous sale and defaults to cash the first time.
        SettleMethod ??= SettleMethods[0];
        SettleAmount = "";
        SettleNote = "";
        foreach (var p in new[] { nameof(Due), nameof(DueText), nameof(CanSettle), nameof(HasSettlements) }) OnPropertyChanged(p);

        // The payment history is skipped only when nothing is owed and nothing was ever paid.
        if (!CanSettle && Json.Long(sale, "paid") == 0) return;

        try
        {
            var doc = await api.Get($"/sales/{id}/payments");
            foreach (var p in Json.List(doc, "payments"))
            {
                Settlements.Add(Fmt.Stamp(Json.Str(p, "paid_at")) + " · " + L.T("pay." + Json.Str(p, "method"))
                    + " · " + Fmt.Money(Json.Long(p, "amount")));
            }
        }
        catch (ApiException)
        {
        }

        OnPropertyChanged(nameof(HasSettlements));
    }

    /// <summary>All of it this time, or what the cashier typed for a part payment.</summary>
    [RelayCommand]
    async Task Settle()
    {
        var row = Selected;
        if (row is null || SettleMethod is not { } method) return;

        long amount;
        try
        {
            // An empty amount settles the whole balance. Unparseable input becomes 0 and is
            // rejected below.
            amount = SettleAmount.Trim().Length == 0 ? Due : Services.Settings.ParseMinor(SettleAmount);
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            amount = 0;
        }
        // Allowed amounts run from 1 up to Due. For example, with 50000 due, typing 60000 is
        // refused.
        if (amount <= 0 || amount > Due)
        {
            Error = L.T("sales.settle.amount");
            return;
        }

        Busy = true;
        Error = "";
        // The client_ref is reused across retries of the same attempt and cleared on success or
        // when the method or amount changes.
        if (settleRef.Length == 0) settleRef = Guid.NewGuid().ToString();
        try
        {
            var body = new JsonObject
            {
                ["amount"] = amount,
                ["method"] = method.Id,
                ["note"] = SettleNote.Trim(),
                ["client_ref"] = settleRef,
            };
            // A cash source matters only for cash payments.
            if (method.Id == "cash") Approvals.Apply(body, chosenSource);

            await api.Post($"/sales/{row.Id}/payments", body);
            Services.Toasts.Success(L.T("sales.settle.done"), Fmt.Money(amount));
            settleRef = "";
            chosenSource = null;
            var id = row.Id;
            await Load();
            Selected = null;
            Selected = Rows.FirstOrDefault(r => r.Id == id);
        }
        catch (ApiException e) when (e.Code == "cash_source_required")
        {
            // The retry calls Settle again, which re-reads the current amount and method but keeps
            // the same client_ref.
            await AskCashSource(Settle);
        }
        catch (ApiException e)
        {
            Error = e.Friendly;
        }

        Busy = false;
    }

    public ObservableCollection<CashSource> CashSources { get; } = [];
    [ObservableProperty] bool needsCashSource;
    CashSource? chosenSource;
    Func<Task>? cashRetry;

    /// <summary>
    /// The retry is stored and the picker shown only if the source list loads. Otherwise just the
    /// error is shown.
    /// </summary>
    private async Task AskCashSource(Func<Task> again)
    {
        CashSources.Clear();
        try
        {
            var rows = await Approvals.CashSources(api, StoreId, CancellationToken.None);
            foreach (var s in rows)
            {
                CashSources.Add(s);
            }
            cashRetry = again;
            NeedsCashSource = true;
            Error = L.T("code.cash_source_required");
        }
        catch (ApiException e)
        {
            Error = e.Friendly;
        }
    }

    [RelayCommand]
    async Task PickCashSource(CashSource source)
    {
        chosenSource = source;
        NeedsCashSource = false;
        Error = "";
        // The retry is taken and cleared before it runs, so a second pick cannot repeat the same
        // action.
        var again = cashRetry;
        cashRetry = null;
        if (again is not null) await again();
    }

    /// <summary>Key for one settle attempt: a retry carries the same one, and a new
    /// method or amount starts afresh.</summary>
    string settleRef = "";

    /// <summary>
    /// Any change to method or amount, including the reset when a sale opens, starts a new settle
    /// key.
    /// </summary>
    partial void OnSettleMethodChanged(PayMethod? value)
    {
        settleRef = "";
    }

    partial void OnSettleAmountChanged(string value)
    {
        settleRef = "";
    }
}
