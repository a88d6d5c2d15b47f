using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Api;

/// <summary>The inventory documents: adjustments, stock takes and transfers between outlets. Each one
/// moves stock only through the one ledger (<see cref="State.Move"/>), the same that sales and purchases change.</summary>
public sealed partial class State
{
    public List<StockDoc> Adjustments { get; set; } = [];
    public List<StockDoc> StockTakes { get; set; } = [];
    public List<StockDoc> Transfers { get; set; } = [];

    public string StoreName(string id) => Stores.FirstOrDefault(s => s.Id == id)?.Name ?? "";
}

/// <summary>One stock document; <see cref="Items"/> keep the lines as the client sent them (plus an id).</summary>
public sealed class StockDoc
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string NoRef { get; set; } = "";
    public string Status { get; set; } = "draft";
    public string StoreId { get; set; } = "";
    /// <summary>Destination of a transfer.</summary>
    public string ToStoreId { get; set; } = "";
    public string Date { get; set; } = "";
    public string Expected { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Name { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public List<JsonObject> Items { get; set; } = [];
}

public static class InventoryEndpoints
{
    public static void MapInventory(this WebApplication app, State state)
    {
        app.MapGet("/inventory/stock", (HttpContext http, int? limit, int? offset, string? store, string? search, string? status, string? category) =>
            Locked(state, http, () =>
            {
                var rows = Balances(state, store).Where(r => (category is null || r.Product.CategoryId == category)
                    && (search is null || r.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || r.Code.Contains(search, StringComparison.OrdinalIgnoreCase))).ToList();
                var shown = rows.Where(r => status switch
                {
                    "low" => r.Low,
                    "out" => r.Qty <= 0,
                    "in" => r.Qty > 0,
                    _ => true,
                }).ToList();
                return Results.Ok(new
                {
                    stock = shown.Skip(offset ?? 0).Take(limit ?? 25).Select(r => new
                    {
                        product_id = r.Product.Id, variant_id = r.VariantId, r.Name, r.Code, store_id = r.StoreId,
                        store = state.StoreName(r.StoreId), r.Qty, r.Product.Unit, stock_alert = r.Product.StockAlert, avg_cost = r.Cost, reserved = 0,
                    }),
                    total = shown.Count,
                    widgets = new
                    {
                        low = rows.Count(r => r.Low), @out = rows.Count(r => r.Qty <= 0),
                        valuation = rows.Where(r => r.Qty > 0).Sum(r => (long)Math.Round(r.Qty * r.Cost)), products = rows.Count,
                    },
                });
            }));

        app.MapGet("/inventory/movements", (HttpContext http, int? limit, int? offset, string? store, string? search) =>
            Locked(state, http, () =>
            {
                var found = state.Moves.Select(m => (Move: m, Product: state.Product(m.ProductId)))
                    .Where(x => x.Product is not null && (store is null || x.Move.StoreId == store)
                        && (search is null || x.Product.Name.Contains(search, StringComparison.OrdinalIgnoreCase)))
                    .Reverse().ToList();
                return Results.Ok(new
                {
                    movements = found.Skip(offset ?? 0).Take(limit ?? 50).Select(x => new
                    {
                        product = x.Product!.Name, x.Move.Kind, @ref = x.Move.Reference, qty_delta = x.Move.Qty, created_at = x.Move.At,
                    }),
                    total = found.Count,
                });
            }));

        app.MapGet("/inventory/serials", (HttpContext http, int? limit, string? status, string? product_id, string? variant_id, string? store_id, string? search) =>
            Locked(state, http, () => Results.Ok(new
            {
                serials = state.SerialUnits.Where(u => u.ProductId == product_id && u.VariantId == (variant_id ?? "")
                        && (status is null || u.Status == status) && (store_id is null || u.StoreId == store_id)
                        && (search is null || u.Number.Contains(search, StringComparison.OrdinalIgnoreCase)))
                    .Take(limit ?? 200).Select(u => new { u.Number }),
            })));

        // Adjustments: a posted one books each line in or out at once.
        app.MapGet("/inventory/adjustments", (HttpContext http, int? limit, int? offset, string? store, string? status, string? search) =>
            Locked(state, http, () => Page(state.Adjustments, "adjustments", limit, offset, search,
                d => (store is null || d.StoreId == store) && (status is null || d.Status == status),
                d => new { d.Id, d.NoRef, d.Status, d.Date, d.Reason, items = d.Items.Count })));

        app.MapGet("/inventory/adjustments/{id}", (HttpContext http, string id) => Locked(state, http, () =>
            state.Adjustments.FirstOrDefault(d => d.Id == id) is not { } d ? NotFound()
                : Results.Ok(new { adjustment = new { d.Id, d.NoRef, d.Status, d.Note, d.Date, d.Reason, store_id = d.StoreId }, items = d.Items })));

        app.MapPost("/inventory/adjustments", (HttpContext http, JsonObject body) => Locked(state, http, () =>
        {
            var doc = new StockDoc
            {
                NoRef = $"ADJ-{state.Adjustments.Count + 1:0000}", StoreId = Json.Str(body, "store_id"), Date = Json.Str(body, "date"),
                Reason = Json.Str(body, "reason"), Note = Json.Str(body, "note"), Items = Lines(body),
            };
            if (Invalid(state, doc) is { } bad) return bad;
            if (Json.Str(body, "status") == "submitted" && PostAdjustment(state, doc) is { } refused) return refused;
            state.Adjustments.Add(doc);
            if (doc.Status == "submitted") Changed(state, doc.StoreId);
            return Results.Ok(new { adjustment = new { doc.Id, doc.NoRef, doc.Status } });
        }));

        app.MapPost("/inventory/adjustments/{id}/submit", (HttpContext http, string id) => Locked(state, http, () =>
            state.Adjustments.FirstOrDefault(d => d.Id == id) is not { } d ? NotFound()
                : d.Status != "draft" ? Api.Error(409, "already_posted", "This adjustment is already posted.")
                : PostAdjustment(state, d) ?? Changed(state, d.StoreId) ?? Results.Ok(new { adjustment = new { d.Id, d.NoRef, d.Status } })));

        // Stock takes: the book's quantity is kept per line when the take is made; posting sets stock to the count.
        app.MapGet("/inventory/stock-takes", (HttpContext http, int? limit, int? offset, string? store, string? status, string? search) =>
            Locked(state, http, () => Page(state.StockTakes, "stock_takes", limit, offset, search,
                d => (store is null || d.StoreId == store) && (status is null || d.Status == status),
                d => new { d.Id, d.NoRef, d.Status, count_date = d.Date, store = state.StoreName(d.StoreId), d.Name, items = d.Items.Count })));

        app.MapGet("/inventory/stock-takes/{id}", (HttpContext http, string id) => Locked(state, http, () =>
            state.StockTakes.FirstOrDefault(d => d.Id == id) is not { } d ? NotFound()
                : Results.Ok(new { stock_take = new { d.Id, store_id = d.StoreId, d.Status, d.NoRef, d.Name, d.Note, d.Date }, items = d.Items })));

        app.MapPost("/inventory/stock-takes", (HttpContext http, JsonObject body) => Locked(state, http, () =>
        {
            var doc = new StockDoc
            {
                NoRef = $"ST-{state.StockTakes.Count + 1:0000}", StoreId = Json.Str(body, "store_id"), Name = Json.Str(body, "name"),
                Date = Json.Str(body, "date"), Note = Json.Str(body, "note"), Items = Lines(body),
            };
            if (state.Stores.All(s => s.Id != doc.StoreId)) return Api.Error(422, "validation", "Choose an outlet.");
            foreach (var item in doc.Items)
            {
                if (state.Product(Json.Str(item, "product_id")) is not { } p) return Api.Error(422, "validation", "Unknown product.");
                item["has_serial"] = p.HasSerial;
                item["on_hand"] = state.Qty(doc.StoreId, p.Id, Json.Str(item, "variant_id"));
            }
            state.StockTakes.Add(doc);
            return Results.Ok(new { stock_take = new { doc.Id, doc.NoRef } });
        }));

        app.MapPatch("/inventory/stock-takes/{id}", (HttpContext http, string id, JsonObject body) => Locked(state, http, () =>
        {
            if (state.StockTakes.FirstOrDefault(d => d.Id == id) is not { } d) return NotFound();
            if (d.Status != "draft") return Api.Error(409, "already_posted", "This stock take is already posted.");
            foreach (var count in Json.List(body, "items"))
                if (d.Items.FirstOrDefault(i => Json.Str(i, "id") == Json.Str(count, "id")) is { } item)
                    item["counted_qty"] = Math.Max(0, Json.Num(count, "counted_qty"));
            return Results.Ok(new { stock_take = new { d.Id, d.Status } });
        }));

        app.MapPost("/inventory/stock-takes/{id}/post", (HttpContext http, string id) => Locked(state, http, () =>
        {
            if (state.StockTakes.FirstOrDefault(d => d.Id == id) is not { } d) return NotFound();
            if (d.Status != "draft") return Api.Error(409, "already_posted", "This stock take is already posted.");
            foreach (var item in d.Items)
            {
                string product = Json.Str(item, "product_id"), variant = Json.Str(item, "variant_id");
                var delta = Json.Num(item, "counted_qty") - state.Qty(d.StoreId, product, variant);
                if (Math.Abs(delta) > 1e-9) state.Move(d.StoreId, product, variant, delta, "stock_take", d.NoRef);
            }
            d.Status = "posted";
            Changed(state, d.StoreId);
            return Results.Ok(new { stock_take = new { d.Id, d.Status } });
        }));

        // Transfers: sending takes the stock (and serials) out of the origin, receiving books it in at the destination.
        app.MapGet("/inventory/transfers", (HttpContext http, int? limit, int? offset, string? store, string? status, string? search) =>
            Locked(state, http, () => Page(state.Transfers, "transfers", limit, offset, search,
                d => (store is null || d.StoreId == store || d.ToStoreId == store) && (status is null || d.Status == status),
                d => new
                {
                    d.Id, d.NoRef, d.Status, transfer_date = d.Date, from_store = state.StoreName(d.StoreId),
                    to_store = state.StoreName(d.ToStoreId), items = d.Items.Count,
                })));

        app.MapGet("/inventory/transfers/{id}", (HttpContext http, string id) => Locked(state, http, () =>
            state.Transfers.FirstOrDefault(d => d.Id == id) is not { } d ? NotFound()
                : Results.Ok(new
                {
                    transfer = new { d.Id, d.NoRef, d.Status, d.Note, from_store_id = d.StoreId, to_store_id = d.ToStoreId, transfer_date = d.Date, expected_arrival = d.Expected },
                    items = d.Items,
                })));

        app.MapPost("/inventory/transfers", (HttpContext http, JsonObject body) => Locked(state, http, () =>
        {
            var doc = new StockDoc
            {
                NoRef = $"TR-{state.Transfers.Count + 1:0000}", StoreId = Json.Str(body, "from_store_id"), ToStoreId = Json.Str(body, "to_store_id"),
                Date = Json.Str(body, "transfer_date"), Expected = Json.Str(body, "expected_arrival"), Note = Json.Str(body, "note"), Items = Lines(body),
            };
            if (state.Stores.All(s => s.Id != doc.ToStoreId) || doc.ToStoreId == doc.StoreId)
                return Api.Error(422, "validation", "Choose two different outlets.");
            if ((Invalid(state, doc) ?? Missing(state, doc, doc.Items)) is { } bad) return bad;
            state.Transfers.Add(doc);
            return Results.Ok(new { transfer = new { doc.Id, doc.NoRef, doc.Status } });
        }));

        app.MapPost("/inventory/transfers/{id}/{verb}", (HttpContext http, string id, string verb) => Locked(state, http, () =>
        {
            if (state.Transfers.FirstOrDefault(d => d.Id == id) is not { } d) return NotFound();
            switch (verb, d.Status)
            {
                case ("dispatch", "draft"):
                    if (Missing(state, d, d.Items) is { } missing) return missing;
                    Book(state, d, d.StoreId, -1, "transfer_out", "in_transit");
                    d.Status = "sent";
                    break;
                case ("receive", "sent"):
                    Book(state, d, d.ToStoreId, 1, "transfer_in", "in_stock");
                    d.Status = "received";
                    break;
                case ("cancel", "draft"):
                    d.Status = "canceled";
                    break;
                case ("cancel", "sent"):
                    Book(state, d, d.StoreId, 1, "transfer_cancel", "in_stock");
                    d.Status = "canceled";
                    break;
                case ("dispatch" or "receive" or "cancel", _):
                    return Api.Error(409, "transfer_status", $"A {d.Status} transfer cannot do this.");
                default:
                    return NotFound();
            }
            Changed(state, d.StoreId, d.ToStoreId);
            return Results.Ok(new { transfer = new { d.Id, d.NoRef, d.Status } });
        }));
    }

    static IResult Locked(State state, HttpContext http, Func<IResult> answer)
    {
        lock (state.Gate) return AuthEndpoints.Who(state, http, out _) ?? answer();
    }

    /// <summary>Tells the open tills that the stock of these outlets changed.</summary>
    static IResult? Changed(State state, params string[] stores)
    {
        state.Push(new { type = "change", payload = new { areas = new[] { "stock" }, stores } });
        return null;
    }

    static IResult NotFound() => Api.Error(404, "not_found", "No such document.");

    static IResult Page(List<StockDoc> docs, string key, int? limit, int? offset, string? search, Func<StockDoc, bool> keep, Func<StockDoc, object> row)
    {
        var found = docs.Where(d => keep(d) && (search is null || d.NoRef.Contains(search, StringComparison.OrdinalIgnoreCase)
            || d.Name.Contains(search, StringComparison.OrdinalIgnoreCase))).Reverse().ToList();
        return Results.Json(new JsonObject
        {
            [key] = new JsonArray([.. found.Skip(offset ?? 0).Take(limit ?? 25).Select(d => System.Text.Json.JsonSerializer.SerializeToNode(row(d), State.Json))]),
            ["total"] = found.Count,
        });
    }

    sealed record Balance(Product Product, string VariantId, string StoreId, string Name, string Code, long Cost, double Qty)
    {
        public bool Low => Product.StockAlert > 0 && Qty > 0 && Qty <= Product.StockAlert;
    }

    /// <summary>One row per product or variant and outlet that has ledger rows for it (the first outlet lists every product).</summary>
    static IEnumerable<Balance> Balances(State state, string? store) =>
        from p in state.Products.Where(p => p.Type is not ("service" or "digital"))
        from v in p.Variants.Count > 0 ? p.Variants.Select(v => (Id: v.Id, Name: p.Name + " · " + v.Name, v.Code, v.Cost)) : [(Id: "", p.Name, p.Code, p.Cost)]
        from s in state.Stores.Where(s => store is null || s.Id == store)
        where s == state.Stores[0] || state.Moves.Any(m => m.ProductId == p.Id && m.VariantId == v.Id && m.StoreId == s.Id)
        orderby v.Name, s.Name
        select new Balance(p, v.Id, s.Id, v.Name, v.Code, v.Cost, state.Qty(s.Id, p.Id, v.Id));

    /// <summary>The client's lines, each with an id of its own.</summary>
    static List<JsonObject> Lines(JsonObject body) =>
        [.. Json.List(body, "items").Select(i => { var line = (JsonObject)i.DeepClone(); line["id"] = Guid.NewGuid().ToString("N"); return line; })];

    static IResult? Invalid(State state, StockDoc doc)
    {
        if (state.Stores.All(s => s.Id != doc.StoreId)) return Api.Error(422, "validation", "Choose an outlet.");
        if (doc.Items.Count == 0) return Api.Error(422, "validation", "Add at least one item.");
        foreach (var item in doc.Items)
        {
            if (state.Product(Json.Str(item, "product_id")) is null) return Api.Error(422, "validation", "Unknown product.");
            if (Json.Num(item, "qty") <= 0) return Api.Error(422, "validation", "Every line needs a quantity.");
        }
        return null;
    }

    static IReadOnlyList<string> Numbers(JsonObject item) => Lorbenia.Core.Pos.Serials.Read(item, "serials");

    static List<SerialUnit> Units(State state, JsonObject item, IEnumerable<string> numbers) =>
        [.. state.SerialUnits.Where(u => u.ProductId == Json.Str(item, "product_id") && numbers.Contains(u.Number))];

    /// <summary>The serials of outgoing lines that are not in stock at the document's outlet, refused with their numbers.</summary>
    static IResult? Missing(State state, StockDoc doc, IEnumerable<JsonObject> outgoing)
    {
        var gone = outgoing.SelectMany(i => Numbers(i).Where(n => !Units(state, i, [n]).Any(u => u.Status == "in_stock" && u.StoreId == doc.StoreId))).ToList();
        return gone.Count == 0 ? null
            : Results.Json(new { code = "serial_not_in_stock", error = "Serial numbers not in stock here.", numbers = gone }, statusCode: 409);
    }

    static IResult? PostAdjustment(State state, StockDoc doc)
    {
        var outgoing = doc.Items.Where(i => Json.Str(i, "type") == "subtraction").ToList();
        if (Missing(state, doc, outgoing) is { } missing) return missing;
        var known = doc.Items.Except(outgoing).SelectMany(i => Units(state, i, Numbers(i)).Where(u => u.Status == "in_stock").Select(u => u.Number)).ToList();
        if (known.Count > 0)
            return Results.Json(new { code = "serial_duplicate", error = "Serial numbers already in stock.", numbers = known }, statusCode: 409);
        foreach (var item in doc.Items)
        {
            var sign = outgoing.Contains(item) ? -1 : 1;
            string product = Json.Str(item, "product_id"), variant = Json.Str(item, "variant_id");
            state.Move(doc.StoreId, product, variant, sign * Json.Num(item, "qty"), "adjustment", doc.NoRef, doc.Reason);
            foreach (var number in Numbers(item))
            {
                var unit = Units(state, item, [number]).FirstOrDefault();
                if (unit is null) state.SerialUnits.Add(unit = new SerialUnit { Id = Guid.NewGuid().ToString("N"), ProductId = product, VariantId = variant, Number = number });
                (unit.StoreId, unit.Status) = (doc.StoreId, sign < 0 ? "adjusted_out" : "in_stock");
            }
        }
        doc.Status = "submitted";
        return null;
    }

    /// <summary>Books every line of a transfer at one outlet and moves its serials to the given status there.</summary>
    static void Book(State state, StockDoc doc, string store, int sign, string kind, string serialStatus)
    {
        foreach (var item in doc.Items)
        {
            state.Move(store, Json.Str(item, "product_id"), Json.Str(item, "variant_id"), sign * Json.Num(item, "qty"), kind, doc.NoRef);
            foreach (var unit in Units(state, item, Numbers(item))) (unit.StoreId, unit.Status) = (store, serialStatus);
        }
    }
}
