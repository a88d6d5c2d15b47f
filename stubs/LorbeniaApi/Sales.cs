using System.Text;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Api;

/// <summary>What happens to a sale after the till booked it, and the register's drawer: voids, refunds and item
/// returns (stock and serials come back, the money leaves a drawer), settling what is owed, receipts sent again,
/// the invoice PDF, cash paid in and out, the X and Z reports and closing the shift.</summary>
public sealed partial class State
{
    /// <summary>Each void, refund and item return: what it took back and which drawer paid it out.</summary>
    public List<Refund> Refunds { get; set; } = [];
    /// <summary>Payments taken later against a sale that was not fully paid.</summary>
    public List<JsonObject> Settlements { get; set; } = [];
    /// <summary>Cash paid into or out of a drawer by hand: in, out and petty.</summary>
    public List<JsonObject> CashMoves { get; set; } = [];
    /// <summary>What the cashier counted when a shift closed, by session id.</summary>
    public Dictionary<string, JsonObject> Closings { get; set; } = [];
    /// <summary>Receipts sent to a customer by e-mail or WhatsApp.</summary>
    public List<JsonObject> SentReceipts { get; set; } = [];

    public string NameOf(string userId) => Users.FirstOrDefault(u => u.Id == userId)?.Name ?? "";

    /// <summary>A sale's lines, each with the id a return names it by.</summary>
    public static List<JsonObject> Lines(Sale s)
    {
        for (var i = 0; i < s.Items.Count; i++)
            if (s.Items[i].Str("id").Length == 0) s.Items[i]["id"] = $"{s.Id}-{i + 1}";
        return s.Items;
    }

    /// <summary>The money the shop still holds for a sale: paid less change, refunds and what returns cleared.</summary>
    public long Kept(Sale s) => s.Paid - s.Change - Refunds.Where(r => r.SaleId == s.Id).Sum(r => r.Amount + r.DueCleared);

    /// <summary>The cash part of what a sale paid and was not yet given back.</summary>
    public long CashHeld(Sale s) =>
        s.Payments.Where(p => p.Str("method") == "cash").Sum(p => p.Long("amount"))
        + Settlements.Where(p => p.Str("sale_id") == s.Id && p.Str("method") == "cash").Sum(p => p.Long("amount"))
        - Refunds.Where(r => r.SaleId == s.Id).Sum(r => r.Cash);

    public RegisterSession? OpenSession(string store, string userId) =>
        Registers.FirstOrDefault(r => r.ClosedAt is null && r.StoreId == store && r.UserId == userId);

    /// <summary>The drawer of one shift, computed from its sales, settlements, movements and the cash refunds it paid.</summary>
    public Drawer DrawerOf(RegisterSession s)
    {
        var sales = Sales.Where(x => x.RegisterSessionId == s.Id).ToList();
        var cash = sales.SelectMany(x => x.Payments).Where(p => p.Str("method") == "cash").Sum(p => p.Long("amount"));
        var change = sales.Sum(x => x.Change);
        long Moved(string kind) => CashMoves.Where(m => m.Str("session_id") == s.Id && m.Str("kind") == kind).Sum(m => m.Long("amount"));
        var settled = Settlements.Where(p => p.Str("session_id") == s.Id && p.Str("method") == "cash").Sum(p => p.Long("amount"));
        var refunded = Refunds.Where(r => r.DrawerId == s.Id).Sum(r => r.Cash);
        return new(cash + change, change, settled, Moved("in"), Moved("out"), Moved("petty"), refunded,
            s.OpeningBalance + cash + settled + Moved("in") - Moved("out") - Moved("petty") - refunded);
    }

