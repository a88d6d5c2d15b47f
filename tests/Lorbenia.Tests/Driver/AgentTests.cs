using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Lorbenia.Driver.Agent;
using Lorbenia.Driver.Services;
using Xunit;

namespace Lorbenia.Tests.Driver;

[Collection("driver")]
public sealed class AgentTests(DriverFixture f)
{
    [Fact]
    public async Task WebAppPrintsReceiptsAndLabelsAndListsJobs()
    {
        // Printing is blocked while the driver is not paired.
        await f.Paired();
        f.UsePrinter("receipt");
        f.UsePrinter("label");
        using var agent = f.Agent();
        var before = f.Jobs().Length;

        // The line total is qty × price: 2 × 2500000 = 5000000.
        var receipt = await agent.PostAsJsonAsync("/v1/print", new { id = "r-1", kind = "receipt", receipt = new { receipt = new
        {
            store = "Toko Sinar Jaya", cashier = "Sari", lines = new[] { new { name = "Kopi Susu", qty = 2, price = 2500000, total = 5000000 } },
            total = 5000000, paid = 5000000, method = "cash",
        } } });
        var label = await agent.PostAsJsonAsync("/v1/print", new { id = "l-1", kind = "label", label = new
        {
            items = new[] { new { name = "Roti Bakar", code = "8990000000017", price = 1800000, copies = 2 } },
        } });

        Assert.Equal(HttpStatusCode.OK, receipt.StatusCode);
        Assert.Equal("printed", (await receipt.Content.ReadFromJsonAsync<JsonObject>())!["status"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.OK, label.StatusCode);
        // Waits for both jobs, the receipt and the label, after the ones already kept.
        var printed = await f.Printed(before, 2);
        Assert.Contains(printed, p => p.Contains("Kopi Susu"));
        // The label printer set by UsePrinter gives no language, and its job comes out as ZPL.
        Assert.Contains(printed, p => p.Contains("Roti Bakar") && p.Contains("^XA"));
        var jobs = await agent.GetFromJsonAsync<JsonObject>("/v1/jobs");
        Assert.Contains(jobs!["jobs"]!.AsArray(), j => j!["id"]!.GetValue<string>() == "r-1" && j["state"]!.GetValue<string>() == "printed");
        var health = await agent.GetFromJsonAsync<JsonObject>("/v1/health");
        Assert.Equal("active", health!["state"]!.GetValue<string>());
        Assert.True(health["printers"]!["receipt"]!["configured"]!.GetValue<bool>());
    }

    [Fact]
    public async Task PrinterTestAndTemplateRoutes()
    {
        f.UsePrinter("receipt");
        // A printer with default settings cannot print, so its test answers Conflict.
        Hub.Settings.SetPrinter("bar", new Lorbenia.Hardware.PrinterConfig());
        using var agent = f.Agent();
        var before = f.Jobs().Length;

        Assert.Equal(HttpStatusCode.OK, (await agent.PostAsync("/v1/printers/receipt/test", null)).StatusCode);
        Assert.Single(await f.Printed(before, 1));
        Assert.Equal(HttpStatusCode.Conflict, (await agent.PostAsync("/v1/printers/bar/test", null)).StatusCode);

        Assert.NotNull((await agent.GetFromJsonAsync<JsonObject>("/v1/printers"))!["ports"]);
        // No scale is attached, so the reading is never stable.
        Assert.False((await agent.GetFromJsonAsync<JsonObject>("/v1/scale"))!["stable"]!.GetValue<bool>());

        await agent.PostAsJsonAsync("/v1/templates", new { id = "shelf", name = "Shelf", width_mm = 40, height_mm = 20 });
        Assert.Contains("\"shelf\"", await agent.GetStringAsync("/v1/templates"));
        await agent.DeleteAsync("/v1/templates/shelf");
        Assert.DoesNotContain("\"shelf\"", await agent.GetStringAsync("/v1/templates"));
        // The delete reaches the saved settings, not only the route's answer.
        Assert.DoesNotContain(Hub.Settings.Templates, t => t.Id == "shelf");
    }

    [Fact]
    public async Task BrowserPreflightIsAnsweredForTheWebAppOnly()
    {
        using var agent = f.Agent();
        HttpRequestMessage Preflight(string origin) => new(HttpMethod.Options, "/v1/print")
            { Headers = { { "Origin", origin }, { "Access-Control-Request-Method", "POST" } } };

        // The fixture's client already sends this web app origin by default.
        var allowed = await agent.SendAsync(Preflight("http://localhost:3121"));
        Assert.Equal(HttpStatusCode.NoContent, allowed.StatusCode);
        Assert.Equal("http://localhost:3121", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("POST", allowed.Headers.GetValues("Access-Control-Allow-Methods").Single());
        Assert.Contains("content-type", allowed.Headers.GetValues("Access-Control-Allow-Headers").Single());
        // Ordinary answers echo the allowed origin too, not just the preflight.
        Assert.Equal("http://localhost:3121", (await agent.GetAsync("/v1/health")).Headers.GetValues("Access-Control-Allow-Origin").Single());

        var refused = await agent.SendAsync(Preflight("https://evil.example"));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        // A refused preflight carries no allow-origin header at all.
        Assert.False(refused.Headers.Contains("Access-Control-Allow-Origin"));
    }

    /// <summary>
    /// Origins compare without regard to case. A request with no Origin is served. The Host must
    /// name this computer even when the origin is allowed. An Origin of "null" is refused. An
    /// unknown path is 404 only after Host and Origin pass.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1:37410", null, "/v1/health", 200)]
    [InlineData("localhost:37410", "HTTP://LOCALHOST:3121", "/v1/health", 200)]
    [InlineData("localhost:37410", "https://app.lorbenia.com", "/v1/nothing", 404)]
    [InlineData("evil.example", "https://app.lorbenia.com", "/v1/health", 403)]
    [InlineData("127.0.0.1:37410", "https://evil.example", "/v1/health", 403)]
    [InlineData("127.0.0.1:37410", "null", "/v1/health", 403)]
    public async Task OnlyTheWebAppOnThisComputerIsServed(string host, string? origin, string path, int status)
    {
        // The API is called directly because HttpClient would set Host from its base address.
        var api = new AgentApi(Hub.Settings, Hub.Link, Hub.Print, Hub.Peripherals);
        var headers = new Dictionary<string, string> { ["Host"] = host };
        if (origin is not null) headers["Origin"] = origin;
        Assert.Equal(status, (await api.Handle(new AgentRequest("GET", path, headers, []), CancellationToken.None)).Status);
    }
}
