using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Till = Lorbenia.Core.Pos;

namespace Lorbenia.Api;

/// <summary>What the till sells with: customers, promotions and vouchers, sales channels, tables and
/// their open orders, kitchen tickets, gift cards, approvals, QRIS charges and the customer screen.</summary>
public sealed partial class State
{
    public List<Customer> Customers { get; set; } = [];
    public List<JsonObject> PriceGroups { get; set; } = [];
    public JsonObject Loyalty { get; set; } = [];
    /// <summary>Automatic deals, and vouchers (those with a code), in the Promo shape.</summary>
    public List<JsonObject> Promotions { get; set; } = [];
    public List<JsonObject> Channels { get; set; } = [];
    public List<DiningTable> Tables { get; set; } = [];
    public List<GiftCard> GiftCards { get; set; } = [];
    public JsonObject Display { get; set; } = [];
    public List<JsonObject> KitchenTickets { get; set; } = [];
    public List<Approval> Approvals { get; set; } = [];
    public List<QrisCharge> Qris { get; set; } = [];

    /// <summary>Announces a change to the tills of a store, so they reload what it touches.</summary>
    public void Changed(string store, params string[] areas) =>
        Push(new { type = "change", payload = new { areas, stores = new[] { store } } });

    /// <summary>The till's catalog of one store, one page of products with what rides along with them.</summary>
    public JsonObject CatalogOf(string store, int offset = 0, int limit = int.MaxValue)
    {
        // A product's own price and availability at this store, where the product form set them.
        JsonObject? At(Product p) => p.StoreSettings.FirstOrDefault(s => s.Str("store_id") == store);
        var page = Products.Where(p => p.Status && p.DisplayPos && At(p)?.Str("available") != "false").Skip(offset).Take(limit).ToList();
        var serials = SerialUnits.Where(u => u.Status == "in_stock" && u.StoreId == store).ToList();
        var groups = page.SelectMany(p => p.Modifiers).Distinct().ToList();
        const int roster = 500;
        return (JsonObject)JsonSerializer.SerializeToNode(new
        {
            products = page.Select(p => new
            {
                p.Id, p.Code, p.Name, type = p.Variants.Count > 0 ? "variant" : p.Type, p.CategoryId, p.BrandId, p.Unit,
                p.Description, p.ImageUrl, price = At(p)?["price"] is null ? p.Price : At(p).Long("price"), p.Cost,
                wholesale_price = At(p)?["wholesale_price"] is null ? p.WholesalePrice : At(p).Long("wholesale_price"), p.TaxRate, p.TaxType, p.StockAlert, p.HasSerial,
                variants = p.Variants.Select(v => new
                {
                    v.Id, product_id = p.Id, v.Code, v.Name, v.Price, v.Cost, v.WholesalePrice, v.Attributes, qty = Qty(store, p.Id, v.Id),
                }),
                qty = p.Variants.Count > 0 ? p.Variants.Sum(v => Qty(store, p.Id, v.Id)) : Qty(store, p.Id),
                sold = -Moves.Where(m => m.ProductId == p.Id && m.Kind == "sale" && m.StoreId == store).Sum(m => m.Qty),
                p.SoldByWeight, p.Station,
            }),
            qty_tiers = page.Where(p => p.Tiers.Count > 0).ToDictionary(p => p.Id, p => p.Tiers),
            units = page.Where(p => p.Units.Count > 0).ToDictionary(p => p.Id, p => p.Units),
            barcodes = page.Where(p => p.Barcodes.Count > 0).ToDictionary(p => p.Id, p => p.Barcodes),
            batches = page.Where(p => Batches.Any(b => b.ProductId == p.Id)).ToDictionary(p => p.Id,
                p => Batches.Where(b => b.ProductId == p.Id && b.StoreId == store && b.Qty > 0)),
            modifier_groups = ModifierGroups.Where(g => groups.Contains(g.Id)),
            product_modifiers = page.Where(p => p.Modifiers.Count > 0).ToDictionary(p => p.Id, p => p.Modifiers),
            serials = page.Where(p => p.HasSerial).ToDictionary(p => p.Id,
                p => serials.Where(u => u.ProductId == p.Id).Take(roster).Select(u => new { u.Id, u.VariantId, u.Number })),
            serials_truncated = page.Where(p => serials.Count(u => u.ProductId == p.Id) > roster).Select(p => p.Id),
            loyalty = Loyalty,
            price_groups = PriceGroups,
            snapshot_version = $"{Products.Count}.{Moves.Count}",
        }, Json)!;
    }