    /// <summary>The shift of this register closed today (the store's day), which makes opening again overtime.</summary>
    public RegisterSession? ClosedToday(string register, string store)
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById(Tenant.Timezone);
        var today = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).Date;
        return Registers.Where(r => r.RegisterCode == register && r.StoreId == store && r.ClosedAt is { } at
            && TimeZoneInfo.ConvertTime(at, zone).Date == today).MaxBy(r => r.ClosedAt);
    }

    /// <summary>How a role may do a guarded act: allow, request (a manager approves) or deny.</summary>
    public string Mode(Login login, string key) =>
        login.Role == "owner" ? "allow" : Roles.GetValueOrDefault(login.Role)?.Grants.GetValueOrDefault(key)?.ToString() switch
        {
            "true" => "allow", "request" => "request", _ => "deny",
        };

    /// <summary>The approval a request-mode act needs, unspent and approved; the refusal otherwise.</summary>
    public (Approval? Approval, IResult? Refused) Approved(Login login, string key, string kind, string id, bool always = false)
    {
        var mode = Mode(login, key);
        if (mode == "allow" && !always) return (null, null);
        if (mode == "deny") return (null, Api.Error(403, "forbidden", "Your role may not do this."));
        if (id.Length == 0 || Approvals.FirstOrDefault(a => a.Id == id && a.Kind == kind) is not { } a)
            return (null, Api.Error(403, "approval_required", "A manager must approve this."));
        if (a.Status == "pending" && DateTimeOffset.UtcNow - a.CreatedAt > TimeSpan.FromMinutes(5)) a.Status = "expired";
        if (a.Used) return (null, Api.Error(403, "approval_used", "This approval was already used."));
        return a.Status == "approved" ? (a, null) : (null, Api.Error(403, "approval_" + a.Status, "The approval is " + a.Status + "."));
    }

    /// <summary>The drawer cash moves through: the cashier's own open shift when it holds enough (or any, for cash
    /// coming in), else the one named in the body, or none when the body says the cash is outside any drawer.</summary>
    public (string Session, IResult? Refused) CashSource(Login login, string store, JsonObject body, long amount, bool paysOut)
    {
        if (amount <= 0) return ("", null);
        if (body.Bool("cash_outside")) return ("", null);
        if (body.Str("cash_session_id") is { Length: > 0 } chosen && Registers.Any(r => r.Id == chosen && r.ClosedAt is null)) return (chosen, null);
        if (OpenSession(store, login.UserId) is { } own && (!paysOut || DrawerOf(own).Expected >= amount)) return (own.Id, null);
        return ("", Api.Error(409, "cash_source_required", "Choose where the cash comes from."));
    }
}

public sealed record Drawer(long Tendered, long Change, long Settled, long Added, long Removed, long Petty, long Refunded, long Expected);

