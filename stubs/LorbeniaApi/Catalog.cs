using System.Text.Json;
using System.Text.Json.Nodes;
using Lorbenia.Core.Catalog;
using Lorbenia.Core.Net;

namespace Lorbenia.Api;

/// <summary>Pictures uploaded through /catalog/media, by their key (tenants/…); never seeded.</summary>
public sealed partial class State
{
    public readonly Dictionary<string, (string Type, byte[] Bytes)> Media = [];
}

/// <summary>The back office's catalog: products (list, read, create with opening stock, edit, packing and
/// quantity tiers), categories, brands and units, the stores, the stock per outlet and product pictures.
/// A product made here is the same <see cref="Product"/> the till sells.</summary>
public static class CatalogEndpoints
{
    /// <summary>Fields of a product the form's payload may not overwrite directly.</summary>
    static readonly string[] Kept = ["id", "stock", "variants", "modifiers", "units", "barcodes", "tiers"];

    public static void MapCatalog(this WebApplication app, State state)
    {
        app.MapGet("/stores", (HttpContext http) => Locked(state, http, () =>
            Results.Ok(new { stores = state.Stores.Select(s => new { s.Id, s.Name, s.Code, is_demo = false }) })));

        app.MapGet("/catalog/products", (HttpContext http, int? limit, int? offset, string? search, string? category_id, string? status) =>
            Locked(state, http, () =>
            {
                var text = (search ?? "").Trim();
                var found = state.Products.Where(p => (text.Length == 0 || Matches(p, text))
                        && (string.IsNullOrEmpty(category_id) || p.CategoryId == category_id || p.SubCategoryId == category_id)
                        && (status is not ("active" or "inactive") || p.Status == (status == "active")))
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
                return Results.Ok(new
                {
                    products = found.Skip(offset ?? 0).Take(limit ?? 25).Select(p => new
                    {
                        p.Id, p.Name, p.Code, p.Unit, p.Price, p.Status, p.Type, p.CategoryId, p.ImageUrl, p.Cost, p.HasSerial,
                    }),
                    total = found.Count,
                });
            }));

        app.MapPost("/catalog/products", (HttpContext http, JsonObject body) => Locked(state, http, () =>
        {
            if (body.Str("name").Trim().Length == 0) return Api.Error(422, "validation_failed", "A product needs a name.");
            if (Serials(body).Intersect(state.SerialUnits.Select(u => u.Number), StringComparer.OrdinalIgnoreCase).FirstOrDefault() is { } taken)
                return Api.Error(409, "serial_exists", $"Serial number {taken} is already in stock.");
            var product = Apply(new Product { Id = "p" + Guid.NewGuid().ToString("N")[..8] }, body);
            var store = state.StoreOf(body.Str("store_id")).Id;
            Save(state, product, body, store);
            state.Products.Add(product);
            Open(state, store, product, "", body);
            return Results.Ok(new { product = new { product.Id } });
        }));

        app.MapGet("/catalog/products/{id}", (HttpContext http, string id) => Found(state, http, id, p =>
        {
            var product = Node(p);
            foreach (var key in new[] { "stock", "modifiers", "units", "barcodes", "tiers", "store_settings" }) product.Remove(key);
            foreach (var v in product["variants"]!.AsArray()) v!.AsObject().Remove("stock");
            return Results.Ok(new { product, store_settings = p.StoreSettings });
        }));

        app.MapPatch("/catalog/products/{id}", (HttpContext http, string id, JsonObject body) => Found(state, http, id, p =>
        {
            if (body.ContainsKey("name") && body.Str("name").Trim().Length == 0) return Api.Error(422, "validation_failed", "A product needs a name.");
            var product = Apply(p, body);
            Save(state, product, body, state.StoreOf(body.Str("store_id")).Id);
            state.Products[state.Products.IndexOf(p)] = product;
            return Results.Ok(new { product = new { product.Id } });
        }));

        app.MapGet("/catalog/products/{id}/packing", (HttpContext http, string id) => Found(state, http, id, p => Results.Ok(new
        {
            units = p.Units.OrderBy(u => u.Position).Select(u => new { u.Name, u.Factor, u.Price, u.VariantId }),
            barcodes = p.Barcodes.Select(b => new
            {
                b.Code, unit = p.Units.FirstOrDefault(u => u.Id == b.UnitId)?.Name ?? "",
                variant_code = p.Variants.FirstOrDefault(v => v.Id == b.VariantId)?.Code ?? "",
            }),
        })));

        app.MapGet("/catalog/products/{id}/qty-tiers", (HttpContext http, string id) => Found(state, http, id, p =>
            Results.Ok(new { tiers = p.Tiers.OrderBy(t => t.VariantId).ThenBy(t => t.MinQty) })));

        app.MapPut("/catalog/products/{id}/qty-tiers", (HttpContext http, string id, JsonObject body) => Found(state, http, id, p =>
        {
            if (!state.Entitlements.GetValueOrDefault("qty_pricing"))
                return Api.Error(403, "plan_feature_unavailable", "Quantity pricing is a paid add-on.");
            p.Tiers = [.. body.List("tiers").Select(t => new QtyTier { VariantId = t.Str("variant_id"), MinQty = t.Num("min_qty"), UnitPrice = t.Long("unit_price") })];
            return Results.Ok(new { tiers = p.Tiers });
        }));

        app.MapGet("/pos/stock-check", (HttpContext http, int? limit, string? q, string? store_id) => Locked(state, http, () =>
        {
            var text = (q ?? "").Trim();
            var items = state.Products.Where(p => text.Length == 0 || Matches(p, text))
                .SelectMany(p => p.Variants.Count == 0 ? [(p, Id: "", p.Name)] : p.Variants.Select(v => (p, v.Id, v.Name)).ToArray())
                .Take(limit ?? 50).Select(i =>
                {
                    var stocks = state.Stores.OrderBy(s => s.Id != store_id)
                        .Select(s => new { store_id = s.Id, store_name = s.Name, qty = state.Qty(s.Id, i.p.Id, i.Id) }).ToList();
                    return new
                    {
                        product_id = i.p.Id, variant_id = i.Id, i.Name, tracks_stock = i.p.Type is "standard" or "variant",
                        stock_total = stocks.Sum(s => s.qty), stocks,
                    };
                });
            return Results.Ok(new { items });
        }));

        MapList(app, state, "categories", s => s.Categories, (c, b) =>
        {
            var parent = b.Str("parent_id");
            if (parent.Length > 0 && state.Categories.All(p => p.Id != parent)) return Api.Error(404, "not_found", "No such parent category.");
            c.ParentId = parent;
            return null;
        }, id =>
        {
            state.Categories.RemoveAll(c => c.ParentId == id);
            foreach (var p in state.Products.Where(p => p.CategoryId == id || p.SubCategoryId == id))
                (p.CategoryId, p.SubCategoryId) = p.CategoryId == id ? ("", "") : (p.CategoryId, "");
        });
        MapList(app, state, "brands", s => s.Brands, (b, body) =>
        {
            if (body.ContainsKey("image_url")) (b.ImageUrl, b.Description, b.BannerUrl) = (body.Str("image_url"), body.Str("description"), body.Str("banner_url"));
            if (body["status"] is JsonValue) b.Status = body.Bool("status");
            return null;
        }, id => { foreach (var p in state.Products.Where(p => p.BrandId == id)) p.BrandId = ""; });
        MapList(app, state, "units", s => s.UnitNames, (u, b) =>
        {
            if (b.Str("short").Trim().Length == 0) return Api.Error(422, "validation_failed", "A unit needs a short name.");
            u.Short = b.Str("short").Trim();
            return null;
        }, _ => { });

        app.MapPost("/catalog/media", async (HttpContext http) =>
        {
            lock (state.Gate) if (AuthEndpoints.Who(state, http, out _) is { } refused) return refused;
            var file = http.Request.HasFormContentType ? (await http.Request.ReadFormAsync()).Files["file"] : null;
            if (file is null) return Api.Error(422, "validation_failed", "No file was sent.");
            if (MediaKeys.Check(file.FileName, file.Length) is { } refusal) return Api.Error(422, refusal.Replace("catalog.err.", ""), refusal);
            using var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
            var key = $"tenants/{state.Tenant.Id}/products/{Guid.NewGuid():N}{ext}";
            lock (state.Gate) state.Media[key] = (ext is ".jpg" or ".jpeg" ? "image/jpeg" : "image/" + ext[1..], bytes.ToArray());
            return Results.Ok(new { url = $"{http.Request.Scheme}://{http.Request.Host}/{key}", key });
        });

        app.MapDelete("/catalog/media", (HttpContext http, string? key) => Locked(state, http, () =>
            state.Media.Remove(key ?? "") ? Results.Ok(new { }) : Api.Error(404, "not_found", "No such picture.")));

        // Pictures are fetched without credentials, as a browser or the image cache does.
        app.MapGet("/tenants/{**rest}", (string rest) =>
        {
            lock (state.Gate)
                return state.Media.TryGetValue("tenants/" + rest, out var m) ? Results.Bytes(m.Bytes, m.Type) : Results.NotFound();
        });
        app.MapGet("/public/seed/{name}", (string name) =>
        {
            var file = Path.Combine(AppContext.BaseDirectory, "public", "seed", Path.GetFileName(name));
            return File.Exists(file) ? Results.File(file, "image/png") : Results.NotFound();
        });
    }

