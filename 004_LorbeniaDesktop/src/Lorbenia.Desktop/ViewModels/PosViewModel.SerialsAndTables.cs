using System.Text.Json;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Hardware;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// The counter: the cart, the restaurant floor and its tables, and the
/// kitchen tickets sent from them.
public sealed partial class PosViewModel : ViewModelBase, IDisposable
{
    // ── Serial numbers ──────────────────────────────────────────────────

    /// Re-open the serial workspace for a line already on the ticket.
    public void EditSerials(CartLine line)
    {
        // A line whose product is no longer in the catalog, or any line while no catalog is
        // loaded, cannot be reopened for serials.
        var product = Catalog?.Products.FirstOrDefault(p => p.Id == line.ProductId);
        if (product is null) return;
        var variant = product.Variants.FirstOrDefault(v => v.Id == line.VariantId);
        OpenSerials(product, variant, line, TakenSerials(line.Key));
    }

    /// A scanned code may be someone else's serial. Say that plainly and do
    /// not touch the line, rather than letting it duplicate across two lines.
    private bool ScanSerial(string code)
    {
        var hit = Catalog is null ? null : Serials.Find(Catalog, code, TakenSerials(null));
        if (hit is null) return false;

        if (hit.Taken)
            Services.Toasts.Error(L.T("serial.err.taken", hit.Number), hit.Product.Name);
        else
            AddSerials(hit.Product, hit.Variant, [hit.Number], []);
        // True whenever the code matched a serial, whether it was added or refused as taken; false
        // only when nothing matched or no catalog is loaded.
        return true;
    }

    /// How a line should read aside from its card title. Empty for a line
    /// without serials so it takes no space at all.
    private static string SerialText(CartLine line) => line.HasSerial
        ? L.T("pos.serial.line", string.Join(", ", line.Serials))
        : "";

    /// Loose = serials on the line that could not be verified; flagged on the card.
    private static bool SerialLoose(CartLine line) => line.Unverified is { Count: > 0 };

    /// The table's name when one is picked, otherwise the order or take-away title.
    public string OrderTitle => Table is { } t
        ? L.T("pos.table.title", t.Name)
        : IsRestaurant && TakeAway ? L.T("pos.order.take_away") : L.T("pos.order");

    /// Whether the floor is set up at all.
    public bool HasTables => Tables.Count > 0;

    public string FreeCount => L.T("pos.table.free", Tables.Count(t => t.Free));
    public string BusyCount => L.T("pos.table.busy", Tables.Count(t => t.Busy));

    // ── Tables ──────────────────────────────────────────────────────────

    private string StoreQuery => "?store_id=" + Uri.EscapeDataString(binding.StoreId);

    private async Task LoadTables()
    {
        try
        {
            var res = await api.Get("/pos/tables" + StoreQuery);
            tables = Json.List(res, "tables").Select(t => t.Deserialize<PosTable>(Wire.Options)!).ToList();
            Online = true;
        }
        catch (ApiException e)
        {
            if (e.Offline) Online = false;
            // On failure a list loaded earlier is kept; the catalog's tables are used only when
            // nothing was loaded yet, so an offline start still shows a floor.
            if (tables.Count == 0) tables = Catalog?.Tables.ToList() ?? [];
        }
        RefreshTables();
    }

    private void RefreshTables()
    {
        var floors = tables.Select(t => t.Floor).Distinct().ToList();
        // A floor that no longer exists falls back to the first one, or to "" when there are no
        // tables at all.
        if (!floors.Contains(FloorName)) FloorName = floors.FirstOrDefault() ?? "";
        Floors.Clear();
        foreach (var f in floors) Floors.Add(new CategoryChip(f, f, f == FloorName));

        // The server copy of a table's order wins over our own held list
        // when both are there.
        Tables.Clear();
        // Pairs each table on the current floor with this register's held order for it, or with
        // null.
        foreach (var (t, order) in tables.Where(t => t.Floor == FloorName).Select(t => (t, held.FirstOrDefault(h => h.TableId == t.Id))))
        {
            if (t.Order is { } o)
            {
                var bill = Catalog is null ? o.Total : CartEngine.TableBill(Catalog, o.Total);
                // An unset opening time, serialized as the year-0001 minimum date or left empty,
                // falls back to the last update time.
                var opened = o.OpenedAt.StartsWith("0001", StringComparison.Ordinal) || o.OpenedAt.Length == 0 ? o.UpdatedAt : o.OpenedAt;
                Tables.Add(new TableTile(t, order, Fmt.Money(bill), Fmt.Stamp(opened), L.T("home.items", Fmt.Qty(o.Qty)), true));
            }
            else if (order is not null && Catalog is not null)
            {
                // Held here only — the tile is priced from the held lines.
                var l = CartEngine.TableLines(Catalog, order, zone);
                // order.At is Unix milliseconds; it becomes an ISO "o" string so Fmt.Stamp gets
                // the same form as the server's OpenedAt.
                Tables.Add(new TableTile(t, order, Fmt.Money(l.Total), Fmt.Stamp(DateTimeOffset.FromUnixTimeMilliseconds(order.At).UtcDateTime.ToString("o")), L.T("home.items", Fmt.Qty(order.Lines.Sum(l => l.Qty))), true));
            }
            else Tables.Add(new(t, null, "", "", "", false));
        }
        // These are computed from Tables, so they must be raised by hand after the rebuild.
        OnPropertyChanged(nameof(HasTables));
        OnPropertyChanged(nameof(FreeCount));
        OnPropertyChanged(nameof(BusyCount));
    }

