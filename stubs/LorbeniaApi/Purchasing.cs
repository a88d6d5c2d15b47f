using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Purchasing;
using Serials = Lorbenia.Core.Pos.Serials;

namespace Lorbenia.Api;

/// <summary>Suppliers and purchase orders: a draft is edited, received into stock (batches, expiry,
/// serials, average cost), paid, sent, returned in part or whole, canceled or deleted.</summary>
public sealed partial class State
{
    public List<Supplier> Suppliers { get; set; } = [];
    public List<Purchase> Purchases { get; set; } = [];

    public Supplier? SupplierOf(string id) => Suppliers.FirstOrDefault(s => s.Id == id && id.Length > 0);

    /// <summary>What the shop still owes the supplier: its opening balance and every received order's balance.</summary>
    public long OwedTo(Supplier s) => s.OpeningBalance + Purchases.Where(p => p.SupplierId == s.Id).Sum(p => p.Owed);
}

public sealed class Supplier
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Country { get; set; } = "";
    public string City { get; set; } = "";
    public string Address { get; set; } = "";
    public string TaxNo { get; set; } = "";
    public long OpeningBalance { get; set; }
    public long CreditLimit { get; set; }
    public bool Status { get; set; } = true;
}

public sealed class Purchase
{
    public string Id { get; set; } = "";
    public string NoRef { get; set; } = "";
    public string Status { get; set; } = "draft";
    public string SupplierId { get; set; } = "";
    public string StoreId { get; set; } = "";
    public string Date { get; set; } = "";
    public string DueDate { get; set; } = "";
    public string SupplierInvoiceNo { get; set; } = "";
    public string Note { get; set; } = "";
    public long OrderTax { get; set; }
    public long Shipping { get; set; }
    public long Discount { get; set; }
    public string ClientRef { get; set; } = "";
    public List<PurchaseItem> Items { get; set; } = [];
    public List<PurchasePayment> Payments { get; set; } = [];
    public List<PurchaseReturn> Returns { get; set; } = [];

    public long Subtotal => Items.Sum(i => i.Subtotal);
    public long Total => PurchaseMath.Total(Subtotal, OrderTax, Shipping, Discount);
    public long Paid => Payments.Sum(p => p.Amount);
    public long Returned => Returns.Sum(r => r.Total);
    public long Owed => PurchaseMath.Owed(Status, Total, Returned, Paid);
}