    /// <summary>List, create, rename and delete of one small list the product form picks from.</summary>
    static void MapList<T>(WebApplication app, State state, string path, Func<State, List<T>> list, Func<T, JsonObject, IResult?> fill,
        Action<string> removed) where T : class, new()
    {
        var one = path == "categories" ? "category" : path[..^1];
        IResult? Set(T row, JsonObject body)
        {
            if (body.Str("name").Trim().Length == 0) return Api.Error(422, "validation_failed", "A name is needed.");
            var refused = fill(row, body);
            if (refused is null) typeof(T).GetProperty("Name")!.SetValue(row, body.Str("name").Trim());
            return refused;
        }
        app.MapGet("/catalog/" + path, (HttpContext http) => Locked(state, http, () => Results.Ok(new Dictionary<string, object> { [path] = list(state) })));
        app.MapPost("/catalog/" + path, (HttpContext http, JsonObject body) => Locked(state, http, () =>
        {
            var row = new T();
            typeof(T).GetProperty("Id")!.SetValue(row, one[0] + Guid.NewGuid().ToString("N")[..8]);
            if (Set(row, body) is { } refused) return refused;
            list(state).Add(row);
            return Results.Ok(new Dictionary<string, object> { [one] = row });
        }));
        Delegate rename = (HttpContext http, string id, JsonObject body) => Locked(state, http, () =>
            list(state).FirstOrDefault(r => Id(r) == id) is not { } row ? Api.Error(404, "not_found", $"No such {one}.")
                : Set(row, body) ?? Results.Ok(new Dictionary<string, object> { [one] = row }));
        app.MapPut("/catalog/" + path + "/{id}", rename);
        app.MapPatch("/catalog/" + path + "/{id}", rename);
        app.MapDelete("/catalog/" + path + "/{id}", (HttpContext http, string id) => Locked(state, http, () =>
        {
            if (list(state).RemoveAll(r => Id(r) == id) == 0) return Api.Error(404, "not_found", $"No such {one}.");
            removed(id);
            return Results.Ok(new { });
        }));
        static string Id(T row) => (string)typeof(T).GetProperty("Id")!.GetValue(row)!;
    }