    /// <summary>The same catalog as Lorbenia.Core reads it, with the tenant's tax and cashier rules, for pricing.</summary>
    public Till.Catalog PricingOf(string store)
    {
        var pull = CatalogOf(store);
        List<T> Read<T>(JsonNode? node) => node?.Deserialize<List<T>>(Till.Wire.Options) ?? [];
        var sys = TenantSettings.Obj("system");
        var tiers = pull.Obj("qty_tiers").SelectMany(e => Read<Till.Tier>(e.Value).Select(t => t with { ProductId = e.Key })).ToList();
        return new Till.Catalog
        {
            StoreId = store,
            Products = Read<Till.CatalogProduct>(pull["products"]),
            Tiers = tiers,
            QtyPricing = tiers.Count > 0,
            Units = pull.Obj("units").ToDictionary(e => e.Key, e => (IReadOnlyList<Till.PackUnit>)Read<Till.PackUnit>(e.Value).Select(u => u with { ProductId = e.Key }).ToList()),
            Batches = pull.Obj("batches").SelectMany(e => Read<Till.CatalogBatch>(e.Value)).ToList(),
            ModifierGroups = Read<Till.ModifierGroup>(pull["modifier_groups"]),
            ProductModifiers = pull["product_modifiers"].Deserialize<Dictionary<string, IReadOnlyList<string>>>(Till.Wire.Options) ?? [],
            PriceGroups = Read<Till.PriceGroup>(pull["price_groups"]),
            Promotions = Read<Till.Promo>(new JsonArray([.. Promotions.Where(p => p.Str("code").Length == 0).Select(p => p.DeepClone())])),
            PromotionsOn = true,
            Tax = new(sys.Str("collect_tax") == "true", sys.Num("tax_rate"), sys.Str("tax_mode") == "inclusive", sys.Str("rounding_mode")),
            Cashier = Till.CatalogStore.CashierOf(TenantSettings.Obj("pos")),
            Loyalty = Loyalty.Deserialize<Till.Loyalty>(Till.Wire.Options) ?? new(),
        };
    }

    /// <summary>The voucher behind a code, or the reason it cannot be used (not_found, expired, inactive).</summary>
    public (Till.Promo? Voucher, string Reason) Voucher(string code, string store)
    {
        var row = Promotions.FirstOrDefault(p => string.Equals(p.Str("code"), code, StringComparison.OrdinalIgnoreCase));
        if (row is null) return (null, "not_found");
        var promo = row.Deserialize<Till.Promo>(Till.Wire.Options)!;
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Till.CartEngine.ZoneOf(Tenant.Timezone));
        if (!promo.Status) return (null, "inactive");
        return Till.Pricing.LiveAt(promo, now, store) ? (promo, "") : (null, "expired");
    }

    /// <summary>A cart as the till sends it, priced by the till's own engine against this store's catalog.</summary>
    public (List<Till.CartLine> Lines, Till.Priced Priced, Till.Promo? Voucher, string VoucherReason, string? Error) Price(JsonObject body)
    {
        var store = body.Str("store_id");
        var cat = PricingOf(store);
        var lines = new List<Till.CartLine>();
        foreach (var item in body.List("items"))
        {
            var p = cat.Products.FirstOrDefault(x => x.Id == item.Str("product_id"));
            if (p is null) return ([], new([], [], null), null, "", "product_not_found");
            var v = p.Variants.FirstOrDefault(x => x.Id == item.Str("variant_id"));
            var batch = cat.Batches.FirstOrDefault(b => b.Id == item.Str("batch_id"));
            var pack = cat.UnitsOf(p.Id, v?.Id ?? "").FirstOrDefault(u => u.Id == item.Str("unit_id"));
            var ids = (item["modifiers"] as JsonArray ?? []).Select(m => m?.ToString() ?? "").ToHashSet();
            var picks = cat.GroupsFor(p.Id).SelectMany(g => g.Options).Where(o => ids.Contains(o.Id))
                .Select(o => new Till.ModPick(o.Id, o.Name, o.Price)).ToList();
            var serials = Till.Serials.Read(item, "serials");
            lines.Add(Till.CartEngine.ToLine(p, v, batch, "", "", picks, pack) with
            {
                Qty = item.Num("qty"), Discount = item.Long("discount"), Wholesale = item.Str("price_tier") == "wholesale",
                ManualPrice = item["manual_price"] is null ? null : item.Long("manual_price"), PriceReason = item.Str("price_reason"),
                Serials = serials.Count > 0 ? serials : null, MaxQty = -1,
            });
        }
        var (voucher, reason) = body.Str("voucher_code") is { Length: > 0 } code ? Voucher(code, store) : (null, "");
        var customer = Customers.FirstOrDefault(c => c.Id == body.Str("customer_id"));
        var orderType = body.Str("order_type");
        var priced = Till.CartEngine.PriceLines(cat, lines, body.Long("discount"), body.Long("redeem_points") * cat.Loyalty.RedeemValue,
            Till.CartEngine.ZoneOf(Tenant.Timezone), cat.Cashier.Service(orderType, body.Bool("service_waived"), cat.Tax),
            cat.Cashier.Rounding(body.Str("payment_method") is "" or "cash"), voucher, customer?.PriceGroupId);
        if (voucher is not null && priced.Price?.PromoName != voucher.Name)
            reason = lines.Sum(l => (long)(l.Price * l.Qty)) < voucher.MinPurchase ? "min_purchase" : "not_applicable";
        return (lines, priced, voucher, reason, priced.Error);
    }
}