    private JsonObject TableLine(CartLine l) => new()
    {
        ["key"] = l.Key,
        ["product_id"] = l.ProductId,
        ["variant_id"] = l.VariantId,
        ["name"] = l.Name,
        ["qty"] = l.Qty,
        ["unit_price"] = Pricing.WithModifiers(Packing.Sell(l.BaseUnit, l.F, l.UnitPrice), l.Chosen.Select(p => p.Price)),
        ["total"] = Pricing.GoRound(Pricing.WithModifiers(Packing.Sell(l.BaseUnit, l.F, l.UnitPrice), l.Chosen.Select(p => p.Price)) * l.Qty) - l.Discount,
        ["note"] = l.Note,
        ["mods"] = l.Mods,
        ["modifiers"] = CartWire.Picks(l),
        ["sent_qty"] = l.Sent,
        ["batch_id"] = l.BatchId,
        ["price_tier"] = l.Wholesale ? "wholesale" : "retail",
        ["discount"] = l.Discount,
        // A ticket remembers the unit it was built in — reopening one rebuilds
        // the price from our own packing table, same as a resumed cart does.
        ["unit_id"] = l.UnitId.Length > 0 ? l.UnitId : null,
    };

    private List<CartLine> FromTable(JsonObject order)
    {
        var list = new List<CartLine>();
        foreach (var row in Json.List(order, "lines"))
        {
            var product = Catalog?.Products.FirstOrDefault(p => p.Id == Json.Str(row, "product_id"));
            // Rows whose product is not in the catalog, or every row while no catalog is loaded,
            // are dropped.
            if (product is null) continue;
            var variant = product.Variants.FirstOrDefault(v => v.Id == Json.Str(row, "variant_id"));
            var unit = Catalog is null ? null : Packing.Find(Catalog, product.Id, variant?.Id ?? "", Json.Str(row, "unit_id"));
            var line = CartEngine.ToLine(product, variant, null, Json.Str(row, "mods"), Json.Str(row, "note"),
                CartWire.ReadPicks(row), unit);
            list.Add(line with
            {
                Key = Json.Str(row, "key").Length > 0 ? Json.Str(row, "key") : line.Key,
                Qty = double.TryParse(row["qty"]?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var qty) ? qty : 1,
                Sent = double.TryParse(row["sent_qty"]?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var sent) ? sent : 0,
                Wholesale = Json.Str(row, "price_tier") == "wholesale",
                Discount = Json.Long(row, "discount"),
            });
        }
        return list;
    }

