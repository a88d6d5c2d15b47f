/*
 * Drives the shop orders screen: it fetches the whole order list every 30 seconds, splits it into
 * status tabs and loads the detail and lines of whichever row is selected. Load caches the list in
 * one field, and Fill rebuilds the tabs and visible rows from that cache, restoring the selection
 * by id. Status changes go through Change. For a cancel, Change may first trade a typed supervisor
 * PIN for an approval id, or Remote can request an approval and poll until it is decided. Serials
 * for pending lines are picked in a SerialSheet whose callbacks search in-stock serials and post
 * the chosen ones.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

public sealed partial class OrdersViewModel : ViewModelBase
{
    private readonly ApiClient api = Services.Api;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Full list from the last successful fetch; a failed Load leaves it as it was, so the tabs
    /// keep the last known orders.
    /// </summary>
    private List<OrderRow> all = [];
    /// <summary>
    /// Detail of the most recently opened order, which the display properties below read.
    /// </summary>
    private JsonObject order = new();

    public ObservableCollection<StatusTab> Tabs { get; } = [];
    public ObservableCollection<OrderRow> Rows { get; } = [];
    public ObservableCollection<OrderLine> Lines { get; } = [];

    [ObservableProperty] private string status = "ordered";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSheet))] private SerialSheet? sheet;
    public bool HasSheet => Sheet is not null;
    /// <summary>
    /// Setting this opens the order's detail through OnSelectedChanged.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOrder), nameof(NoOrder))] private OrderRow? selected;
    /// <summary>
    /// Set when the list request answers 403; it hides the empty and no-order hints.
    /// </summary>
    [ObservableProperty] private bool disabled;
    [ObservableProperty] private bool busy;
    [ObservableProperty] private string error = "";
    /// <summary>
    /// Supervisor PIN typed on screen; only Change reads it, and only for cancels.
    /// </summary>
    [ObservableProperty] private string pin = "";
    [ObservableProperty] private bool needsApproval;
    /// <summary>
    /// True while Remote is polling a requested approval.
    /// </summary>
    [ObservableProperty] private bool waiting;

    /// <summary>
    /// Maximum number of serials fetched per search in the serial sheet.
    /// </summary>
    private const int Page = 200;
    public bool HasPending => Lines.Any(l => l.Pending > 0);

    public OrdersViewModel()
    {
        timer.Tick += async (_, _) => await Load();
        timer.Start();
        // Not awaited, so the constructor returns while the first fetch is still running.
        Load();
    }

    partial void OnSelectedChanged(OrderRow? value)
    {
        // Open is not awaited; its own catch turns API failures into Error.
        if (value is not null) Open(value);
    }

    public bool HasOrder => Selected is not null;
    public bool NoOrder => Selected is null && !Disabled;
    /// <summary>
    /// Empty and NoOrder aren't generated properties, so Fill raises their change notices by hand.
    /// </summary>
    public bool Empty => !Disabled && Rows.Count == 0;

    public string Customer => Json.Str(order, "customer_name");
    /// <summary>
    /// Empty parts are dropped, so with only an email the result is the bare email, without a
    /// separator.
    /// </summary>
    public string Contact => string.Join(" · ",
        new[] { Json.Str(order, "customer_phone"), Json.Str(order, "customer_email") }.Where(s => s.Length > 0));
    public string Address => Json.Str(order, "shipping_address");
    public bool HasAddress => Address.Length > 0;
    public string Note => Json.Str(order, "note");
    public bool HasNote => Note.Length > 0;
    public string Total => Fmt.Money(Json.Long(order, "total"));
    /// <summary>
    /// Any payment_status other than "paid" shows the unpaid label.
    /// </summary>
    public string Payment => L.T("orders.payment." + (Json.Str(order, "payment_status") == "paid" ? "paid" : "unpaid"))
                             + " · " + L.T("pay." + Json.Str(order, "payment_method"));

    private static bool CanChange => Services.Can("transactions", "create");
    private bool Cancelable => Selected?.Status is "ordered" or "processing" or "delivering";

    public bool CanProcess => CanChange && Selected?.Status == "ordered";
    public bool CanDeliver => CanChange && Selected?.Status is "ordered" or "processing";
    public bool CanComplete => CanChange && Selected?.Status is "processing" or "delivering";
    /// <summary>
    /// CanCancel and CancelDenied share conditions and split on the cancel mode, so at most one of
    /// them is true.
    /// </summary>
    public bool CanCancel => CanChange && Cancelable && Services.ModeOf("orders.cancel") != Level.Request;
    public bool CancelDenied => CanChange && Cancelable && Services.ModeOf("orders.cancel") == Level.Request;

    [RelayCommand]
    public async Task Load()
    {
        try
        {
            var fresh = Json.List(await api.Get("/shop/orders"), "orders")
                .Select(o => new OrderRow(
                    Json.Str(o, "id"), Json.Str(o, "sale_id"), Json.Str(o, "no_ref"), Json.Str(o, "customer_name"),
                    Fmt.Money(Json.Long(o, "total")), Json.Long(o, "total"), Json.Str(o, "order_status"),
                    Json.Str(o, "payment_status") == "paid", Fmt.Stamp(Json.Str(o, "created_at")))).ToList();
            // Counts new arrivals: with A and B cached and A, B and C fetched, where C is
            // "ordered", arrived is 1.
            var arrived = fresh.Count(o => o.Status == "ordered" && all.All(a => a.Id != o.Id));
            // The toast is skipped while the cached list is empty, which includes the first load.
            if (all.Count > 0 && arrived > 0) Services.Toasts.Success(L.T("orders.new", arrived), "");
            all = fresh;
            Disabled = false;
        }
        catch (ApiException e)
        {
            // Only a 403 disables the screen; offline failures stay silent and keep the cached
            // rows.
            Disabled = e.Status == 403;
            if (!Disabled && !e.Offline) Error = e.Message;
        }
        // Runs after a failure too, so tabs and rows always match the cached list.
        Fill();
    }

    // Counts come from the single fetch, so switching lanes is instant.
    private void Fill()
    {
        Tabs.Clear();
        // The completed and canceled tabs always carry a zero count; only the active lanes show
        // counts.
        foreach (var key in new[] { "ordered", "processing", "delivering", "completed", "canceled" })
            Tabs.Add(new StatusTab(key, key is "completed" or "canceled" ? 0 : all.Count(o => o.Status == key), key == Status));

        // Rebuilding replaces the row objects, so the selection is looked up again by id.
        var keep = Selected?.Id;
        Rows.Clear();
        foreach (var row in all.Where(o => o.Status == Status)) Rows.Add(row);
        if (keep is not null)
        {
            // If the order has moved to another status it isn't found here, and Selected is left
            // as it was.
            var back = Rows.FirstOrDefault(r => r.Id == keep);
            if (back is not null) Selected = back;
        }
        OnPropertyChanged(nameof(Empty));
        OnPropertyChanged(nameof(NoOrder));
    }

    [RelayCommand]
    private void Pick(string key)
    {
        Status = key;
        // Cleared before Fill, so no row from the old tab is carried into the new one.
        Selected = null;
        Fill();
    }

    private async Task Open(OrderRow row)
    {
        // Resets per-order state so a PIN or approval prompt doesn't carry over to the next order.
        Error = "";
        NeedsApproval = false;
        Pin = "";
        try
        {
            var detail = await api.Get($"/shop/orders/{row.Id}");
            // Drops the response if another row was selected while the request was pending.
            if (Selected?.Id != row.Id) return;
            order = Json.Obj(detail, "order");
            Lines.Clear();
            foreach (var line in Json.List(detail, "lines")) Lines.Add(OrderLine.From(line));
        }
        catch (ApiException e) { Error = e.Message; }
        // These derived values depend on order, Selected and Lines, so they are raised by hand,
        // also after an error.
        foreach (var p in new[] { nameof(Customer), nameof(Contact), nameof(Address), nameof(HasAddress),
            nameof(Note), nameof(HasNote), nameof(Total), nameof(Payment), nameof(CanProcess), nameof(CanDeliver),
            nameof(CanComplete), nameof(CanCancel), nameof(CancelDenied), nameof(HasPending) }) OnPropertyChanged(p);
    }

    [RelayCommand]
    private async Task Move(string next)
    {
        await Change(next, "");
    }

    private async Task Change(string next, string approval, OrderRow? target = null)
    {
        // An explicit target lets an approved remote cancel act on the row it was requested for,
        // even if the selection changed since.
        var row = target ?? Selected;
        if (row is null) return;
        Busy = true;
        Error = "";
        try
        {
            var body = new JsonObject { ["status"] = next };
            if (next == "canceled")
            {
                // Moving an order somewhere else needs no approval, but a sale the cashier
                // forgot to pay for can not just disappear — only cancel needs supervisor.
                if (approval.Length == 0 && Pin.Trim().Length > 0)
                {
                    approval = await Approvals.ExchangePin(api, "void", row.Amount,
                        Services.Session.Binding?.StoreId ?? "", Pin.Trim(),
                        new JsonObject
                        {
                            ["sale_id"] = row.SaleId, ["reason"] = L.T("orders.cancel.reason"),
                            ["summary"] = $"{row.Ref} · {row.Total}",
                        });
                    // Cleared after the exchange so the same PIN isn't sent again.
                    Pin = "";
                }
                if (approval.Length > 0) body["approval_id"] = approval;
            }
            await api.Post($"/shop/orders/{row.Id}/status", body);
            Services.Toasts.Success(L.T("orders.moved"), L.T($"orders.status.{next}"));
            NeedsApproval = false;
            // Switches to the tab of the new status, reloads, then selects the moved order there.
            Status = next;
            await Load();
            Selected = Rows.FirstOrDefault(r => r.Id == row.Id);
        }
        catch (ApiException e) when (e.Code == "serial_pending")
        {
            // Finishing an order without its serials is refused outright so stock can not be
            // silently sold, and the checker must not have to leave the app to fix it.
            await Open(row);
            Error = e.Friendly;
        }
        catch (ApiException e) when (e.Status == 403 && next == "canceled")
        {
            // The cashier can not settle a post-payment cancel alone — it takes a supervisor.
            NeedsApproval = true;
            // Uses the server's approval message when the error carries a code, otherwise a
            // generic prompt.
            Error = e.Code.Length > 0 ? Approvals.Message(e) : L.T("pos.approval.needed");
        }
        catch (ApiException e) { Error = e.Friendly; }
        Busy = false;
    }

    // A supervisor's phone can decide this instead, or when nobody with the PIN is here.
    [RelayCommand]
    private async Task Remote()
    {
        var row = Selected;
        if (row is null) return;
        try
        {
            var made = await api.Post("/pos/approvals", new JsonObject
            {
                ["kind"] = "void", ["amount"] = row.Amount,
                ["payload"] = new JsonObject { ["sale_id"] = row.SaleId, ["reason"] = L.T("orders.cancel.reason"),
                    ["summary"] = $"{row.Ref} · {row.Total}" },
            });
            // The approval id is what the poll checks and what Change sends as approval_id.
            var id = Json.Str(Json.Obj(made, "approval"), "id");
            Waiting = true;
            // Polling gives up five minutes after the request.
            var until = DateTime.UtcNow.AddMinutes(5);
            var poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            poll.Tick += async (_, _) =>
            {
                // Stopped before the await so ticks can't overlap while a request is in flight; it
                // restarts only while still pending.
                poll.Stop();
                string next;
                try
                {
                    next = Json.Str(Json.Obj(await api.Get($"/pos/approvals/{id}"), "approval"), "status");
                }
                catch (ApiException) { next = "pending"; }
                if (next == "pending" && DateTime.UtcNow < until) { poll.Start(); return; }
                Waiting = false;
                // Any other outcome, including still pending after the deadline, shows the
                // rejected or the expired message.
                if (next == "approved") await Change("canceled", id, row);
                else Error = L.T(next == "rejected" ? "pos.approval.rejected" : "pos.approval.expired");
            };
            poll.Start();
        }
        catch (ApiException e) { Error = e.Message; }
    }

    [RelayCommand]
    private void PickSerials(OrderLine line)
    {
        var store = Services.Session.Binding?.StoreId ?? "";
        // Rounds up, so a Pending of 1.5 asks for 2 serials.
        var need = (int)Math.Ceiling(line.Pending);
        if (need <= 0) return;
        var rules = new SerialRules(need, true, new HashSet<string>(), L.T("orders.serial.confirm"));
        Sheet = new SerialSheet(line.Name, [], [], [], rules,
            picked => Attach(line, picked),
            async (term, token) =>
            {
                // Oldest in-stock serials of the line's product and variant in the bound store, up
                // to Page results, with the search term only when one is typed.
                var path = $"/inventory/serials?status=in_stock&sort=oldest&limit={Page}"
                           + $"&product_id={Uri.EscapeDataString(line.ProductId)}"
                           + $"&variant_id={Uri.EscapeDataString(line.VariantId)}"
                           + $"&store_id={Uri.EscapeDataString(store)}"
                           + (term.Length > 0 ? $"&search={Uri.EscapeDataString(term)}" : "");
                return [.. Json.List(await api.Get(path, token), "serials").Select(s => Json.Str(s, "number"))];
            });
    }

    // The keyboard route: no clicks, just walk the unfinished lines in order.
    [RelayCommand]
    private void PickFirstPending()
    {
        // Takes the first line that still needs serials, in the order of Lines.
        var line = Lines.FirstOrDefault(l => l.Pending > 0);
        if (line is not null) PickSerials(line);
    }

    [RelayCommand]
    private void CloseSheet() => Sheet = null;

    private async Task<string> Attach(OrderLine line, IReadOnlyList<SerialChoice> picked)
    {
        try
        {
            // Posts one item holding every chosen serial number for this sale line.
            await api.Post($"/sales/{Selected!.SaleId}/serials", new JsonObject
            {
                ["items"] = new JsonArray(new JsonObject
                {
                    ["sale_item_id"] = line.Id,
                    ["serials"] = new JsonArray([.. picked.Select(p => (JsonNode)p.Number)]),
                }),
            });
            Sheet = null;
            Error = "";
            Services.Toasts.Success(L.T("orders.serial.saved"), line.Name);
            // Reopens the order so the line's pending count and HasPending update.
            if (Selected is { } row) await Open(row);
            return "";
        }
        catch (ApiException e) { return e.Offline ? L.T("serial.err.offline") : Serials.Explain(e); }
    }
}
