using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Api;

/// <summary>Orders from the web shop, worked through their lanes at the store (serials attached before one
/// completes, goods leaving stock when it does), and the kitchen display's tickets.</summary>
public sealed partial class State
{
    /// <summary>Shop orders as the shop keeps them; seeded with a few.</summary>
    public List<JsonObject> ShopOrders { get; set; } = [];

    /// <summary>A shop order's line with its serial state: what the product needs and how many are still missing.</summary>
    public JsonObject OrderLine(JsonObject line)
    {
        var copy = line.DeepClone().AsObject();
        var numbered = Product(line.Str("product_id"))?.HasSerial == true;
        copy["has_serial"] = numbered;
        copy["serials_pending"] = numbered ? Math.Max(0, line.Num("qty") - Lorbenia.Core.Pos.Serials.Read(line, "serials").Count) : 0;
        copy["total"] = (long)Math.Round(line.Long("unit_price") * line.Num("qty"));
        return copy;
    }
}

public static class OrdersEndpoints
{
    public static void MapOrders(this WebApplication app, State state)
    {
        void On(string method, string path, Func<HttpContext, Login, JsonObject, IResult> handle) =>
            app.MapMethods(path, [method], async (HttpContext http) =>
            {
                var body = http.Request.ContentLength is > 0 ? await http.Request.ReadFromJsonAsync<JsonObject>() ?? [] : [];
                lock (state.Gate)
                    return AuthEndpoints.Who(state, http, out var login) ?? handle(http, login, body);
            });
        string R(HttpContext http, string key) => http.Request.RouteValues[key]?.ToString() ?? "";
        long Total(JsonObject o) => o.List("lines").Sum(l => state.OrderLine(l).Long("total"));

        On("GET", "/shop/orders", (_, _, _) => Results.Ok(new
        {
            orders = state.ShopOrders.OrderByDescending(o => o.Str("created_at")).Select(o => new
            {
                id = o.Str("id"), sale_id = o.Str("sale_id"), no_ref = o.Str("no_ref"), customer_name = o.Str("customer_name"), total = Total(o),
                order_status = o.Str("order_status"), payment_status = o.Str("payment_status"), created_at = o.Str("created_at"),
            }),
        }));
        On("GET", "/shop/orders/{id}", (http, _, _) => state.ShopOrders.FirstOrDefault(o => o.Str("id") == R(http, "id")) is not { } o
            ? Api.Error(404, "order_not_found")
            : Results.Ok(new
            {
                order = new
                {
                    customer_name = o.Str("customer_name"), customer_phone = o.Str("customer_phone"), customer_email = o.Str("customer_email"),
                    shipping_address = o.Str("shipping_address"), note = o.Str("note"), total = Total(o),
                    payment_status = o.Str("payment_status"), payment_method = o.Str("payment_method"),
                },
                lines = o.List("lines").Select(state.OrderLine),
            }));

        // Lanes move forward only; completing needs every serial named and takes the goods out of stock;
        // cancelling a paid order takes a manager's approval, and gives back the serials it held.
        On("POST", "/shop/orders/{id}/status", (http, login, body) =>
        {
            if (state.ShopOrders.FirstOrDefault(o => o.Str("id") == R(http, "id")) is not { } o) return Api.Error(404, "order_not_found");
            var from = o.Str("order_status");
            var to = body.Str("status");
            var allowed = (from, to) switch
            {
                ("ordered", "processing" or "delivering") or ("processing", "delivering" or "completed") or ("delivering", "completed") => true,
                ("ordered" or "processing" or "delivering", "canceled") => true,
                _ => false,
            };
            if (!allowed) return Api.Error(409, "status_invalid", $"An order {from} cannot become {to}.");
            var store = o.Str("store_id");
            if (to == "completed" && o.List("lines").Any(l => state.OrderLine(l).Num("serials_pending") > 0))
                return Api.Error(409, "serial_pending", "Attach the serial numbers before completing the order.");
            if (to == "canceled")
            {
                if (state.Mode(login, "orders.cancel") == "deny") return Api.Error(403, "forbidden");
                var (approval, refused) = state.Approved(login, "orders.cancel", "void", body.Str("approval_id"),
                    always: o.Str("payment_status") == "paid" && login.Role != "owner");
                if (refused is not null) return refused;
                if (approval is not null) approval.Used = true;
                foreach (var number in o.List("lines").SelectMany(l => Lorbenia.Core.Pos.Serials.Read(l, "serials")))
                    if (state.SerialUnits.FirstOrDefault(u => u.Number == number && u.Status == "sold") is { } unit)
                    {
                        unit.Status = "in_stock";
                        state.Move(unit.StoreId, unit.ProductId, unit.VariantId, 1, "return", o.Str("id"));
                    }
            }
            if (to == "completed")
                foreach (var l in o.List("lines").Where(l => state.Product(l.Str("product_id")) is { HasSerial: false, Type: not ("service" or "digital") }))
                    state.Move(store, l.Str("product_id"), l.Str("variant_id"), -l.Num("qty"), "sale", o.Str("id"));
            o["order_status"] = to;
            state.Changed(store, "sales", "stock");
            return Results.Ok(new { });
        });

        // Serial numbers attached to an order's lines: each in stock at the store, of the line's product.
        On("POST", "/sales/{id}/serials", (http, _, body) =>
        {
            if (state.ShopOrders.FirstOrDefault(o => o.Str("sale_id") == R(http, "id")) is not { } o) return Api.Error(404, "sale_not_found");
            foreach (var item in body.List("items"))
            {
                if (o.List("lines").FirstOrDefault(l => l.Str("id") == item.Str("sale_item_id")) is not { } line) return Api.Error(404, "line_not_found");
                var numbers = Lorbenia.Core.Pos.Serials.Read(item, "serials");
                var bad = numbers.Where(n => !state.SerialUnits.Any(u => u.Number == n && u.ProductId == line.Str("product_id")
                    && u.StoreId == o.Str("store_id") && u.Status == "in_stock")).ToList();
                if (bad.Count > 0)
                    return Results.Json(new { code = "serial_unavailable", error = "These serial numbers are not in stock: " + string.Join(", ", bad), numbers = bad }, statusCode: 409);
                if (state.OrderLine(line).Num("serials_pending") < numbers.Count) return Api.Error(422, "serial_too_many", "More numbers than pieces.");
                foreach (var n in numbers)
                {
                    var unit = state.SerialUnits.First(u => u.Number == n && u.ProductId == line.Str("product_id"));
                    unit.Status = "sold";
                    state.Move(unit.StoreId, unit.ProductId, unit.VariantId, -1, "sale", o.Str("id"));
                }
                line["serials"] = new JsonArray([.. Lorbenia.Core.Pos.Serials.Read(line, "serials").Concat(numbers).Select(n => (JsonNode)n)]);
            }
            return Results.Ok(new { });
        });

        // The kitchen display: the tickets changed since the cursor (all open ones without one), and moving one on.
        On("GET", "/pos/kitchen", (http, _, _) =>
        {
            var since = http.Request.Query["since"].ToString();
            string Stamp(JsonObject t) => t.Str("updated_at") is { Length: > 0 } u ? u : t.Str("created_at");
            var mine = state.KitchenTickets.Where(t => t.Str("store_id") == http.Request.Query["store_id"].ToString()).ToList();
            return Results.Ok(new
            {
                tickets = mine.Where(t => since.Length > 0 ? string.CompareOrdinal(Stamp(t), since) > 0 : t.Str("status") is not ("served" or "canceled")),
                cursor = mine.Select(Stamp).DefaultIfEmpty(since.Length > 0 ? since : DateTimeOffset.UtcNow.ToString("O")).Max(),
            });
        });
        On("PATCH", "/pos/kitchen/{id}", (http, _, body) =>
        {
            if (state.KitchenTickets.FirstOrDefault(t => t.Str("id") == R(http, "id")) is not { } t) return Api.Error(404, "ticket_not_found");
            if (body.Str("status") is not ("new" or "cooking" or "ready" or "served" or "canceled")) return Api.Error(422, "status_invalid");
            t["status"] = body.Str("status");
            t["updated_at"] = DateTimeOffset.UtcNow.ToString("O");
            return Results.Ok(new { ticket = new { id = t.Str("id"), status = t.Str("status") } });
        });
    }
}