    private async Task<bool> SaveTable()
    {
        // With no table open there is nothing to save, and Park treats that as saved.
        if (Table is not { } t) return true;
        // The table version should move only when the ticket moves.
        // Sent is in the signature too — sending everything must be SAVED,
        // or reopening the table brings the lines back as unsent.
        var sig = string.Join("|", lines.Select(l => $"{l.Key}:{l.Qty}:{l.Sent}")) + Note;
        if (sig == tableSig) return true;
        try
        {
            if (lines.Count == 0)
            {
                // A zero version means no order was stored or loaded for this table, so there is
                // nothing to delete.
                if (tableVersion > 0) await api.Delete("/pos/tables/" + t.Id + "/order");
                tableVersion = 0;
            }
            else
            {
                var res = await api.Put("/pos/tables/" + t.Id + "/order", new JsonObject
                {
                    ["version"] = tableVersion,
                    ["customer_id"] = Customer?.Id,
                    ["note"] = Note,
                    ["lines"] = new JsonArray([.. lines.Select(l => (JsonNode?)TableLine(l))]),
                });
                // The returned version goes out with the next PUT so the server can detect a
                // concurrent change.
                tableVersion = Json.Long(Json.Obj(res, "order"), "version");
            }
            tableSig = sig;
            return true;
        }
        catch (ApiException e) when (e.Code == "order_changed")
        {
            // Someone else moved this table while we were looking at it:
            // take their version rather than overwriting it, and say so —
            // the teller's half-typed order just got replaced.
            var o = Json.Obj(e.Body, "order");
            tableVersion = Json.Long(o, "version");
            lines = FromTable(o);
            // An empty signature forces the next save to go out.
            tableSig = "";
            Changed();
            Services.Toasts.Error(L.T("pos.table.changed"), t.Name);
            return false;
        }
        catch (ApiException e)
        {
            if (e.Offline) Online = false;
            // False makes Park keep the ticket as a held order.
            return false;
        }
    }