public sealed class Customer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public bool Member { get; set; }
    public long Points { get; set; }
    public string? PriceGroupId { get; set; }
}

public sealed class DiningTable
{
    public string Id { get; set; } = "";
    public string StoreId { get; set; } = "";
    public string Floor { get; set; } = "";
    public string Name { get; set; } = "";
    public int Seats { get; set; } = 2;
    /// <summary>The open order; its version moves with every save.</summary>
    public JsonObject? Order { get; set; }
}

public sealed class GiftCard
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public long Balance { get; set; }
    public string RecipientName { get; set; } = "";
    public string StoreId { get; set; } = "";
    /// <summary>active, or blocked by the shop.</summary>
    public string Status { get; set; } = "active";
    /// <summary>Each amount loaded onto the card, with how it was paid.</summary>
    public List<JsonObject> Loads { get; set; } = [];
}

public sealed class Approval
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public long Amount { get; set; }
    public string StoreId { get; set; } = "";
    public JsonObject Payload { get; set; } = [];
    /// <summary>pending, approved, rejected or expired.</summary>
    public string Status { get; set; } = "pending";
    public string RequestedBy { get; set; } = "";
    public string DecidedBy { get; set; } = "";
    public bool Used { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class QrisCharge
{
    public string Id { get; set; } = "";
    public string StoreId { get; set; } = "";
    public long Amount { get; set; }
    public string ClientRef { get; set; } = "";
    /// <summary>pending, paid, canceled or expired.</summary>
    public string Status { get; set; } = "pending";
    public DateTimeOffset CreatedAt { get; set; }
}

public static class PosEndpoints
{
    public static void MapPos(this WebApplication app, State state)
    {
        // Every till call runs signed in and under the one lock.
        void On(string method, string path, Func<HttpContext, Login, IResult> handle) =>
            app.MapMethods(path, [method], (HttpContext http) =>
            {
                lock (state.Gate)
                    return AuthEndpoints.Who(state, http, out var login) ?? handle(http, login);
            });
        async Task<JsonObject> Body(HttpContext http) =>
            http.Request.ContentLength is 0 ? [] : await http.Request.ReadFromJsonAsync<JsonObject>() ?? [];
        void With(string method, string path, Func<HttpContext, Login, JsonObject, IResult> handle) =>
            app.MapMethods(path, [method], async (HttpContext http) =>
            {
                var body = await Body(http);
                lock (state.Gate)
                    return AuthEndpoints.Who(state, http, out var login) ?? handle(http, login, body);
            });
        string Q(HttpContext http, string key) => http.Request.Query[key].ToString();
        string R(HttpContext http, string key) => http.Request.RouteValues[key]?.ToString() ?? "";

        On("GET", "/pos/catalog", (http, _) => Results.Ok(state.CatalogOf(Q(http, "store_id"),
            int.TryParse(Q(http, "offset"), out var o) ? o : 0, int.TryParse(Q(http, "limit"), out var l) ? l : Till.CatalogStore.CatalogPage)));
        On("GET", "/pos/promotions", (_, _) => Results.Ok(new { promotions = state.Promotions.Where(p => p.Str("code").Length == 0) }));
        On("GET", "/pos/channels", (_, _) => Results.Ok(new { items = state.Channels }));
        On("GET", "/pos/display", (_, _) => Results.Ok(new { display = state.Display }));

        On("GET", "/customers", (http, _) =>
        {
            var search = Q(http, "search");
            var found = state.Customers.Where(c => search.Length == 0 || c.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || c.Phone.Contains(search)).ToList();
            return Results.Ok(new { customers = found.Take(int.TryParse(Q(http, "limit"), out var l) ? l : 30), total = found.Count });
        });

        On("GET", "/pos/vouchers/{code}", (http, _) => state.Voucher(R(http, "code"), Q(http, "store_id")) is ({ } v, _)
            ? Results.Ok(new { promotion = state.Promotions.First(p => p.Str("id") == v.Id) })
            : Api.Error(404, "voucher_" + state.Voucher(R(http, "code"), Q(http, "store_id")).Reason, "This voucher cannot be used."));

        With("POST", "/pos/quote", (_, _, body) =>
        {
            var (_, priced, _, reason, error) = state.Price(body);
            if (error is not null || priced.Price is not { } p) return Api.Error(422, "pricing_error", error ?? "");
            return Results.Ok(new
            {
                quote = new { subtotal = p.Subtotal, discount = p.DiscountTotal, tax = p.Tax, service_charge = p.ServiceCharge,
                    rounding_adjustment = p.RoundingAdjustment, promo_name = p.PromoName, total = p.Total },
                voucher = new { reason },
            });
        });

        With("POST", "/pos/sales", (_, login, body) => Sell(state, login, body));

        // The register of a till: a shift opens with its opening cash; an overtime shift needs a manager.
        With("POST", "/register/open", (_, login, body) =>
        {
            var code = body.Str("register_code");
            var store = body.Str("store_id");
            if (state.Registers.FirstOrDefault(r => r.ClosedAt is null && r.RegisterCode == code && r.StoreId == store) is { } open)
                return open.UserId == login.UserId ? Results.Ok(new { session = new { open.Id } })
                    : Api.Error(409, "register_in_use", "Another cashier has this register open.");
            var session = new RegisterSession
            {
                Id = Guid.NewGuid().ToString("N"), RegisterCode = code, StoreId = store, UserId = login.UserId,
                OpenedAt = DateTimeOffset.UtcNow, OpeningBalance = body.Long("opening_balance"),
            };
            state.Registers.Add(session);
            state.Changed(store, "register");
            return Results.Ok(new { session = new { session.Id } });
        });
        With("POST", "/register/overtime", (_, login, body) =>
        {
            if (Use(state, body.Str("approval_id"), "overtime") is { } refused) return refused;
            if (state.Registers.FirstOrDefault(r => r.Id == body.Str("session_id") && r.ClosedAt is null) is { } old) old.ClosedAt = DateTimeOffset.UtcNow;
            var session = new RegisterSession
            {
                Id = Guid.NewGuid().ToString("N"), RegisterCode = body.Str("register_code"), StoreId = body.Str("store_id"),
                UserId = login.UserId, OpenedAt = DateTimeOffset.UtcNow, OpeningBalance = body.Long("opening_balance"),
            };
            state.Registers.Add(session);
            return Results.Ok(new { session = new { session.Id } });
        });

        // Approvals: asked from the till and decided on a manager's device, or a manager's PIN typed at the till.
        With("POST", "/pos/approvals", (_, login, body) =>
        {
            var approval = Ask(state, login.UserId, body, "pending");
            foreach (var boss in state.Users.Where(u => u.Role is "owner" or "manager"))
                state.Notify(boss.Id, "approval", "approvals", "Approval: " + approval.Kind, approval.Payload.Str("summary"), "/approvals/" + approval.Id);
            return Results.Ok(new { approval = new { approval.Id, approval.Status } });
        });
        On("GET", "/pos/approvals/{id}", (http, _) =>
        {
            if (state.Approvals.FirstOrDefault(a => a.Id == R(http, "id")) is not { } a) return Api.Error(404, "approval_not_found");
            if (a.Status == "pending" && DateTimeOffset.UtcNow - a.CreatedAt > TimeSpan.FromMinutes(5)) a.Status = "expired";
            return Results.Ok(new { approval = new { a.Id, a.Status, a.Kind, a.Amount } });
        });
        With("POST", "/pos/approvals/pin", (_, login, body) =>
        {
            var pin = body.Str("pin");
            if (pin.Length == 0 || state.Users.FirstOrDefault(u => u.Role is "owner" or "manager" && !u.Locked && u.Pin == pin) is not { } boss)
                return Api.Error(403, "approver_invalid", "The approver's PIN is wrong.");
            var approval = Ask(state, login.UserId, body, "approved");
            approval.DecidedBy = boss.Id;
            return Results.Ok(new { approval = new { approval.Id, approval.Status } });
        });
        // What the manager's device sends when they answer a request.
        With("POST", "/pos/approvals/{id}/decide", (http, login, body) =>
        {
            if (login.Role is not ("owner" or "manager")) return Api.Error(403, "forbidden");
            if (state.Approvals.FirstOrDefault(a => a.Id == R(http, "id") && a.Status == "pending") is not { } a) return Api.Error(409, "approval_expired");
            a.Status = body.Str("status") == "approved" ? "approved" : "rejected";
            a.DecidedBy = login.UserId;
            return Results.Ok(new { approval = new { a.Id, a.Status } });
        });

        // QRIS: a dynamic code for the amount, paid when the customer's bank tells the provider.
        With("POST", "/pos/qris", (_, _, body) =>
        {
            if (state.TenantSettings.Obj("pos").Str("qris_on") == "false") return Api.Error(409, "qris_unavailable");
            var charge = state.Qris.FirstOrDefault(q => q.ClientRef == body.Str("client_ref") && q.Amount == body.Long("amount") && q.Status == "pending")
                ?? new QrisCharge { Id = Guid.NewGuid().ToString("N"), StoreId = body.Str("store_id"), Amount = body.Long("amount"),
                    ClientRef = body.Str("client_ref"), CreatedAt = DateTimeOffset.UtcNow };
            if (!state.Qris.Contains(charge)) state.Qris.Add(charge);
            var amount = (charge.Amount / 100).ToString(CultureInfo.InvariantCulture);
            return Results.Ok(new
            {
                qris = new { charge.Id, charge.Status, charge.Amount, image_url = "",
                    qr_string = $"00020101021226{charge.Id.Length:00}{charge.Id}52045999530336054{amount.Length:00}{amount}5802ID5904{state.Tenant.Name}6304" },
            });
        });
        On("GET", "/pos/qris/{id}", (http, _) => state.Qris.FirstOrDefault(q => q.Id == R(http, "id")) is { } q
            ? Results.Ok(new { qris = new { q.Id, status = Expire(q) } }) : Api.Error(404, "qris_not_found"));
        On("POST", "/pos/qris/{id}/cancel", (http, _) =>
        {
            if (state.Qris.FirstOrDefault(q => q.Id == R(http, "id")) is not { } q) return Api.Error(404, "qris_not_found");
            if (Expire(q) == "pending") q.Status = "canceled";
            return Results.Ok(new { qris = new { q.Id, q.Status } });
        });
        // The provider's notification that the customer paid.
        On("POST", "/pos/qris/{id}/paid", (http, _) =>
        {
            if (state.Qris.FirstOrDefault(q => q.Id == R(http, "id")) is not { } q || Expire(q) != "pending") return Api.Error(409, "qris_closed");
            q.Status = "paid";
            return Results.Ok(new { qris = new { q.Id, q.Status } });
        });

        // Gift cards: looked up by code, loaded at a till with an open shift (an empty code issues a new card),
        // spent as a tender in a sale.
        On("GET", "/gift-cards/lookup/{code}", (http, _) => state.GiftCards.FirstOrDefault(g => g.Code == R(http, "code").Trim().ToUpperInvariant()) is { } g
            ? Results.Ok(new { card = new { g.Id, g.Code, g.Balance, g.Status, g.RecipientName } }) : Api.Error(404, "gift_card_not_found"));
        With("POST", "/gift-cards/load", (_, login, body) =>
        {
            if (body.Long("amount") <= 0) return Api.Error(422, "gift_card_amount", "Enter an amount above zero.");
            if (!state.Registers.Any(r => r.ClosedAt is null && r.StoreId == body.Str("store_id") && r.UserId == login.UserId))
                return Api.Error(409, "no_open_session", "Open the register first.");
            var code = body.Str("code").Trim().ToUpperInvariant();
            var card = code.Length == 0 ? null : state.GiftCards.FirstOrDefault(g => g.Code == code);
            if (code.Length > 0 && card is null) return Api.Error(404, "gift_card_not_found");
            if (card is { Status: not "active" }) return Api.Error(409, "gift_card_" + card.Status);
            var kind = card is null ? "issue" : "topup";
            card ??= new GiftCard { Id = Guid.NewGuid().ToString("N"), Code = "GC-" + Random.Shared.Next(100000, 999999), StoreId = body.Str("store_id") };
            if (!state.GiftCards.Contains(card)) state.GiftCards.Add(card);
            card.Balance += body.Long("amount");
            card.Loads.Add(new JsonObject { ["amount"] = body.Long("amount"), ["method"] = body.Str("method"), ["user_id"] = login.UserId, ["at"] = DateTimeOffset.UtcNow.ToString("O") });
            return Results.Ok(new { kind, card = new { card.Id, card.Code, card.Balance, card.Status } });
        });

        // Tables and their open orders: each save must name the version it read.
        On("GET", "/pos/tables", (http, _) => Results.Ok(new
        {
            tables = state.Tables.Where(t => Q(http, "store_id") is not { Length: > 0 } s || t.StoreId == s).Select(t => new
            {
                t.Id, t.StoreId, t.Floor, t.Name, t.Seats, status = t.Order is null ? "available" : "occupied",
                order = t.Order is not { } o ? null : new
                {
                    id = t.Id, version = o.Long("version"), guests = 0, items = o.List("lines").Count(),
                    qty = o.List("lines").Sum(l => l.Num("qty")), total = o.List("lines").Sum(l => l.Long("total")),
                    opened_by_name = o.Str("opened_by_name"), opened_at = o.Str("opened_at"), updated_at = o.Str("updated_at"),
                },
            }),
        }));
        On("GET", "/pos/tables/{id}/order", (http, _) => state.Tables.FirstOrDefault(t => t.Id == R(http, "id")) is { Order: { } o }
            ? Results.Ok(new { order = o }) : Api.Error(404, "order_not_found"));
        With("PUT", "/pos/tables/{id}/order", (http, login, body) =>
        {
            if (state.Tables.FirstOrDefault(t => t.Id == R(http, "id")) is not { } t) return Api.Error(404, "table_not_found");
            if (body.Long("version") != (t.Order?.Long("version") ?? 0))
                return Results.Json(new { code = "order_changed", error = "The table's order was changed on another till.", order = t.Order }, statusCode: 409);
            var now = DateTimeOffset.UtcNow.ToString("O");
            t.Order = new JsonObject
            {
                ["version"] = (t.Order?.Long("version") ?? 0) + 1, ["customer_id"] = body["customer_id"]?.DeepClone(), ["note"] = body.Str("note"),
                ["lines"] = body["lines"]?.DeepClone() ?? new JsonArray(),
                ["opened_by_name"] = t.Order?.Str("opened_by_name") is { Length: > 0 } by ? by : state.Users.FirstOrDefault(u => u.Id == login.UserId)?.Name,
                ["opened_at"] = t.Order?.Str("opened_at") is { Length: > 0 } at ? at : now, ["updated_at"] = now,
            };
            state.Changed(t.StoreId, "tables");
            return Results.Ok(new { order = new { version = t.Order.Long("version") } });
        });
        On("DELETE", "/pos/tables/{id}/order", (http, _) =>
        {
            if (state.Tables.FirstOrDefault(t => t.Id == R(http, "id")) is not { } t) return Api.Error(404, "table_not_found");
            t.Order = null;
            state.Changed(t.StoreId, "tables");
            return Results.Ok(new { });
        });

        // Kitchen tickets: one per station the lines go to.
        With("POST", "/pos/kitchen", (_, _, body) =>
        {
            var table = state.Tables.FirstOrDefault(t => t.Id == body.Str("table_id"));
            var made = body.List("lines").GroupBy(l => state.Product(l.Str("product_id"))?.Station is { Length: > 0 } s ? s : "kitchen").Select(g =>
            {
                var ticket = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString("N"), ["no_ref"] = $"K{state.KitchenTickets.Count + 1:000}", ["status"] = "new", ["station"] = g.Key,
                    ["store_id"] = body.Str("store_id"), ["table_name"] = table?.Name ?? "", ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
                    ["note"] = body.Str("note"), ["lines"] = new JsonArray([.. g.Select(l => l.DeepClone())]),
                };
                state.KitchenTickets.Add(ticket);
                return ticket;
            }).ToList();
            return Results.Ok(new { tickets = made });
        });
    }

    static string Expire(QrisCharge q)
    {
        if (q.Status == "pending" && DateTimeOffset.UtcNow - q.CreatedAt > TimeSpan.FromMinutes(15)) q.Status = "expired";
        return q.Status;
    }

    static Approval Ask(State state, string userId, JsonObject body, string status)
    {
        var approval = new Approval
        {
            Id = Guid.NewGuid().ToString("N"), Kind = body.Str("kind"), Amount = body.Long("amount"), StoreId = body.Str("store_id"),
            Payload = body.Obj("payload").DeepClone().AsObject(), Status = status, RequestedBy = userId, CreatedAt = DateTimeOffset.UtcNow,
        };
        state.Approvals.Add(approval);
        return approval;
    }

    /// <summary>Spends an approval once; the refusal when it cannot be spent.</summary>
    static IResult? Use(State state, string id, string kind)
    {
        if (id.Length == 0) return Api.Error(403, "approval_required", "A manager must approve this.");
        if (state.Approvals.FirstOrDefault(a => a.Id == id && a.Kind == kind) is not { } a) return Api.Error(403, "approval_required", "A manager must approve this.");
        if (a.Used) return Api.Error(403, "approval_used", "This approval was already used.");
        if (a.Status != "approved") return Api.Error(403, "approval_" + a.Status, "The approval is " + a.Status + ".");
        a.Used = true;
        return null;
    }

    /// <summary>Books a sale: once per client reference, priced by the till's engine, stock and serials checked
    /// and taken out, tenders covering the total, the table closed.</summary>
    static IResult Sell(State state, Login login, JsonObject body)
    {
        var clientRef = body.Str("client_ref");
        if (clientRef.Length == 0) return Api.Error(422, "client_ref_required");
        if (state.Sales.FirstOrDefault(s => s.ClientRef == clientRef) is { } known) return Results.Ok(new { sale = Reply(known) });
        var store = body.Str("store_id");
        // A receipt number is the store's once: another sale holding it is a conflict to resolve, not a second copy.
        if (body.Str("no_ref") is { Length: > 0 } no && state.Sales.FirstOrDefault(s => s.StoreId == store && s.NoRef == no) is { } taken)
            return Results.Json(new { code = "no_ref_taken", error = "Receipt " + taken.NoRef + " is already another sale.", conflict_id = taken.Id }, statusCode: 409);
        var (lines, priced, _, reason, error) = state.Price(body);
        if (error is not null || priced.Price is not { } price) return Api.Error(422, error ?? "pricing_error", "The cart cannot be priced.");
        if (body.Str("voucher_code").Length > 0 && reason.Length > 0) return Api.Error(409, "voucher_" + reason, "The voucher does not apply.");
        if (lines.Count == 0) return Api.Error(422, "empty_sale", "The sale has no lines.");

        // Stock: what each product, variant and batch has at this store, less what this sale takes.
        var oversell = state.TenantSettings.Obj("pos").Str("allow_overselling") == "true";
        foreach (var g in lines.Where(l => state.Product(l.ProductId)?.Type is not ("service" or "digital")).GroupBy(l => (l.ProductId, l.VariantId)))
            if (!oversell && state.Qty(store, g.Key.ProductId, g.Key.VariantId) < g.Sum(l => l.BaseQty) - 1e-9)
                return Results.Json(new { code = "out_of_stock", error = "Not enough stock: " + g.First().Name, product_id = g.Key.ProductId }, statusCode: 409);
        foreach (var l in lines.Where(l => l.BatchId.Length > 0))
            if (state.Batches.FirstOrDefault(b => b.Id == l.BatchId && b.StoreId == store) is not { } b || b.Qty < l.BaseQty - 1e-9)
                return Results.Json(new { code = "batch_out_of_stock", error = "Not enough left in batch " + l.BatchNo, product_id = l.ProductId }, statusCode: 409);

        // Serials: one in-stock number of this product per piece, each once.
        var units = new List<SerialUnit>();
        foreach (var l in lines.Where(l => state.Product(l.ProductId)?.HasSerial == true))
        {
            var numbers = l.Serials ?? [];
            if (numbers.Count != (int)Math.Round(l.BaseQty)) return Api.Error(422, "serial_required", "Each piece needs its serial number.");
            var bad = numbers.Where(n => units.Any(u => u.Number == n) || !state.SerialUnits.Any(u => u.Number == n && u.ProductId == l.ProductId
                && u.VariantId == l.VariantId && u.StoreId == store && u.Status == "in_stock")).ToList();
            if (bad.Count > 0)
                return Results.Json(new { code = "serial_unavailable", error = "These serial numbers are not in stock: " + string.Join(", ", bad), numbers = bad }, statusCode: 409);
            units.AddRange(numbers.Select(n => state.SerialUnits.First(u => u.Number == n && u.ProductId == l.ProductId && u.StoreId == store)));
        }

        // The till's own rule: a discount or a waived charge rung by staff needs a manager's approval.
        if (Till.CartEngine.NeedsManager(login.Role, body.Long("discount"), lines, body.Bool("service_waived"))
            && Use(state, body.Str("approval_id"), "discount") is { } refused)
            return refused;

        // Tenders: enough to cover the total; a gift card holds what it pays, a QRIS code must be paid.
        var payments = body.List("payments").ToList();
        var paid = body["paid"] is null ? payments.Sum(p => p.Long("amount")) : body.Long("paid");
        if (paid < price.Total) return Api.Error(422, "underpaid", "The payments do not cover the total.");
        foreach (var p in payments.Where(p => p.Str("method") == "gift_card"))
            if (state.GiftCards.FirstOrDefault(g => g.Code == p.Str("ref").ToUpperInvariant()) is not { Status: "active" } g || g.Balance < p.Long("amount"))
                return Api.Error(409, "gift_card_insufficient", "The gift card does not hold enough.");
        if (body.Str("qris_id") is { Length: > 0 } qid && state.Qris.FirstOrDefault(q => q.Id == qid)?.Status != "paid")
            return Api.Error(409, "qris_unpaid", "The QRIS payment has not arrived.");
        var table = state.Tables.FirstOrDefault(t => t.Id == body.Str("table_id"));
        if (table?.Order is { } open && body["table_order_version"] is not null && body.Long("table_order_version") != open.Long("version"))
            return Results.Json(new { code = "order_changed", error = "The table's order was changed on another till.", order = open }, statusCode: 409);
        var customer = state.Customers.FirstOrDefault(c => c.Id == body.Str("customer_id"));
        if (body.Long("redeem_points") > (customer?.Points ?? 0)) return Api.Error(422, "points_insufficient", "The customer does not have these points.");

        var sale = new Sale
        {
            Id = Guid.NewGuid().ToString("N"), ClientRef = clientRef, StoreId = store, CashierId = login.UserId,
            NoRef = body.Str("no_ref") is { Length: > 0 } given ? given : $"S{state.Sales.Count + 1:00000}",
            CreatedAt = DateTimeOffset.TryParse(body.Str("date"), CultureInfo.InvariantCulture, out var at) ? at : DateTimeOffset.UtcNow,
            RegisterSessionId = body.Str("register_session_id"), CustomerId = customer?.Id ?? "",
            Subtotal = price.Subtotal, Discount = price.DiscountTotal, Tax = price.Tax, ServiceCharge = price.ServiceCharge,
            Rounding = price.RoundingAdjustment, Total = price.Total, Paid = paid, Change = Math.Max(0, paid - price.Total),
            PaymentMethod = body.Str("payment_method") is { Length: > 0 } m ? m : "cash", Note = body.Str("note"), OrderType = body.Str("order_type"),
            Payments = payments.Count > 0 ? [.. payments.Select(p => (JsonObject)p.DeepClone())]
                : [new JsonObject { ["method"] = body.Str("payment_method"), ["amount"] = paid }],
            Items = [.. lines.Select((l, i) => new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N"), ["product_id"] = l.ProductId, ["variant_id"] = l.VariantId, ["batch_id"] = l.BatchId,
                ["name"] = l.Name, ["qty"] = l.Qty, ["unit"] = l.UnitName.Length > 0 ? l.UnitName : l.Unit, ["unit_qty"] = l.BaseQty,
                ["unit_price"] = priced.Unit[i], ["total"] = price.Lines[i].Total, ["discount"] = l.Discount,
                ["promo_discount"] = price.Lines[i].PromoDiscount, ["promotion_name"] = price.PromoName,
                ["modifiers"] = new JsonArray([.. l.Chosen.Select(c => (JsonNode)new JsonObject { ["name"] = c.Name, ["price"] = c.Price })]),
                ["serials"] = new JsonArray([.. (l.Serials ?? []).Select(n => (JsonNode)n)]),
            })],
        };
        // The change comes back out of the cash tendered.
        if (sale.Change > 0 && sale.Payments.LastOrDefault(p => p.Str("method") == "cash") is { } cash) cash["amount"] = cash.Long("amount") - sale.Change;
        foreach (var l in lines.Where(l => state.Product(l.ProductId)?.Type is not ("service" or "digital")))
            state.Move(store, l.ProductId, l.VariantId, -l.BaseQty, "sale", sale.Id);
        foreach (var l in lines.Where(l => l.BatchId.Length > 0)) state.Batches.First(b => b.Id == l.BatchId).Qty -= l.BaseQty;
        foreach (var u in units) u.Status = "sold";
        foreach (var p in payments.Where(p => p.Str("method") == "gift_card")) state.GiftCards.First(g => g.Code == p.Str("ref").ToUpperInvariant()).Balance -= p.Long("amount");
        if (customer is not null)
            customer.Points += (state.Loyalty.Long("earn_rate") is > 0 and var rate && customer.Member ? price.Total / rate : 0) - body.Long("redeem_points");
        if (table is not null) table.Order = null;
        state.Sales.Add(sale);
        state.Changed(store, "stock", "sales", "register", table is null ? "sales" : "tables");
        return Results.Ok(new { sale = Reply(sale) });
    }

    static object Reply(Sale s) => new
    {
        s.Id, s.NoRef, s.CreatedAt, s.Status, s.Subtotal, s.Discount, s.Tax, s.ServiceCharge, rounding_adjustment = s.Rounding,
        s.Total, s.Paid, s.Change, s.PaymentMethod, s.Items, s.Payments,
    };
}