public sealed class PurchaseItem
{
    public string Id { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string VariantId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public double Qty { get; set; }
    public string Unit { get; set; } = "";
    public long UnitCost { get; set; }
    public long Discount { get; set; }
    public long Tax { get; set; }
    public string BatchNo { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public List<string> Serials { get; set; } = [];
    public long Subtotal => PurchaseMath.Line(Qty, UnitCost, Discount, Tax);
}

public sealed record PurchasePayment(string Date, string Method, string Reference, string Note, long Amount, string ClientRef);

public sealed record ReturnItem(string PurchaseItemId, double Qty, List<string> Serials);

public sealed record PurchaseReturn(string NoRef, string Reason, long Total, DateTime CreatedAt, string ClientRef, List<ReturnItem> Items);

public static class PurchasingEndpoints
{
    public static void MapPurchasing(this WebApplication app, State state)
    {
        // Every call here is a signed-in user's; the gate answers for the rest.
        var api = app.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            lock (state.Gate)
                if (AuthEndpoints.Who(state, ctx.HttpContext, out _) is { } refused) return refused;
            return await next(ctx);
        });

        api.MapGet("/suppliers", (string? search, string? status, int? limit, int? offset) =>
        {
            lock (state.Gate)
            {
                var q = (search ?? "").Trim();
                var found = state.Suppliers.Where(s => (q.Length == 0 || Has(s.Name, q) || Has(s.Code, q) || Has(s.Phone, q) || Has(s.City, q))
                    && (status is not ("active" or "inactive") || s.Status == (status == "active"))).OrderBy(s => s.Name).ToList();
                return Results.Ok(new { suppliers = Page(found, limit, offset).Select(s => SupplierJson(state, s)), total = found.Count });
            }
        });

        api.MapPost("/suppliers", (JsonObject body) =>
        {
            lock (state.Gate)
            {
                var s = new Supplier { Id = Guid.NewGuid().ToString("N"), Code = $"SUP-{state.Suppliers.Count + 1:000}" };
                if (Fill(s, body) is { } refused) return refused;
                state.Suppliers.Add(s);
                return Results.Ok(new { supplier = SupplierJson(state, s) });
            }
        });

        api.MapPatch("/suppliers/{id}", (string id, JsonObject body) =>
        {
            lock (state.Gate)
            {
                if (state.SupplierOf(id) is not { } s) return Api.Error(404, "not_found", "No such supplier.");
                return Fill(s, body) ?? Results.Ok(new { supplier = SupplierJson(state, s) });
            }
        });

        api.MapDelete("/suppliers/{id}", (string id) =>
        {
            lock (state.Gate)
            {
                if (state.SupplierOf(id) is not { } s) return Api.Error(404, "not_found", "No such supplier.");
                if (state.Purchases.Any(p => p.SupplierId == id && p.Status != "canceled"))
                    return Api.Error(409, "supplier_in_use", "This supplier has purchase orders.");
                state.Suppliers.Remove(s);
                return Results.Ok(new { });
            }
        });

        api.MapGet("/purchases", (string? search, string? status, string? store, int? limit, int? offset) =>
        {
            lock (state.Gate)
            {
                var scope = state.Purchases.Where(p => string.IsNullOrEmpty(store) || p.StoreId == store).ToList();
                var q = (search ?? "").Trim();
                var found = scope.Where(p => (string.IsNullOrEmpty(status) || p.Status == status)
                    && (q.Length == 0 || Has(p.NoRef, q) || Has(p.SupplierInvoiceNo, q) || Has(state.SupplierOf(p.SupplierId)?.Name ?? "", q)))
                    .Reverse().ToList();
                var received = scope.Where(p => p.Status == "received").ToList();
                return Results.Ok(new
                {
                    purchases = Page(found, limit, offset).Select(p => new
                    {
                        p.Id, p.NoRef, supplier = state.SupplierOf(p.SupplierId)?.Name ?? "", p.Date, p.DueDate, p.Total, p.Status,
                        returned_total = p.Returned, p.Paid,
                    }),
                    total = found.Count,
                    widgets = new { outstanding = received.Sum(p => p.Owed), amount = received.Sum(p => p.Total), paid = received.Sum(p => p.Paid) },
                });
            }
        });

        api.MapGet("/purchases/{id}", (string id) =>
        {
            lock (state.Gate)
                return Find(state, id) is { } p ? Results.Ok(PurchaseJson(state, p)) : Missing();
        });

        api.MapPost("/purchases", (JsonObject body) =>
        {
            lock (state.Gate)
            {
                var again = state.Purchases.FirstOrDefault(p => p.ClientRef.Length > 0 && p.ClientRef == body.Str("client_ref"));
                if (again is not null) return Results.Ok(new { purchase = new { again.Id, again.NoRef } });
                var p = new Purchase
                {
                    Id = Guid.NewGuid().ToString("N"), NoRef = $"PO-{state.Purchases.Count + 1:0000}", ClientRef = body.Str("client_ref"),
                };
                if (Fill(state, p, body) is { } refused) return refused;
                if (body.Str("status") == "received" && Receive(state, p) is { } unreceived) return unreceived;
                state.Purchases.Add(p);
                return Results.Ok(new { purchase = new { p.Id, p.NoRef } });
            }
        });

        api.MapPatch("/purchases/{id}", (string id, JsonObject body) =>
        {
            lock (state.Gate)
            {
                if (Find(state, id) is not { } p) return Missing();
                if (p.Status != "draft") return NotDraft();
                return Fill(state, p, body) ?? Results.Ok(new { purchase = new { p.Id, p.NoRef } });
            }
        });

        api.MapDelete("/purchases/{id}", (string id) =>
        {
            lock (state.Gate)
            {
                if (Find(state, id) is not { } p) return Missing();
                if (p.Status is not ("draft" or "canceled")) return Api.Error(409, "purchase_received", "A received purchase order cannot be deleted; return its goods instead.");
                state.Purchases.Remove(p);
                return Results.Ok(new { });
            }
        });

        api.MapPost("/purchases/{id}/receive", (string id) =>
        {
            lock (state.Gate)
            {
                if (Find(state, id) is not { } p) return Missing();
                if (p.Status != "draft") return NotDraft();
                return Receive(state, p) ?? Results.Ok(PurchaseJson(state, p));
            }
        });

        api.MapPost("/purchases/{id}/cancel", (string id) =>
        {
            lock (state.Gate)
            {
                if (Find(state, id) is not { } p) return Missing();
                if (p.Status != "draft") return NotDraft();
                p.Status = "canceled";
                return Results.Ok(new { });
            }
        });

        api.MapPost("/purchases/{id}/send/{channel}", (string id, string channel) =>
        {
            lock (state.Gate)
            {
                if (Find(state, id) is not { } p) return Missing();
                if (channel is not ("email" or "whatsapp")) return Api.Error(404, "not_found");
                var s = state.SupplierOf(p.SupplierId);
                var text = $"{p.NoRef} · {state.Tenant.Name}\n" + string.Join("\n", p.Items.Select(i => $"{i.Name} × {i.Qty:0.####} {i.Unit}".TrimEnd()));
                if (channel == "email")
                    return s is { Email.Length: > 0 }
                        ? Results.Ok(new { url = $"mailto:{s.Email}?subject={Uri.EscapeDataString(p.NoRef)}&body={Uri.EscapeDataString(text)}", to = s.Email })
                        : Api.Error(422, "supplier_no_email", "The supplier has no e-mail address.");
                var phone = new string((s?.Phone ?? "").Where(char.IsDigit).ToArray());
                return phone.Length > 0
                    ? Results.Ok(new { url = $"https://wa.me/{phone}?text={Uri.EscapeDataString(text)}", to = phone })
                    : Api.Error(422, "supplier_no_phone", "The supplier has no phone number.");
            }
        });

        api.MapPost("/purchases/{id}/payments", (string id, JsonObject body) =>
        {
            lock (state.Gate)
            {
                if (Find(state, id) is not { } p) return Missing();
                if (p.Payments.Any(x => x.ClientRef.Length > 0 && x.ClientRef == body.Str("client_ref"))) return Results.Ok(new { });
                if (p.Status != "received") return Api.Error(409, "purchase_not_received", "Only a received purchase order is paid.");
                var amount = body.Long("amount");
                if (amount <= 0 || amount > p.Owed) return Api.Error(422, "payment_amount", "The amount must be above zero and at most what is owed.");
                if (body.Str("method") is not ("bank_transfer" or "cash" or "qris" or "cheque")) return Api.Error(422, "payment_method", "Unknown payment method.");
                var today = TimeZoneInfo.ConvertTime(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(state.Tenant.Timezone));
                p.Payments.Add(new(today.ToString("yyyy-MM-dd"), body.Str("method"), body.Str("reference"), body.Str("note"), amount, body.Str("client_ref")));
                return Results.Ok(new { });
            }
        });

        api.MapGet("/purchases/{id}/returns", (string id) =>
        {
            lock (state.Gate)
                return Find(state, id) is { } p ? Results.Ok(new { returns = p.Returns.Select(ReturnJson) }) : Missing();
        });

        api.MapPost("/purchases/{id}/returns", (string id, JsonObject body) =>
        {
            lock (state.Gate)
            {
                if (Find(state, id) is not { } p) return Missing();
                if (p.Returns.Any(r => r.ClientRef.Length > 0 && r.ClientRef == body.Str("client_ref"))) return Results.Ok(new { });
                if (p.Status != "received") return Api.Error(409, "purchase_not_received", "Only goods of a received purchase order go back.");
                if (body.Str("reason").Trim().Length == 0) return Api.Error(422, "reason_required", "Say why the goods go back.");
                var back = new List<(PurchaseItem Item, ReturnItem Row)>();
                foreach (var row in body.List("items"))
                {
                    var item = p.Items.FirstOrDefault(i => i.Id == row.Str("purchase_item_id"));
                    var numbers = Serials.Read(row, "serials").ToList();
                    var qty = numbers.Count > 0 ? numbers.Count : row.Num("qty");
                    if (item is null || qty <= 0) return Api.Error(422, "return_item", "Unknown or empty return line.");
                    var left = PurchaseMath.Returnable(item.Qty, p.Returns.SelectMany(r => r.Items).Select(r => (r.PurchaseItemId, r.Qty)), item.Id);
                    if (qty > left + 1e-9) return Api.Error(422, "return_over", $"At most {left:0.####} of {item.Name} can go back.");
                    if (item.Serials.Count > 0 && numbers.Count == 0) return Api.Error(422, "serial_required", $"Pick the serial numbers of {item.Name}.");
                    var wrong = numbers.Where(n => !item.Serials.Contains(n)
                        || !state.SerialUnits.Any(u => u.Number == n && u.ProductId == item.ProductId && u.StoreId == p.StoreId && u.Status == "in_stock")).ToList();
                    if (wrong.Count > 0) return Refused("serial_not_returnable", "These serial numbers are not in stock from this purchase order", wrong);
                    back.Add((item, new ReturnItem(item.Id, qty, numbers)));
                }
                if (back.Count == 0) return Api.Error(422, "return_item", "Nothing to return.");
                var no = $"PR-{state.Purchases.Sum(x => x.Returns.Count) + 1:0000}";
                foreach (var (item, row) in back)
                {
                    state.Move(p.StoreId, item.ProductId, item.VariantId, -row.Qty, "purchase_return", no);
                    foreach (var u in state.SerialUnits.Where(u => row.Serials.Contains(u.Number) && u.ProductId == item.ProductId)) u.Status = "returned";
                    if (state.Batches.FirstOrDefault(b => b.BatchNo == item.BatchNo && item.BatchNo.Length > 0 && b.ProductId == item.ProductId
                        && b.VariantId == item.VariantId && b.StoreId == p.StoreId) is { } batch) batch.Qty -= row.Qty;
                }
                var total = back.Sum(x => (long)Math.Round(x.Item.Subtotal * x.Row.Qty / x.Item.Qty, MidpointRounding.AwayFromZero));
                p.Returns.Add(new(no, body.Str("reason").Trim(), total, DateTime.UtcNow, body.Str("client_ref"), [.. back.Select(x => x.Row)]));
                if (p.Items.All(i => PurchaseMath.Returnable(i.Qty, p.Returns.SelectMany(r => r.Items).Select(r => (r.PurchaseItemId, r.Qty)), i.Id) <= 1e-9))
                    p.Status = "returned";
                return Results.Ok(new { @return = ReturnJson(p.Returns[^1]) });
            }
        });
    }