    private async Task Park()
    {
        if (Table is { } t)
        {
            // A table ticket that could not be saved is kept here as a held
            // order for that table, replacing any older one.
            if (!await SaveTable() && lines.Count > 0)
                held = [new HeldOrder(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), lines, Customer, t.Id, t.Name, "dine_in", Note, Discount, 0, false, null, "")
                    , .. held.Where(h => h.TableId != t.Id)];
            // The cart is cleared whether the ticket was saved or held.
            lines = [];
            Customer = null;
            Note = "";
            Discount = 0;
            tableVersion = 0;
            tableSig = "";
        }
        else if (lines.Count > 0) Hold();
    }

    private void Floor()
    {
        Table = null;
        tableVersion = 0;
        tableSig = "";
        ShowFloor = true;
        LoadTables();
    }

    [RelayCommand] private void PickFloor(string name) { FloorName = name; RefreshTables(); }

    [RelayCommand]
    private async Task OpenTable(TableTile tile)
    {
        // The current ticket is saved or held before the new table replaces it.
        await Park();
        Table = tile.Table;
        OrderType = "dine_in"; // a table is always dine-in
        // This register's own held ticket for the table wins over the server copy.
        if (held.FirstOrDefault(h => h.TableId == tile.Table.Id) is { } local)
        {
            // The held copy leaves the list; Park holds it again if it cannot be saved.
            held = [.. held.Where(h => h.Id != local.Id)];
            lines = [.. local.Lines];
            Customer = local.Customer;
            Note = local.Note;
            Discount = local.Discount;
        }
        else if (tile.Table.Order is not null)
        {
            try
            {
                var res = await api.Get("/pos/tables/" + tile.Table.Id + "/order");
                var order = Json.Obj(res, "order");
                tableVersion = Json.Long(order, "version");
                lines = FromTable(order);
                Note = Json.Str(order, "note");
                // A baseline equal to the loaded state, so reopening and leaving without changes
                // sends no PUT.
                tableSig = string.Join("|", lines.Select(l => $"{l.Key}:{l.Qty}:{l.Sent}")) + Note;
            }
            catch (ApiException e) { Services.Toasts.Error(L.T("pos.table.load"), e.Message); }
        }
        ShowFloor = false;
        Changed();
    }

    [RelayCommand]
    private async Task TakeOut()
    {
        await Park();
        Table = null;
        OrderType = "take_away";
        ShowFloor = false;
        Changed();
    }

    [RelayCommand]
    private async Task BackToFloor()
    {
        Sheet = null;
        await Park();
        Changed();
        Floor();
    }

    [RelayCommand]
    private async Task Kitchen()
    {
        // What has been ordered but not yet sent — a one-piece reorder is a
        // ticket of one, not the whole table again.
        var fresh = lines.Where(l => l.Qty > l.Sent)
            .Select(l => l with { Qty = l.Qty - l.Sent }).ToList();
        // Example: qty 3 with 2 already sent yields a ticket line of 1.
        if (fresh.Count == 0) return;
        var label = Table?.Name is { } n ? L.T("pos.table.title", n) : L.T("pos.order.take_away");
        var ticket = new JsonObject
        {
            ["store_id"] = binding.StoreId,
            ["table_id"] = Table?.Id ?? "",
            ["note"] = Note,
            ["append"] = true,
            ["lines"] = new JsonArray([.. fresh.Select(l => (JsonNode?)CartWire.Kitchen(l))]),
        };
        try
        {
            await api.Post("/pos/kitchen", ticket);
        }
        catch (ApiException e) when (e.Offline)
        {
            // Offline: the ticket waits on disk and goes out once the link returns.
            Online = false;
            QueueKitchen(ticket);
        }
        catch (ApiException e)
        {
            Services.Toasts.Error(L.T("pos.kitchen.failed"), e.Code is "dine_in_off" or "table_management_off" ? L.T("kds.off") : e.Friendly);
            // The lines stay unsent so the same items can be sent again.
            return;
        }
        // Printed both when posted and when queued offline.
        Services.Devices.Kitchen(fresh, label, Operator, Note);
        // Everything now counts as sent; SaveTable stores that so a reopened table does not resend
        // it.
        lines = [.. lines.Select(l => l with { Sent = l.Qty })];
        Changed();
        await SaveTable();
        Services.Toasts.Success(L.T("pos.kitchen.sent"), label);
    }

    /// <summary>
    /// The queue is stored as a JSON array, so "[]" (two characters) is empty and anything longer
    /// holds at least one ticket.
    /// </summary>
    private bool KitchenWaiting => db.Get(KitchenKey) is { Length: > 2 };

    /// <summary>
    /// A missing value, or one that is not an array, reads as an empty queue.
    /// </summary>
    private JsonArray KitchenQueue() =>
        db.Get(KitchenKey) is { } raw && JsonNode.Parse(raw) is JsonArray a ? a : [];

    private void QueueKitchen(JsonObject ticket)
    {
        var q = KitchenQueue();
        q.Add(ticket);
        db.Set(KitchenKey, q.ToJsonString());
    }

    /// Sends the queued tickets in order. One refused for a reason other
    /// than the link is reported and dropped so it does not block the rest.
    private async Task FlushKitchen()
    {
        var q = KitchenQueue();
        while (q.Count > 0)
        {
            // A detached copy is posted, since the node still belongs to q.
            try { await api.Post("/pos/kitchen", q[0]!.DeepClone().AsObject()); }
            catch (ApiException e) when (e.Offline) { break; }
            catch (ApiException e) { Services.Toasts.Error(L.T("pos.kitchen.failed"), e.Friendly); }
            // The head is removed after a success or a refusal not caused by the link, and the
            // queue is written back each time so a restart resends only what is left.
            q.RemoveAt(0);
            db.Set(KitchenKey, q.ToJsonString());
        }
    }

    // ── The teller's tools ──────────────────────────────────────────────

    /// Hand off to the shell — this view is the cart, not the catalog.
    public event Action? FindRequested;

    [RelayCommand] private void Find() => FindRequested?.Invoke();

    [RelayCommand]
    private void EditLast()
    {
        var last = lines.LastOrDefault();
        if (last is not null) Sheet = new LineSheet(this, last);
    }

    [RelayCommand] private void ShowNote() => Sheet = new NoteSheet(this);

    public void SetNote(string value)
    {
        Note = value.Trim();
        Sheet = null;
        Changed();
    }

    // ── Derived state ───────────────────────────────────────────────────

    /// Anything on screen that a reprice must not clobber.
    private bool Occupied => Sheet is not (null or DoneSheet);

    public Outbox Outbox { get; }
    private string ChannelId => ChannelName is not null && channelIds.TryGetValue(ChannelName, out var id) ? id : "";

    /// Hidden unless there is more than one channel to choose from.
    public bool HasChannels => Online && ChannelNames.Count > 1;
    public bool HasRegister => RegisterId.Length > 0;

    /// The empty roll-call state.
    public bool NoRegister => !Loading && RegisterId.Length == 0;
    public bool Empty => lines.Count == 0;
    public bool Dirty => lines.Count > 0;
    /// <summary>
    /// A quoted total, when present, takes precedence over the locally priced one.
    /// </summary>
    public long Total => QuoteTotal ?? Priced.Total;
    public string TotalText => Fmt.Money(Total);
    public string SubtotalText => Fmt.Money(Priced.Price?.Subtotal ?? 0);
    public string TaxText => Fmt.Money(Priced.Price?.Tax ?? 0);
    public string DiscountText => "-" + Fmt.Money(Priced.Price?.DiscountTotal ?? 0);
    public bool HasDiscount => (Priced.Price?.DiscountTotal ?? 0) > 0;
    public bool HasTax => (Priced.Price?.Tax ?? 0) > 0;

}
