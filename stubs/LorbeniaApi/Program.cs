// Stand-in for the Lorbenia cloud API, which is not available here: a small ASP.NET Core program on
// http://localhost:3110 whose state lives in memory, seeded at start from seed.json. Each area's
// endpoints are mapped by one call below; every answer is computed from the state.
using System.Text.Json;

namespace Lorbenia.Api;

public static class Api
{
    public const string Url = "http://localhost:3110";

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The host with its state (a <see cref="State"/> service), not yet started.</summary>
    public static WebApplication Build(string[]? args = null, string url = Url)
    {
        var builder = WebApplication.CreateSlimBuilder(args ?? []);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls(url); // --urls wins
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var state = State.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        app.MapDriver(state);
        app.MapAuth(state);
        app.MapHome(state);
        app.MapPos(state);
        app.MapSales(state);
        app.MapOrders(state);
        app.MapCatalog(state);
        app.MapInventory(state);
        app.MapPurchasing(state);
        app.MapSupport(state);
        app.MapNotifications(state);
        app.MapReports(state);
        app.MapLabels(state);
        return app;
    }

    /// <summary>The error envelope the clients read: a machine code and a detail text.</summary>
    public static IResult Error(int status, string code, string error = "") =>
        Results.Json(new { code, error = error.Length > 0 ? error : code }, statusCode: status);
}