public sealed class Refund
{
    public string Id { get; set; } = "";
    public string SaleId { get; set; } = "";
    /// <summary>void, refund or return.</summary>
    public string Kind { get; set; } = "";
    public string NoRef { get; set; } = "";
    public string Reason { get; set; } = "";
    public string UserId { get; set; } = "";
    /// <summary>The shift it was done in, and the drawer its cash left (empty when none did).</summary>
    public string SessionId { get; set; } = "";
    public string DrawerId { get; set; } = "";
    /// <summary>The value taken back, what was paid back, its cash part, and what of an unpaid balance it cleared.</summary>
    public long Total { get; set; }
    public long Amount { get; set; }
    public long Cash { get; set; }
    public long DueCleared { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public JsonObject Doc { get; set; } = [];
}

public static class SalesEndpoints
{
    public static void MapSales(this WebApplication app, State state)
    {
        void On(string method, string path, Func<HttpContext, Login, JsonObject, IResult> handle) =>
            app.MapMethods(path, [method], async (HttpContext http) =>
            {
                var body = http.Request.ContentLength is > 0 ? await http.Request.ReadFromJsonAsync<JsonObject>() ?? [] : [];
                lock (state.Gate)
                    return AuthEndpoints.Who(state, http, out var login) ?? handle(http, login, body);
            });
        string Q(HttpContext http, string key) => http.Request.Query[key].ToString();
        Sale? SaleOf(HttpContext http) => state.Sales.FirstOrDefault(s => s.Id == http.Request.RouteValues["id"]?.ToString());
        IResult Missing() => Api.Error(404, "sale_not_found", "No such sale.");

        On("GET", "/sales/{id}", (http, _, _) => SaleOf(http) is not { } s ? Missing() : Results.Ok(new
        {
            sale = new
            {
                s.Id, s.NoRef, s.CreatedAt, s.Status, kind = "pos", cashier_name = state.NameOf(s.CashierId),
                customer_name = state.Customers.FirstOrDefault(c => c.Id == s.CustomerId)?.Name ?? "",
                store_name = state.StoreOf(s.StoreId).Name, s.Note, s.OrderType, s.Subtotal, s.Discount, promo_discount = 0, s.Tax,
                shipping = 0, s.ServiceCharge, rounding_adjustment = s.Rounding, s.Total, s.Paid, s.Change, s.PaymentMethod,
                einvoice_url = "", items = State.Lines(s), s.Payments,
            },
        }));

        // Void (the sale never stands) and refund (all the money back): what is left of it comes back to stock.
        foreach (var kind in new[] { "void", "refund" })
            On("POST", "/sales/{id}/" + kind, (http, login, body) =>
            {
                if (SaleOf(http) is not { } s) return Missing();
                if (kind == "void" ? s.Status != "completed" : s.Status is not ("completed" or "partially_refunded"))
                    return Api.Error(409, "sale_" + s.Status, "This sale cannot be reversed now.");
                var amount = Math.Max(0, state.Kept(s));
                var cash = Math.Min(amount, Math.Max(0, state.CashHeld(s)));
                var (approval, refused) = state.Approved(login, "pos." + kind, kind, body.Str("approval_id"));
                if (refused is not null) return refused;
                var (drawer, short_) = state.CashSource(login, s.StoreId, body, cash, true);
                if (short_ is not null) return short_;
                if (approval is not null) approval.Used = true;
                foreach (var l in State.Lines(s)) Back(s, l, l.Num("qty") - l.Num("returned_qty"), Held(l));
                s.Status = kind == "void" ? "void" : "refunded";
                state.Refunds.Add(new Refund
                {
                    Id = Guid.NewGuid().ToString("N"), SaleId = s.Id, Kind = kind, Reason = body.Str("reason"), UserId = login.UserId,
                    SessionId = state.OpenSession(s.StoreId, login.UserId)?.Id ?? drawer, DrawerId = drawer,
                    Total = amount, Amount = amount, Cash = cash, CreatedAt = DateTimeOffset.UtcNow,
                });
                state.Changed(s.StoreId, "sales", "stock", "register");
                return Results.Ok(new { });
            });

        On("GET", "/sales/{id}/returns", (http, _, _) => SaleOf(http) is not { } s ? Missing() : Results.Ok(new
        {
            returnable = s.Status is "completed" or "partially_refunded",
            items = State.Lines(s).Select(l => new { sale_item_id = l.Str("id"), name = l.Str("name"), qty = l.Num("qty"), remaining_qty = l.Num("qty") - l.Num("returned_qty") }),
            returns = state.Refunds.Where(r => r.SaleId == s.Id && r.Kind == "return").Select(r => new { r.NoRef, r.Total, r.CreatedAt }),
        }));

        // An item return: the lines' share of the sale's total, first clearing what was still owed, the rest paid back.
        On("POST", "/sales/{id}/returns", (http, login, body) =>
        {
            if (SaleOf(http) is not { } s) return Missing();
            if (s.Status is not ("completed" or "partially_refunded")) return Api.Error(409, "sale_" + s.Status, "This sale cannot take returns.");
            var lines = State.Lines(s);
            var picked = new List<(JsonObject Line, double Qty, List<string> Serials)>();
            foreach (var item in body.List("items"))
            {
                var line = lines.FirstOrDefault(l => l.Str("id") == item.Str("sale_item_id"));
                var qty = item.Num("qty");
                var serials = Lorbenia.Core.Pos.Serials.Read(item, "serials").ToList();
                if (line is null || qty <= 0 || qty > line.Num("qty") - line.Num("returned_qty") + 1e-9)
                    return Api.Error(422, "return_qty", "More than is left to return.");
                if (Held(line).Count > 0 && (serials.Count != (int)Math.Round(qty) || serials.Except(Held(line)).Any()))
                    return Api.Error(422, "serial_required", "Name each returned piece by its serial number.");
                picked.Add((line, qty, serials));
            }
            if (picked.Count == 0) return Api.Error(422, "return_empty", "Nothing to return.");

            var (value, due, status) = Value(s, picked.Select(p => (p.Line, p.Qty)).ToList());
            var refund = value - due;
            if (body.Bool("preview")) return Results.Ok(new { refund_amount = refund, due_cleared = due, sale_status = status });

            var cash = Math.Min(refund, Math.Max(0, state.CashHeld(s)));
            var (approval, refused) = state.Approved(login, "pos.refund", "refund", body.Str("approval_id"));
            if (refused is not null) return refused;
            var (drawer, short_) = state.CashSource(login, s.StoreId, body, cash, true);
            if (short_ is not null) return short_;
            if (approval is not null) approval.Used = true;

            var sum = lines.Sum(l => l.Long("total"));
            var items = picked.Select(p => new JsonObject
            {
                ["name"] = p.Line.Str("name"), ["qty"] = p.Qty, ["total"] = Share(p.Line, p.Qty),
                ["serials"] = new JsonArray([.. p.Serials.Select(n => (JsonNode)n)]),
            }).ToList();
            foreach (var p in picked) Back(s, p.Line, p.Qty, p.Serials);
            var subtotal = items.Sum(i => i.Long("total"));
            long Part(long whole) => sum == 0 ? 0 : (long)Math.Round((double)whole * subtotal / sum / 100) * 100;
            var no = $"R{state.Refunds.Count(r => r.Kind == "return") + 1:00000}";
            var doc = new JsonObject
            {
                ["no_ref"] = no, ["reason"] = body.Str("reason"), ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
                ["items"] = new JsonArray([.. items]), ["discount"] = Part(s.Discount), ["tax"] = Part(s.Tax),
                ["shipping"] = 0, ["service_charge"] = Part(s.ServiceCharge),
                // Each figure is the lines' share of the sale's own; the subtotal (without the tax, as the sale's) is what they leave.
                ["rounding_adjustment"] = Part(s.Rounding), ["subtotal"] = value + Part(s.Discount) - Part(s.Tax) - Part(s.ServiceCharge) - Part(s.Rounding),
                ["total"] = value, ["due_cleared"] = due, ["refund_method"] = s.PaymentMethod,
            };
            state.Refunds.Add(new Refund
            {
                Id = Guid.NewGuid().ToString("N"), SaleId = s.Id, Kind = "return", NoRef = no, Reason = body.Str("reason"), UserId = login.UserId,
                SessionId = state.OpenSession(s.StoreId, login.UserId)?.Id ?? drawer, DrawerId = drawer,
                Total = value, Amount = refund, Cash = cash, DueCleared = due, CreatedAt = DateTimeOffset.UtcNow, Doc = doc,
            });
            s.Status = status;
            s.Paid += due;
            state.Changed(s.StoreId, "sales", "stock", "register");
            return Results.Ok(new { @return = doc, refund_amount = refund });
        });

        On("GET", "/sales/{id}/payments", (http, _, _) => SaleOf(http) is not { } s ? Missing() : Results.Ok(new
        {
            payments = state.Settlements.Where(p => p.Str("sale_id") == s.Id),
        }));
        On("POST", "/sales/{id}/payments", (http, login, body) =>
        {
            if (SaleOf(http) is not { } s) return Missing();
            if (state.Settlements.Any(p => p.Str("client_ref") == body.Str("client_ref") && body.Str("client_ref").Length > 0)) return Results.Ok(new { });
            var amount = body.Long("amount");
            var due = s.Total - s.Paid + s.Change;
            if (amount <= 0 || amount > due) return Api.Error(422, "amount_invalid", "Pay no more than what is owed.");
            var (drawer, refused) = body.Str("method") == "cash" ? state.CashSource(login, s.StoreId, body, amount, false) : ("", null);
            if (refused is not null) return refused;
            s.Paid += amount;
            state.Settlements.Add(new JsonObject
            {
                ["sale_id"] = s.Id, ["paid_at"] = DateTimeOffset.UtcNow.ToString("O"), ["method"] = body.Str("method"), ["amount"] = amount,
                ["note"] = body.Str("note"), ["client_ref"] = body.Str("client_ref"), ["session_id"] = drawer, ["user_id"] = login.UserId,
            });
            state.Changed(s.StoreId, "sales", "register");
            return Results.Ok(new { });
        });

        // A receipt sent again: WhatsApp answers the chat link to open, e-mail is sent to the customer.
        On("POST", "/sales/{id}/receipt/{channel}", (http, _, _) =>
        {
            if (SaleOf(http) is not { } s) return Missing();
            var channel = http.Request.RouteValues["channel"]?.ToString();
            if (channel is not ("whatsapp" or "email")) return Api.Error(404, "not_found");
            var customer = state.Customers.FirstOrDefault(c => c.Id == s.CustomerId);
            state.SentReceipts.Add(new JsonObject { ["sale_id"] = s.Id, ["channel"] = channel, ["to"] = customer?.Phone ?? "" });
            if (channel == "email") return Results.Ok(new { });
            var phone = new string((customer?.Phone ?? "").Where(char.IsDigit).ToArray());
            if (phone.StartsWith('0')) phone = "62" + phone[1..];
            var text = Uri.EscapeDataString($"{state.Tenant.Name} · {s.NoRef} · Rp {s.Total / 100:N0}");
            return Results.Ok(new { url = $"https://wa.me/{phone}?text={text}" });
        });

        On("GET", "/sales/{id}/invoice/pdf", (http, _, _) => SaleOf(http) is not { } s ? Missing()
            : Results.File(Pdf([
                state.Tenant.Name, state.StoreOf(s.StoreId).Name, "INVOICE " + s.NoRef, s.CreatedAt.ToString("yyyy-MM-dd HH:mm"), "",
                .. State.Lines(s).Select(l => $"{l.Num("qty")} x {l.Str("name")}   {l.Long("total") / 100:N0}"), "",
                $"Subtotal {s.Subtotal / 100:N0}", $"Tax {s.Tax / 100:N0}", $"Total {s.Total / 100:N0}", $"Paid {s.Paid / 100:N0}",
            ]), "application/pdf", s.NoRef + ".pdf"));

        // The register: its shift, the drawer's movements, the X (so far) and Z (closing) reports, and closing.
        On("GET", "/register/current", (http, login, _) =>
        {
            string register = Q(http, "register"), store = Q(http, "store");
            var open = state.Registers.FirstOrDefault(r => r.ClosedAt is null && r.RegisterCode == register && r.StoreId == store);
            if (open is not null && open.UserId != login.UserId)
                return Api.Error(409, "register_in_use", "Another cashier has this register open.");
            var sales = state.Sales.Where(s => open is not null && s.RegisterSessionId == open.Id && s.Status != "void").ToList();
            var d = open is null ? null : state.DrawerOf(open);
            var closed = open is null ? state.ClosedToday(register, store) : null;
            return Results.Ok(new
            {
                session = open is null ? null : new { open.Id, open.OpenedAt },
                summary = new
                {
                    opening_balance = open?.OpeningBalance ?? 0, expected = d?.Expected ?? 0, total = sales.Sum(s => s.Total), transactions = sales.Count,
                    cash_in = d?.Tendered ?? 0, cash_out = (d?.Change ?? 0) + (d?.Refunded ?? 0), cash_added = d?.Added ?? 0,
                    cash_removed = d?.Removed ?? 0, petty_cash = d?.Petty ?? 0, settled_cash = d?.Settled ?? 0,
                },
                overtime_required = closed is not null,
                closed_session = closed is null ? null : new { closed.Id },
            });
        });
        On("GET", "/register/cash", (http, login, _) =>
        {
            var open = state.OpenSession(Q(http, "store"), login.UserId);
            return Results.Ok(new
            {
                movements = state.CashMoves.Where(m => open is not null && m.Str("session_id") == open.Id).Reverse()
                    .Select(m => new { kind = m.Str("kind"), amount = m.Long("amount"), note = m.Str("note"), user_name = state.NameOf(m.Str("user_id")), created_at = m.Str("created_at") }),
            });
        });
        On("POST", "/register/cash", (_, login, body) =>
        {
            if (state.Registers.FirstOrDefault(r => r.Id == body.Str("session_id") && r.ClosedAt is null) is not { } open)
                return Api.Error(409, "no_open_session", "Open the register first.");
            if (body.Str("kind") is not ("in" or "out" or "petty") || body.Long("amount") <= 0) return Api.Error(422, "amount_invalid");
            if (state.CashMoves.Any(m => m.Str("client_ref") == body.Str("client_ref"))) return Results.Ok(new { });
            if (body.Str("kind") != "in" && state.DrawerOf(open).Expected < body.Long("amount"))
                return Api.Error(409, "cash_insufficient", "The drawer does not hold that much cash.");
            state.CashMoves.Add(new JsonObject
            {
                ["session_id"] = open.Id, ["kind"] = body.Str("kind"), ["amount"] = body.Long("amount"), ["note"] = body.Str("note"),
                ["client_ref"] = body.Str("client_ref"), ["user_id"] = login.UserId, ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
            });
            state.Changed(open.StoreId, "register");
            return Results.Ok(new { });
        });
        On("GET", "/register/report", (http, login, _) =>
        {
            string register = Q(http, "register"), store = Q(http, "store"), kind = Q(http, "kind") == "z" ? "z" : "x";
            var s = state.Registers.FirstOrDefault(r => r.ClosedAt is null && r.RegisterCode == register && r.StoreId == store)
                ?? (kind == "z" ? state.Registers.Where(r => r.RegisterCode == register && r.StoreId == store && r.ClosedAt is not null).MaxBy(r => r.ClosedAt) : null);
            if (s is null) return Api.Error(404, "no_session", "No shift to report.");
            var sales = state.Sales.Where(x => x.RegisterSessionId == s.Id && x.Status != "void").ToList();
            var d = state.DrawerOf(s);
            var back = state.Refunds.Where(r => r.SessionId == s.Id).ToList();
            var closing = state.Closings.GetValueOrDefault(s.Id);
            var cash = new JsonObject
            {
                ["tendered"] = d.Tendered, ["change"] = d.Change, ["settled"] = d.Settled, ["added"] = d.Added, ["removed"] = d.Removed + d.Refunded,
                ["petty"] = d.Petty, ["expected"] = d.Expected,
            };
            if (closing is not null)
            {
                cash["counted"] = closing.Long("counted");
                cash["difference"] = closing.Long("counted") - d.Expected;
            }
            return Results.Ok(new
            {
                kind,
                session = new { cashier_name = state.NameOf(s.UserId), s.OpenedAt, s.ClosedAt, s.RegisterCode },
                sales = new
                {
                    count = sales.Count, subtotal = sales.Sum(x => x.Subtotal), discount = sales.Sum(x => x.Discount), tax = sales.Sum(x => x.Tax),
                    service_charge = sales.Sum(x => x.ServiceCharge), rounding_adjustment = sales.Sum(x => x.Rounding), total = sales.Sum(x => x.Total),
                },
                payments = sales.SelectMany(x => x.Payments.Select(p => (x.Id, Method: p.Str("method"), Amount: p.Long("amount"))))
                    .GroupBy(p => p.Method).Select(g => new { method = g.Key, count = g.Select(p => p.Id).Distinct().Count(), amount = g.Sum(p => p.Amount) }),
                refunds = new { count = back.Count(r => r.Kind != "void"), total = back.Where(r => r.Kind != "void").Sum(r => r.Amount) },
                voids = new { count = back.Count(r => r.Kind == "void"), total = back.Where(r => r.Kind == "void").Sum(r => r.Amount) },
                opening_balance = s.OpeningBalance,
                cash,
            });
        });
        On("POST", "/register/close", (_, login, body) =>
        {
            if (state.Registers.FirstOrDefault(r => r.Id == body.Str("session_id") && r.ClosedAt is null) is not { } open)
                return Api.Error(409, "no_open_session", "This shift is not open.");
            if (open.UserId != login.UserId && state.Mode(login, "pos.void") != "allow") return Api.Error(403, "forbidden");
            open.ClosedAt = DateTimeOffset.UtcNow;
            state.Closings[open.Id] = new JsonObject { ["counted"] = body.Long("counted"), ["note"] = body.Str("note"), ["user_id"] = login.UserId };
            state.Changed(open.StoreId, "register");
            return Results.Ok(new { });
        });
        // The other open drawers a refund's cash may come from: not the caller's own, which is the one that is short.
        On("GET", "/register/open-sessions", (http, login, _) => Results.Ok(new
        {
            sessions = state.Registers.Where(r => r.ClosedAt is null && r.StoreId == Q(http, "store_id") && r.UserId != login.UserId).Select(r => new
            {
                r.Id, user_name = state.NameOf(r.UserId),
                terminal_name = state.Terminals.FirstOrDefault(t => t.Code == r.RegisterCode && t.StoreId == r.StoreId)?.Name ?? r.RegisterCode,
            }),
        }));

        // Serials still held on a line: sold with it and not yet given back.
        static List<string> Held(JsonObject line) =>
            [.. Lorbenia.Core.Pos.Serials.Read(line, "serials").Except(Lorbenia.Core.Pos.Serials.Read(line, "returned_serials"))];

        // Stock (and the serials named) of a line back to the store, counted on the line.
        void Back(Sale s, JsonObject line, double qty, IReadOnlyList<string> serials)
        {
            if (qty <= 0) return;
            if (state.Product(line.Str("product_id"))?.Type is not ("service" or "digital") && line.Str("product_id").Length > 0)
            {
                var factor = line["unit_qty"] is null ? 1 : line.Num("unit_qty") / Math.Max(line.Num("qty"), 1e-9);
                state.Move(s.StoreId, line.Str("product_id"), line.Str("variant_id"), qty * factor, "return", s.Id);
            }
            foreach (var u in state.SerialUnits.Where(u => serials.Contains(u.Number) && u.ProductId == line.Str("product_id"))) u.Status = "in_stock";
            line["returned_qty"] = line.Num("returned_qty") + qty;
            line["returned_serials"] = new JsonArray([.. Lorbenia.Core.Pos.Serials.Read(line, "returned_serials").Concat(serials).Select(n => (JsonNode)n)]);
        }

        // A line's part, by quantity, of its own total.
        static long Share(JsonObject line, double qty) => line.Num("qty") <= 0 ? 0 : (long)Math.Round(line.Long("total") * qty / line.Num("qty"));

        // What lines given back are worth: their share of the sale's total (all that is left when nothing stays),
        // the part of it that clears what was still owed, and the sale's status after.
        (long Value, long Due, string Status) Value(Sale s, List<(JsonObject Line, double Qty)> picked)
        {
            var lines = State.Lines(s);
            var all = lines.All(l => l.Num("qty") - l.Num("returned_qty") - picked.Where(p => p.Line == l).Sum(p => p.Qty) <= 1e-9);
            var before = state.Refunds.Where(r => r.SaleId == s.Id).Sum(r => r.Total);
            var sum = lines.Sum(l => l.Long("total"));
            var value = all ? s.Total - before
                : sum == 0 ? 0 : (long)Math.Round((double)picked.Sum(p => Share(p.Line, p.Qty)) * s.Total / sum / 100) * 100;
            var owed = Math.Max(0, s.Total - s.Paid + s.Change);
            return (value, Math.Min(owed, value), all ? "refunded" : "partially_refunded");
        }
    }

    /// <summary>A one-page PDF of text lines in Helvetica.</summary>
    static byte[] Pdf(IEnumerable<string> lines)
    {
        var text = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL\n");
        foreach (var l in lines) text.Append('(').Append(l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") '\n");
        text.Append("ET");
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(text.ToString())} >>\nstream\n{text}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:0000000000} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