    static bool Has(string text, string q) => text.Contains(q, StringComparison.OrdinalIgnoreCase);

    static IEnumerable<T> Page<T>(List<T> rows, int? limit, int? offset) => rows.Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(limit ?? 25, 1, 500));

    static Purchase? Find(State state, string id) => state.Purchases.FirstOrDefault(p => p.Id == id);

    static IResult Missing() => Api.Error(404, "not_found", "No such purchase order.");

    static IResult NotDraft() => Api.Error(409, "purchase_not_draft", "Only a draft purchase order can be changed.");

    static IResult Refused(string code, string text, List<string> numbers) =>
        Results.Json(new { code, error = text, numbers }, statusCode: 422);

    static object SupplierJson(State state, Supplier s) => new
    {
        s.Id, s.Code, s.Name, s.Email, s.Phone, s.Country, s.City, s.Address, s.TaxNo, s.OpeningBalance, s.CreditLimit, s.Status,
        outstanding = state.OwedTo(s),
    };

    static IResult? Fill(Supplier s, JsonObject b)
    {
        if (b.Str("name").Trim().Length == 0) return Api.Error(422, "supplier_name", "A supplier needs a name.");
        if (b.Long("opening_balance") < 0 || b.Long("credit_limit") < 0) return Api.Error(422, "money", "Amounts cannot be negative.");
        (s.Name, s.Email, s.Phone, s.Country, s.City, s.Address, s.TaxNo) =
            (b.Str("name").Trim(), b.Str("email"), b.Str("phone"), b.Str("country"), b.Str("city"), b.Str("address"), b.Str("tax_no"));
        (s.OpeningBalance, s.CreditLimit, s.Status) = (b.Long("opening_balance"), b.Long("credit_limit"), b["status"] is null || b.Bool("status"));
        return null;
    }

    /// <summary>Header and lines from the form's body; refused whole when a line has no product, no quantity or a negative amount.</summary>
    static IResult? Fill(State state, Purchase p, JsonObject b)
    {
        var items = b.List("items").ToList();
        if (items.Count == 0) return Api.Error(422, "purchase_lines", "A purchase order needs at least one line.");
        if (items.Any(i => state.Product(i.Str("product_id")) is null)) return Api.Error(422, "product_unknown", "A line names an unknown product.");
        if (items.Any(i => i.Num("qty") <= 0)) return Api.Error(422, "purchase_qty", "Every line needs a quantity above zero.");
        if (items.Any(i => i.Long("unit_cost") < 0 || i.Long("discount") < 0 || i.Long("tax") < 0)
            || b.Long("order_tax") < 0 || b.Long("shipping") < 0 || b.Long("discount") < 0) return Api.Error(422, "money", "Amounts cannot be negative.");
        if (b.Str("supplier_id").Length > 0 && state.SupplierOf(b.Str("supplier_id")) is null) return Api.Error(422, "supplier_unknown", "No such supplier.");
        var store = b.Str("store_id").Length > 0 ? b.Str("store_id") : state.Stores[0].Id;
        if (state.Stores.All(s => s.Id != store)) return Api.Error(422, "store_unknown", "No such store.");
        (p.SupplierId, p.StoreId, p.SupplierInvoiceNo, p.Date, p.DueDate, p.Note) =
            (b.Str("supplier_id"), store, b.Str("supplier_invoice_no"), b.Str("date"), b.Str("due_date"), b.Str("note"));
        (p.OrderTax, p.Shipping, p.Discount) = (b.Long("order_tax"), b.Long("shipping"), b.Long("discount"));
        p.Items = [.. items.Select(i => new PurchaseItem
        {
            Id = Guid.NewGuid().ToString("N"), ProductId = i.Str("product_id"), VariantId = i.Str("variant_id"),
            Name = i.Str("name").Length > 0 ? i.Str("name") : state.Product(i.Str("product_id"))!.Name, Code = i.Str("code"),
            Qty = i.Num("qty"), Unit = i.Str("unit").Length > 0 ? i.Str("unit") : state.Product(i.Str("product_id"))!.Unit,
            UnitCost = i.Long("unit_cost"), Discount = i.Long("discount"), Tax = i.Long("tax"),
            BatchNo = i.Str("batch_no"), ExpiresAt = i.Str("expires_at"), Serials = [.. Serials.Read(i, "serials")],
        })];
        return null;
    }

    /// <summary>Books the goods in at the order's store: stock, batches with expiry, serial units and the
    /// product's average cost. Nothing is booked when a serial number is wrong.</summary>
    static IResult? Receive(State state, Purchase p)
    {
        foreach (var i in p.Items.Where(i => state.Product(i.ProductId)!.HasSerial || i.Serials.Count > 0))
            if (i.Serials.Count != i.Qty || i.Serials.Distinct().Count() != i.Serials.Count)
                return Api.Error(422, "serial_count", $"{i.Name} needs one distinct serial number for each of its {i.Qty:0.####} pieces.");
        var taken = p.Items.SelectMany(i => i.Serials).Where(n => state.SerialUnits.Any(u => u.Number == n && u.Status == "in_stock")).ToList();
        if (taken.Count > 0) return Refused("serial_taken", "These serial numbers are already in stock", taken);
        foreach (var i in p.Items)
        {
            var product = state.Product(i.ProductId)!;
            var variant = product.Variants.FirstOrDefault(v => v.Id == i.VariantId);
            var before = Math.Max(0, state.Qty("", i.ProductId, i.VariantId));
            var cost = (long)Math.Round((before * (variant?.Cost ?? product.Cost) + (double)i.Subtotal) / (before + i.Qty), MidpointRounding.AwayFromZero);
            if (variant is null) product.Cost = cost; else variant.Cost = cost;
            state.Move(p.StoreId, i.ProductId, i.VariantId, i.Qty, "purchase", p.NoRef);
            foreach (var n in i.Serials)
                state.SerialUnits.Add(new SerialUnit { Id = Guid.NewGuid().ToString("N"), ProductId = i.ProductId, VariantId = i.VariantId, StoreId = p.StoreId, Number = n });
            if (i.BatchNo.Length == 0) continue;
            var batch = state.Batches.FirstOrDefault(b => b.BatchNo == i.BatchNo && b.ProductId == i.ProductId && b.VariantId == i.VariantId && b.StoreId == p.StoreId);
            if (batch is null) state.Batches.Add(batch = new Batch { Id = Guid.NewGuid().ToString("N"), ProductId = i.ProductId, VariantId = i.VariantId, StoreId = p.StoreId, BatchNo = i.BatchNo });
            batch.Qty += i.Qty;
            if (i.ExpiresAt.Length > 0) batch.ExpiresAt = i.ExpiresAt;
        }
        p.Status = "received";
        return null;
    }

    static object PurchaseJson(State state, Purchase p) => new
    {
        purchase = new
        {
            p.Id, p.NoRef, p.Status, supplier = state.SupplierOf(p.SupplierId)?.Name ?? "", p.SupplierId, p.StoreId, p.Date, p.DueDate,
            p.SupplierInvoiceNo, p.Note, p.Subtotal, p.OrderTax, p.Shipping, p.Discount, p.Total, p.Paid, returned_total = p.Returned, owed = p.Owed,
        },
        items = p.Items.Select(i => new
        {
            i.Id, i.ProductId, i.VariantId, i.Name, i.Code, i.Qty, i.Unit, i.UnitCost, i.Subtotal, i.Discount, i.Tax, i.BatchNo, i.ExpiresAt, i.Serials,
        }),
        payments = p.Payments.Select(x => new { x.Date, x.Method, x.Reference, x.Note, x.Amount }),
    };

    static object ReturnJson(PurchaseReturn r) => new
    {
        r.NoRef, r.Reason, r.Total, created_at = r.CreatedAt.ToString("O"),
        items = r.Items.Select(i => new { i.PurchaseItemId, i.Qty, i.Serials }),
    };
}
