/*
 * Runs the cart side of the sale screen: editing lines, holding and recalling carts, opening the
 * register, paying, manager approvals, QRIS codes, vouchers and gift cards. Every cart change goes
 * through Changed, which reprices, persists and refreshes the bound properties. The shared state
 * is the lines list, the held list, voucher, intent and tenderMethod, and each of these is
 * replaced with a new list or value rather than changed in place. A payment builds Body, adds the
 * reference from Intent and posts it. When the server gives no answer, the body is queued in the
 * outbox instead. Quote checks totals against the server in the background and drops any reply
 * whose cart signature has gone stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

public sealed partial class PosViewModel : ViewModelBase, IDisposable
{
    // ── Cart ───────────────────────────────────────

    [RelayCommand]
    private void Step(string arg)
    {
        // The argument is "sign|key": "+" steps the line up by one and any other sign steps it
        // down.
        var parts = arg.Split('|');
        var line = lines.FirstOrDefault(l => l.Key == parts[1]);
        if (line is null) return;

        // The quantity of a serial-tracked line follows its serial list, so it opens the serial
        // editor instead of stepping.
        if (line.HasSerial)
        {
            EditSerials(line);
            return;
        }

        var delta = parts[0] == "+" ? 1 : -1;
        var next = line.Qty + delta;

        // A weighed line that stays above zero opens the weigh sheet rather than stepping by one.
        // A step to zero, or a product missing from the catalog, falls through to the plain step.
        if (line.SoldByWeight && next > 0 && Catalog is not null)
        {
            var product = Catalog.Products.FirstOrDefault(p => p.Id == line.ProductId);
            if (product is not null)
            {
                Sheet = new WeighSheet(this, product, line);
                return;
            }
        }

        Sounds.Play(parts[0] == "+" ? Cue.Add : Cue.Remove);

        // A result of zero or less removes the line. For example, Qty 1 with "-" gives next 0 and
        // the line goes. Otherwise only the matching key gets the new quantity.
        lines = next <= 0
            ? [.. lines.Where(l => l.Key != line.Key)]
            : [.. lines.Select(l => l.Key == line.Key ? CartEngine.WithQty(l, next) : l)];
        Changed();
    }

    [RelayCommand]
    private void Remove(string key)
    {
        Sounds.Play(Cue.Remove);
        // An unknown key leaves the cart as it is, but the sound still plays and Changed still
        // runs.
        lines = [.. lines.Where(l => l.Key != key)];
        Changed();
    }

    /// <summary>
    /// from is the key the line had before editing, because an edit can change the key. The old
    /// entry is swapped for the edited line, then entries that now share a key are merged.
    /// </summary>
    public void Update(CartLine line, string? from = null)
    {
        from ??= line.Key;
        if (line.Qty <= 0) Sounds.Play(Cue.Remove);

        // For example, editing "a" into key "b" with Qty 2 while a "b" with Qty 3 already exists
        // gives one "b" with Qty 5. It keeps the fields and position of whichever came first in
        // the list.
        lines = line.Qty <= 0
            ? [.. lines.Where(l => l.Key != from)]
            : [.. lines.Select(l => l.Key == from ? CartEngine.WithQty(line, line.Qty) : l)
                       .GroupBy(l => l.Key)
                       .Select(g => g.Count() == 1
                           ? g.First()
                           : CartEngine.WithQty(g.First(), g.Sum(x => x.Qty)))];

        // The edit sheet is closed only after the cart has been rebuilt.
        Sheet = null;
        Changed();
    }

    [RelayCommand]
    private void Edit(string key)
    {
        var line = lines.FirstOrDefault(l => l.Key == key);
        if (line is not null) Sheet = new LineSheet(this, line);
    }

    [RelayCommand]
    private void Price(string key)
    {
        var line = lines.FirstOrDefault(l => l.Key == key);
        if (line is not null) Sheet = new PriceSheet(this, line);
    }

    [RelayCommand]
    private void Clear()
    {
        // The sound plays only when there was something to clear.
        if (lines.Count > 0) Sounds.Play(Cue.Remove);
        Reset();
    }

    /// <summary>
    /// Returns every sale field to its default. Setting intent to null makes the next payment get a
    /// fresh client reference and receipt number.
    /// </summary>
    private void Reset()
    {
        ClearVoucher();
        ChannelName = ChannelNames.FirstOrDefault();
        lines = [];
        Customer = null;
        Note = "";
        Discount = 0;
        RedeemPoints = 0;
        NeedsApproval = false;
        ServiceWaived = false;
        intent = null;
        // Dining stores start each sale as dine_in; other stores have no order type.
        OrderType = Dining ? "dine_in" : "";
        Changed();
    }

    // ── Hold / Recall ──────────────────────────────

    [RelayCommand]
    private void Hold()
    {
        // An empty cart is never held.
        if (lines.Count == 0) return;
        // The new held order goes at the front, so the list runs newest first. The voucher code is
        // kept only while a voucher is applied.
        held =
        [
            new HeldOrder(Guid.NewGuid().ToString("N"),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                lines, Customer, "", "", OrderType, Note, Discount, RedeemPoints,
                ServiceWaived,
                voucher, voucher is null ? "" : VoucherCode),
            .. held
        ];
        Services.Toasts.Success(L.T("pos.held.saved"));
        Reset();
    }

    public void Recall(HeldOrder order)
    {
        // A non-empty current cart is held first, so recalling swaps carts rather than discarding
        // one. The just-held cart has a new Id, so the filter below keeps it.
        if (lines.Count > 0) Hold();
        held = [.. held.Where(h => h.Id != order.Id)];
        lines = [.. order.Lines];
        Customer = order.Customer;
        OrderType = order.OrderType;
        Note = order.Note;
        Discount = order.Discount;
        RedeemPoints = order.RedeemPoints;
        ServiceWaived = order.ServiceWaived;
        voucher = order.Voucher;
        VoucherCode = order.VoucherCode;
        // The status came from an earlier quote and is blanked until the next quote fills it
        // again.
        VoucherStatus = "";
        Sheet = null;
        Changed();
    }

    public void Drop(HeldOrder order)
    {
        held = [.. held.Where(h => h.Id != order.Id)];
        Changed();
        // The held list stays open showing what remains and closes once nothing is left.
        if (held.Count == 0) Sheet = null;
        else Sheet = new HeldSheet(this, held);
    }

    [RelayCommand]
    private void ShowHeld()
    {
        if (held.Count > 0) Sheet = new HeldSheet(this, held);
    }

    [RelayCommand]
    private void ShowCustomer() => Sheet = new CustomerSheet(this);

    [RelayCommand]
    private void ShowGift() => Sheet = new GiftSheet(this);

    /// <summary>
    /// An empty code issues a new card for the amount and returns Issued true, with the code the
    /// server made. Any other code is topped up and returns the card's balance. method is only sent
    /// for a top-up.
    /// </summary>
    public async Task<(string Id, long Remaining, bool Issued, string Code)> SellGift(string code, long amount, string method)
    {
        if (code.Length == 0)
        {
            var made = await api.Post("/gift-cards", new JsonObject
            {["store_id"] = binding.StoreId, ["amount"] = amount});
            return (made["item"]!["id"]!.GetValue<string>(), 0, true, made["item"]!["code"]!.GetValue<string>());
        }

        var card = await api.Post("/gift-cards/" + Uri.EscapeDataString(code) + "/topup", new JsonObject
        {["amount"] = amount, ["method"] = method});
        return (card["id"]!.GetValue<string>(), (long)card["balance"]!, false, code);
    }

    [RelayCommand]
    private void ShowDiscount() => Sheet = new DiscountSheet(this);

    public void Tender(string method)
    {
        // Rounding depends on whether the tender is cash, so a change of method reprices and a
        // repeat of the same method does nothing.
        if (tenderMethod == method) return;
        tenderMethod = method;
        Reprice();
    }

    // ── Quick actions ──────────────────────────────

    [RelayCommand]
    private void ToggleService()
    {
        ServiceWaived = !ServiceWaived;
        Changed();
    }

    [RelayCommand]
    private void SetOrderType(string value)
    {
        OrderType = value;
        Changed();
    }

    [RelayCommand]
    private async Task CloseSheet()
    {
        // Closing the finished-sale sheet starts the next sale. A pay sheet can refuse to let go,
        // and when Release returns false the sheet stays open.
        if (Sheet is DoneSheet) NewSale();
        if (Sheet is PaySheet pay && !await pay.Release()) return;
        Sheet = null;
    }

    // ── Pay ────────────────────────────────────────

    [RelayCommand]
    private void ShowPay()
    {
        // Payment needs at least one line and a local price. Without an open register the register
        // sheet comes first, and OpenRegister then comes back here.
        if (lines.Count == 0 || Priced.Price is null) return;
        if (!HasRegister) { Sheet = new RegisterSheet(this); return; }
        // Asked before the sale is sent, so the PIN box is there at once.
        NeedsApproval = CartEngine.NeedsManager(session.Current?.Role ?? "", Discount, lines, ServiceWaived);
        Sheet = new PaySheet(this);
    }

    [RelayCommand]
    private void ShowRegister() => Sheet = new RegisterSheet(this);

    [RelayCommand]
    private void ToggleStyle() => Sheet = Sheet is StyleSheet ? null : new StyleSheet(this);

    /// <summary>Opens this till's shift from the sale screen and goes on to payment;
    /// null when it opened, else what to tell the cashier.</summary>
    public async Task<string?> OpenRegister(long opening)
    {
        // A refused open returns the server's message. After a good answer, Register reloads the
        // state, and a register that is still missing reads as a generic error.
        try
        {
            await api.Post("/register/open", new JsonObject
            {
                ["register_code"] = binding.TerminalCode,
                ["store_id"] = binding.StoreId,
                ["opening_balance"] = opening,
                ["terminal_token"] = binding.Token,
            });
        }
        catch (ApiException e)
        {
            return e.Friendly;
        }
        await Register();
        if (!HasRegister) return L.T("pos.err.register");
        Services.Toasts.Success(L.T("cash.opened.done"));
        Sheet = null;
        // A cart that is waiting goes straight on to payment.
        if (lines.Count > 0) ShowPay();
        return null;
    }

    /// <summary>Clears the finished sale away for the next customer.</summary>
    public void NewSale()
    {
        Sheet = null;
        Reset();
        // Restaurants go back to the floor. LoadToday runs without being awaited.
        if (IsRestaurant) Floor();
        _ = LoadToday();
    }

    // One reference per cart: paying the same cart again (a retry after no answer) sends
    // the same client reference and receipt number, so the server books it once.
    private PayIntent Intent()
    {
        // The signature is the plain Body JSON. Any change to lines, discount, customer, tender
        // method and so on yields a new reference and uses up the next sequence number.
        var sig = Body().ToJsonString();
        if (intent is { } same && same.Signature == sig) return same;
        var seq = db.NextSeq(binding.TerminalCode);
        // The date is the UTC time in round-trip "O" format with the invariant culture, so the
        // text does not depend on the machine's locale.
        intent = new PayIntent(sig, Guid.NewGuid().ToString("N"),
            CartEngine.ReceiptRef(Cfg.ReceiptPrefix, binding.TerminalCode, seq, binding.StoreCode),
            DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        Persist();
        return intent;
    }

    /// <summary>Records the sale: posted at once, or queued for the outbox when the server does
    /// not answer, then the receipt. Null when it is recorded, else why not.</summary>
    public async Task<string?> Pay(string kind, long paid, IReadOnlyList<Tender> tenders, string approvalId, string qrisRef)
    {
        // Without a local price there is nothing to record, and the price error is returned.
        if (Priced.Price is not { } price) return PriceError;
        var total = Total;
        // Intent is taken before the payment fields are added, so its signature covers only the
        // cart body.
        var pi = Intent();
        // With no split tenders, one tender of kind for the whole paid amount is sent.
        var payments = tenders.Count > 0 ? tenders : [new Tender(kind, "", paid, "")];
        var body = Body();
        body["client_ref"] = pi.ClientRef;
        body["no_ref"] = pi.NoRef;
        body["date"] = pi.Date;
        body["payment_method"] = kind;
        body["paid"] = paid;
        body["payments"] = new JsonArray([.. payments.Select(t => (JsonNode)new JsonObject
        {
            ["method"] = t.Method, ["amount"] = t.Amount, ["ref"] = t.Ref.Length > 0 ? t.Ref : null,
        })]);
        body["note"] = Note.Length > 0 ? Note : null;
        body["approval_id"] = approvalId.Length > 0 ? approvalId : null;
        body["qris_id"] = qrisRef.Length > 0 ? qrisRef : null;

        var offline = false;
        var sale = new JsonObject();
        try
        {
            // A refusal here is an ApiException, handled by the second catch.
            var reply = await api.Post("/pos/sales", body);
            sale = Json.Obj(reply, "sale");
            if (reply["quota"] is JsonObject quota) NoteQuota(quota);
        }
        catch (ApiException e) when (e.Offline || e.Status is 401 or 408 or 429 or >= 500)
        {
            // No answer is not a refusal: the outbox sends it as is when the link is back.
            db.Enqueue(pi.ClientRef, body);
            Outbox.Refresh();
            if (e.Offline) Online = false;
            offline = true;
        }
        catch (ApiException e)
        {
            // Approval errors raise NeedsApproval so the pay sheet asks for a manager. Serial
            // errors get their own explanation.
            if (e.Code.StartsWith("approval_", StringComparison.Ordinal) || e.Code == "approver_invalid")
            {
                NeedsApproval = true;
                return Approvals.Message(e);
            }
            return e.Code.StartsWith("serial", StringComparison.Ordinal) ? Serials.Explain(e) : e.Friendly;
        }

        // The server's receipt number wins when one is given, else the local one. The change is
        // Max(paid - total, 0): for example, total 47500 and paid 50000 give 2500. The sale id is
        // empty when queued, because sale is still an empty object.
        var receipt = new Receipt(
            binding.TenantName, binding.StoreName, Cfg.Address, Cfg.Phone, "",
            Json.Str(sale, "no_ref") is { Length: > 0 } no ? no : pi.NoRef,
            Fmt.Full(Fmt.Now), Operator, Customer?.Name ?? "", Table?.Name ?? "",
            [.. lines.Select((l, i) => ReceiptLineOf(l, i, price))],
            price.Subtotal, price.DiscountTotal, price.Tax, 0, total, paid, Math.Max(paid - total, 0),
            [.. payments.Select(t => new ReceiptPayment(t.Method, t.Amount))],
            session.Context.Currency, offline, binding.TerminalName,
            OrderType.Length > 0 ? L.T("pos.order." + OrderType) : "", Json.Str(sale, "id"),
            price.ServiceCharge, price.RoundingAdjustment, ServiceLabel, pi.Date, "");
        // The cart is not cleared here; NewSale clears it when the done sheet is closed.
        Sheet = new DoneSheet(this, receipt, offline, payments.Any(t => t.Method == "cash"));
        Devices.ShowDone(receipt);
        return null;
    }

    private ReceiptLine ReceiptLineOf(CartLine l, int i, CartPrice price)
    {
        // The priced unit is used when pricing gave one for this index; otherwise the base unit.
        var unit = i < Priced.Unit.Count ? Priced.Unit[i] : l.BaseUnit;
        var promo = price.Lines[i].PromoDiscount;
        // For example, unit 12500 with Qty 2 gives 25000 before rounding. A line discount of 1000
        // and a promo of 500 then give an amount of 23500 and a shown discount of 1500.
        return new ReceiptLine(l.Name, l.Qty, l.UnitName, unit, Pricing.GoRound(unit * l.Qty) - l.Discount - promo,
            l.Discount + promo, l.Note, [.. l.Chosen.Select(p => new ReceiptMod(p.Name, p.Price))],
            l.UnitName.Length > 0, l.Serials);
    }

    // ── Approval and QRIS ──────────────────────────

    private JsonObject ApprovalPayload() => new()
    {
        ["summary"] = binding.TerminalCode + " · " + TotalText,
        ["sale"] = Body(),
    };

    /// <summary>Asks a manager to approve this sale from their own device.</summary>
    public async Task<(string? Id, string? Error)> RequestApproval()
    {
        // Returns the new approval's id, or the approval error message when the request fails.
        try
        {
            var response = await api.Post("/pos/approvals", new JsonObject
            {
                ["kind"] = "discount",
                ["amount"] = Priced.Price?.DiscountTotal ?? 0,
                ["store_id"] = binding.StoreId,
                ["payload"] = ApprovalPayload(),
            });
            return (Json.Str(Json.Obj(response, "approval"), "id"), null);
        }
        catch (ApiException e) { return (null, Approvals.Message(e)); }
    }

    /// <summary>pending, approved, rejected or expired; no answer reads as still pending.</summary>
    public async Task<string> ApprovalStatus(string id)
    {
        // An offline error reads as pending so polling goes on; any other error ends it as
        // expired.
        try { return Json.Str(Json.Obj(await api.Get("/pos/approvals/" + Uri.EscapeDataString(id)), "approval"), "status"); }
        catch (ApiException e) { return e.Offline ? "pending" : "expired"; }
    }

    /// <summary>A manager's PIN typed at this till, exchanged for an approval of this sale.</summary>
    public async Task<(string? Id, string? Error)> ExchangePin(string pin)
    {
        try
        {
            // Uses the same kind, discount amount and sale payload as RequestApproval.
            return (await Approvals.ExchangePin(api, "discount", Priced.Price?.DiscountTotal ?? 0,
                binding.StoreId, pin, ApprovalPayload()), null);
        }
        catch (ApiException e) { return (null, Approvals.Message(e)); }
    }

    /// <summary>A QRIS code for the total, tied to this sale's client reference.
    /// Error "qris_unavailable" when the store takes no QRIS.</summary>
    public async Task<(string? Id, string Text, string Image, string? Error)> CreateQris()
    {
        try
        {
            // The client reference comes from Intent, so the code is tied to the same reference
            // Pay will send as long as the cart does not change.
            var qris = Json.Obj(await api.Post("/pos/qris", new JsonObject
            {
                ["store_id"] = binding.StoreId,
                ["amount"] = Total,
                ["client_ref"] = Intent().ClientRef,
            }), "qris");
            return (Json.Str(qris, "id"), Json.Str(qris, "qr_string"), Json.Str(qris, "image_url"), null);
        }
        catch (ApiException e)
        {
            // qris_unavailable is returned as the raw code so the caller can match it; other
            // errors come back as readable messages.
            return (null, "", "", e.Code == "qris_unavailable" ? e.Code : e.Friendly);
        }
    }

    /// <summary>pending, paid, expired or failed; no answer reads as still pending.</summary>
    public async Task<string> QrisStatus(string id)
    {
        // An offline error reads as pending; any other error reads as failed.
        try { return Json.Str(Json.Obj(await api.Get("/pos/qris/" + Uri.EscapeDataString(id)), "qris"), "status"); }
        catch (ApiException e) { return e.Offline ? "pending" : "failed"; }
    }

    /// <summary>Withdraws the code; true when it turns out to be paid already.</summary>
    public async Task<bool> CancelQris(string id)
    {
        try
        {
            // Any error is taken as not paid.
            return Json.Str(Json.Obj(await api.Post("/pos/qris/" + Uri.EscapeDataString(id) + "/cancel"), "qris"), "status") == "paid";
        }
        catch (ApiException) { return false; }
    }

    public void SetCustomer(CustomerRow? row)
    {
        Customer = row;
        // Points to redeem belong to the previous customer, so they are reset.
        RedeemPoints = 0;
        Sheet = null;
        Changed();
    }

    public void SetDiscount(long minor, long points)
    {
        // Without discount rights the discount is zero. Points are clamped to what the customer
        // holds: for example, 500 asked against 300 held gives 300, and no customer gives 0.
        Discount = CanDiscount ? minor : 0;
        RedeemPoints = Math.Clamp(points, 0, Customer?.Points ?? 0);
        // ShowPay works the approval need out again from the new discount.
        NeedsApproval = false;
        Sheet = null;
        Changed();
    }

    private void Changed()
    {
        // The order matters: prices are worked out first, then the cart is persisted, then the
        // bound views are notified.
        Reprice();
        Persist();
        OnPropertyChanged(nameof(Empty));
        OnPropertyChanged(nameof(Dirty));
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(VoucherOn));
        OnPropertyChanged(nameof(CustomerName));
        OnPropertyChanged(nameof(HasHeld));
        OnPropertyChanged(nameof(HeldCount));
        OnPropertyChanged(nameof(HeldLabel));
        OnPropertyChanged(nameof(DineIn));
        OnPropertyChanged(nameof(TakeAway));
        OnPropertyChanged(nameof(OrderTitle));
        OnPropertyChanged(nameof(HasUnsent));
        OnPropertyChanged(nameof(CustomerHint));
        OnPropertyChanged(nameof(Savings));
        OnPropertyChanged(nameof(ItemsText));
    }

    private void Reprice()
    {
        // Without a catalog the price is null, which blocks ShowPay and Pay. Points are turned
        // into money with the catalog's redeem value, and rounding applies only for cash.
        Priced = Catalog is null
            ? new Priced([], [], null)
            : CartEngine.PriceLines(
                Catalog,
                lines,
                Discount,
                RedeemPoints * Catalog.Loyalty.RedeemValue,
                zone,
                Service: Catalog.Cashier.Service(OrderType, ServiceWaived, Catalog.Tax),
                Rounding: Catalog.Cashier.Rounding(tenderMethod == "cash"),
                Voucher: voucher,
                PriceGroupId: Customer?.PriceGroupId);

        // Rows are rebuilt from scratch on every reprice, one per line in cart order.
        Rows.Clear();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var unit = i < Priced.Unit.Count ? Priced.Unit[i] : line.BaseUnit;
            var linePrice = Priced.Price?.Lines[i];
            var gross = Pricing.GoRound(unit * line.Qty);
            // With no line price, the net equals the gross and no discount is shown. The
            // struck-through gross appears only when the net differs.
            var net = linePrice is null ? gross : gross - line.Discount - linePrice.PromoDiscount;

            // Quantities show up to three decimals, so 1.25 shows as "1.25" and 2 as "2". The
            // detail parts are joined with " · " and empty ones are skipped. Mods are hidden when
            // picks exist, since the chosen items are listed separately.
            Rows.Add(new CartRow(
                line,
                Fmt.Money(unit),
                Fmt.Money(net),
                net != gross ? Fmt.Money(gross) : "",
                string.Concat(line.Qty.ToString("0.###", Fmt.Culture), line.UnitName.Length > 0 ? " " + line.UnitName : ""),
                string.Join(" · ", new[]
                {
                    line.Picks is { Count: > 0 } ? "" : line.Mods,
                    line.Note,
                    line.BatchNo.Length > 0 ? L.T("pos.batch", line.BatchNo, line.BatchExpires) : "",
                    line.Wholesale ? L.T("pos.wholesale") : "",
                }.Where(d => d.Length > 0)),
                linePrice?.PromoName ?? "",
                i < Priced.Tier.Count && Priced.Tier[i],
                IsRestaurant,
                i + 1,
                [..line.Chosen.Select(p => p.Price > 0 ? "+ " + p.Name + " · " + Fmt.Money(p.Price) : "+ " + p.Name)],
                SerialText(line),
                SerialLoose(line)));
        }

        // The earlier server total no longer matches the cart. A new quote is timed only when
        // online, with an open register, lines and a local price.
        QuoteTotal = null;
        quoteTimer.Stop();
        if (Online && HasRegister && lines.Count > 0 && Priced.Price is not null)
            quoteTimer.Start();

        foreach (var name in (string[])["Total", "TotalText", "SubtotalText", "TaxText", "DiscountText",
                     "HasDiscount", "HasTax", "ServiceText", "HasService", "ServiceLabel", "CanWaiveService",
                     "WaiveText", "RoundingText", "HasRounding",
                     "PromoName", "HasPromo", "PriceError", "Mismatch"])
            OnPropertyChanged(name);
        // The paid sale's thank-you stays on the customer's screens until the next sale has a line.
        if (Sheet is not DoneSheet && (lines.Count > 0 || !Devices.Screen.Thanks)) Devices.ShowCart(this);
    }

    // ── Body & quote ───────────────────────────────

    public JsonObject Body() => new()
    {
        ["register_code"] = binding.TerminalCode,
        ["register_session_id"] = RegisterId.Length > 0 ? RegisterId : null,
        ["store_id"] = binding.StoreId,
        ["customer_id"] = Customer?.Id,
        ["kind"] = "pos",
        ["items"] = new JsonArray([.. lines.Select(l => (JsonNode)CartWire.Item(l))]),
        ["discount"] = Discount,
        ["redeem_points"] = RedeemPoints > 0 ? RedeemPoints : null,
        ["shipping"] = 0,
        ["order_type"] = OrderType.Length > 0 ? OrderType : null,
        ["service_waived"] = ServiceWaived ? true : null,
        ["payment_method"] = tenderMethod,
        ["voucher_code"] = voucher is null ? null : VoucherCode,
        ["channel_id"] = Online && ChannelId.Length > 0 ? ChannelId : null,
        ["table_id"] = Table?.Id,
        ["table_order_version"] = Table != null && tableVersion != 0 ? tableVersion : null,
    };

    /// <summary>
    /// The signature is stored before the await. A reply is dropped if another quote started since
    /// then or if the cart has changed.
    /// </summary>
    private async Task Quote()
    {
        quoteTimer.Stop();
        var body = Body();
        var sig = body.ToJsonString();
        quoteSig = sig;

        try
        {
            // The terminal token goes on a copy, so it never enters the signature.
            var request = body.DeepClone().AsObject();
            request["terminal_token"] = binding.Token;
            var data = await api.Post("/pos/quote", request);
            var invoice = Json.Obj(data, "quote");
            if (quoteSig != sig || Body().ToJsonString() != sig) return;

            QuoteTotal = Json.Long(invoice, "total");
            var reason = Json.Str(Json.Obj(data, "voucher"), "reason");
            // No voucher gives no status. An empty reason means the voucher was applied; any other
            // reason picks a localized message.
            VoucherStatus = voucher is null ? ""
                : reason.Length == 0 ? L.T("pos.voucher.applied", voucher.Name)
                : L.T("pos.voucher.reason." + reason);
        }
        catch (ApiException e)
        {
            // On failure no server total is shown.
            if (e.Offline) Online = false;
            QuoteTotal = null;
        }
    }

    private async Task LoadChannels()
    {
        // The lists are cleared first, so a failed load leaves no channels.
        ChannelNames.Clear();
        channelIds.Clear();
        try
        {
            var data = await api.Get("/pos/channels?store_id=" + Uri.EscapeDataString(binding.StoreId));
            // The "none" entry, with an empty id, is added only when the server lists at least one
            // channel. A repeated name keeps the later id.
            if (data["items"] is JsonArray items && items.Count > 0)
            {
                var none = L.T("pos.channel.none");
                ChannelNames.Add(none);
                channelIds[none] = "";
                foreach (var c in items.OfType<JsonObject>())
                {
                    ChannelNames.Add(Json.Str(c, "name"));
                    channelIds[Json.Str(c, "name")] = Json.Str(c, "id");
                }
            }
        }
        catch (ApiException e) { if (e.Offline) Online = false; }
        // Falls back to null when there are no channels.
        ChannelName = ChannelNames.FirstOrDefault();
        OnPropertyChanged(nameof(HasChannels));
    }

    public bool VoucherOn => Online && (Catalog?.VouchersOn ?? false);

    private void ClearVoucher() { voucher = null; VoucherCode = ""; VoucherStatus = ""; }

    public async Task<string> ApplyVoucher(string code)
    {
        // Codes are trimmed and upper-cased, and an empty code returns without a lookup.
        code = code.Trim().ToUpperInvariant();
        if (code.Length == 0) return "";

        try
        {
            // The customer id is sent only when a customer is set.
            var data = await api.Get("/pos/vouchers/" + Uri.EscapeDataString(code)
                                     + "?store_id=" + Uri.EscapeDataString(binding.StoreId)
                                     + (Customer is null ? "" : "&customer_id=" + Uri.EscapeDataString(Customer.Id)));
            voucher = Json.Obj(data, "promotion").Deserialize<Promo>(Wire.Options);
            VoucherCode = code;
            Changed();
            return "";
        }
        catch (ApiException e)
        {
            // The "voucher_" prefix is cut off, so "voucher_expired" becomes the "expired" reason.
            // Any other code reads as not_found. A failure leaves the current voucher in place.
            return L.T("pos.voucher.reason." + (e.Code.StartsWith("voucher_", StringComparison.Ordinal) ? e.Code[8..] : "not_found"));
        }
    }

    public async Task<(long Balance, string Name, string Error)> LookupGift(string code)
    {
        try
        {
            // The code is normalized the same way as a voucher code. Any API error reads as not
            // found with a zero balance.
            var data = await api.Get("/gift-cards/" + Uri.EscapeDataString(code.Trim().ToUpperInvariant()));
            return ((long)data["balance"]!, Json.Str(data, "recipient_name"), "");
        }
        catch (ApiException)
        {
            return (0, "", L.T("pos.gift.not_found"));
        }
    }

    public void RemoveVoucher()
    {
        // Changed runs after clearing so the prices drop the voucher.
        ClearVoucher();
        Changed();
    }
}
