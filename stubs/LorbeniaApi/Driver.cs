namespace Lorbenia.Api;

/// <summary>The printer driver's link: pair by a store's driver code, check the pairing, search products for labels.</summary>
public static class DriverEndpoints
{
    public sealed record PairRequest(string Code = "", string DeviceName = "");

    public static void MapDriver(this WebApplication app, State state)
    {
        app.MapPost("/driver/pair", (PairRequest body) =>
        {
            lock (state.Gate)
            {
                var store = state.Stores.FirstOrDefault(s => s.DriverCode.Length > 0
                    && s.DriverCode.Equals(body.Code.Trim(), StringComparison.OrdinalIgnoreCase));
                if (store is null) return Api.Error(404, "invalid_code", "No store has this pairing code.");
                var driver = new Driver
                {
                    Id = Guid.NewGuid().ToString("N"), Token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)),
                    Name = body.DeviceName, StoreId = store.Id, LastSeen = DateTime.UtcNow,
                };
                state.Drivers.Add(driver);
                return Results.Ok(Link(state, driver));
            }
        });

        app.MapGet("/driver/link", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Caller(state, http) is not { } driver) return Api.Error(401, "revoked");
                if (driver.Blocked) return Api.Error(403, "rejected");
                driver.LastSeen = DateTime.UtcNow;
                return Results.Ok(Link(state, driver));
            }
        });

        app.MapGet("/driver/products", (HttpContext http, string? search, int? limit, int? offset) =>
        {
            lock (state.Gate)
            {
                if (Caller(state, http) is not { } driver) return Api.Error(401, "revoked");
                if (driver.Blocked) return Api.Error(403, "rejected");
                var q = (search ?? "").Trim();
                var found = state.Products.Where(p => q.Length == 0 || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || p.Code.Contains(q, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Name).ToList();
                var page = found.Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(limit ?? 25, 1, 100))
                    .Select(p => new { p.Id, p.Code, p.Name, p.Price, p.Unit });
                return Results.Ok(new { products = page, total = found.Count, format = state.Money() });
            }
        });
    }

    private static object Link(State state, Driver driver) => new
    {
        token = driver.Token, tenant = state.Tenant.Name, active = state.Tenant.DriverActive, money = state.Money(),
    };

    private static Driver? Caller(State state, HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
        return state.Drivers.FirstOrDefault(d => d.Token == token && token.Length > 0 && !d.Revoked);
    }
}