    static IResult Locked(State state, HttpContext http, Func<IResult> answer)
    {
        lock (state.Gate) return AuthEndpoints.Who(state, http, out _) ?? answer();
    }

    static IResult Found(State state, HttpContext http, string id, Func<Product, IResult> answer) => Locked(state, http, () =>
        state.Product(id) is { } p ? answer(p) : Api.Error(404, "not_found", "No such product."));

    /// <summary>Name, code, a barcode or a variant's code holds the text.</summary>
    static bool Matches(Product p, string text) =>
        p.Name.Contains(text, StringComparison.OrdinalIgnoreCase) || p.Code.Contains(text, StringComparison.OrdinalIgnoreCase)
        || p.Barcodes.Any(b => b.Code.Equals(text, StringComparison.OrdinalIgnoreCase))
        || p.Variants.Any(v => v.Code.Equals(text, StringComparison.OrdinalIgnoreCase));

    static JsonObject Node(Product p) => JsonSerializer.SerializeToNode(p, State.Json)!.AsObject();

    /// <summary>The product with the payload's plain fields written over it (a null text field clears it).</summary>
    static Product Apply(Product p, JsonObject body)
    {
        var node = Node(p);
        foreach (var (key, value) in body)
        {
            if (Kept.Contains(key) || !node.ContainsKey(key)) continue;
            node[key] = value is null && node[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? "" : value?.DeepClone();
        }
        return node.Deserialize<Product>(State.Json)!;
    }

    /// <summary>Writes the payload's variants (new ones with their opening stock) and packing onto the product.</summary>
    static void Save(State state, Product p, JsonObject body, string store)
    {
        if (body["variants"] is JsonArray variants)
        {
            var old = p.Variants;
            p.Variants = [];
            foreach (var v in variants.OfType<JsonObject>())
            {
                var row = old.FirstOrDefault(o => o.Id == v.Str("id")) ?? new Variant { Id = "v" + Guid.NewGuid().ToString("N")[..8] };
                (row.Code, row.Name, row.Price, row.WholesalePrice) = (v.Str("code"), v.Str("name"), v.Long("price"), v.Long("wholesale_price"));
                if (v.ContainsKey("cost")) row.Cost = v.Long("cost");
                if (v["attributes"] is JsonObject a) row.Attributes = a.ToDictionary(x => x.Key, x => x.Value?.ToString() ?? "");
                p.Variants.Add(row);
                if (!old.Contains(row)) Open(state, store, p, row.Id, v);
            }
        }
        if (body["packing"] is not JsonObject packing) return;
        var units = p.Units.Where(u => u.VariantId.Length > 0).ToList();
        var position = 0;
        foreach (var u in packing.List("units"))
            units.Add(new PackUnit
            {
                Id = p.Units.FirstOrDefault(o => o.VariantId.Length == 0 && o.Name == u.Str("name"))?.Id ?? "pu" + Guid.NewGuid().ToString("N")[..8],
                Name = u.Str("name"), Factor = u.Num("factor"), Price = u["price"] is JsonValue ? u.Long("price") : null, Position = ++position,
            });
        p.Units = units;
        p.Barcodes = [.. packing.List("barcodes").Select(b => new Barcode
        {
            Code = b.Str("code"),
            UnitId = units.FirstOrDefault(u => u.VariantId.Length == 0 && b.Str("unit").Length > 0 && u.Name == b.Str("unit"))?.Id,
            VariantId = p.Variants.FirstOrDefault(v => b.Str("variant_code").Length > 0 && v.Code == b.Str("variant_code"))?.Id ?? "",
        })];
    }

    static IEnumerable<string> Serials(JsonObject body) =>
        body.List("variants").Prepend(body).SelectMany(o => (o["opening_serials"] as JsonArray ?? []).Select(s => s?.ToString() ?? "")).Where(s => s.Length > 0);

    /// <summary>Books an opening balance: each serial number as one unit in stock, else the opening quantity.</summary>
    static void Open(State state, string store, Product p, string variant, JsonObject from)
    {
        var serials = (from["opening_serials"] as JsonArray ?? []).Select(s => s?.ToString() ?? "").Where(s => s.Length > 0).ToList();
        foreach (var number in serials)
        {
            state.SerialUnits.Add(new SerialUnit { Id = "su" + Guid.NewGuid().ToString("N")[..8], ProductId = p.Id, VariantId = variant, StoreId = store, Number = number });
            state.Move(store, p.Id, variant, 1, "opening", p.Id);
        }
        if (serials.Count == 0 && from.Num("opening_stock") is var qty and not 0) state.Move(store, p.Id, variant, qty, "opening", p.Id);
    }
}
