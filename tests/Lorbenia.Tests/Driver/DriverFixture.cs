using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Lorbenia.Driver.Services;
using ApiHost = Lorbenia.Api.Api;
using State = Lorbenia.Api.State;
using Lorbenia.Hardware;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Lorbenia.Tests.Driver;

/// <summary>The API stand-in on the address the build bakes in, started once for the whole test run.</summary>
public static class ApiStandIn
{
    private static readonly Lazy<Task<WebApplication>> App = new(async () =>
    {
        var app = ApiHost.Build(url: Lorbenia.Core.Net.Endpoint.Origin);
        await app.StartAsync();
        return app;
    });

    public static async Task<State> Start() => (await App.Value).Services.GetRequiredService<State>();
}

/// <summary>The driver as the program joins it (Hub, agent on a free port, queue running) in a data folder of its own,
/// with the API stand-in and the printer stand-in.</summary>
public sealed class DriverFixture : IAsyncLifetime
{
    private readonly CancellationTokenSource stop = new();
    private Process printer = null!;

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "lorbenia-driver-" + Guid.NewGuid().ToString("N")[..8]);
    public string Prints => Path.Combine(Folder, "prints");
    public int PrinterPort { get; } = FreePort();
    public State Api { get; private set; } = null!;

    public async ValueTask InitializeAsync()
    {
        // Must come before Hub.Init so every driver file lands in this folder.
        Store.Directory = Folder;
        Api = await ApiStandIn.Start();
        printer = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(AppContext.BaseDirectory, "PrinterStandIn.dll"), PrinterPort.ToString(), Prints]) { RedirectStandardOutput = true })!;
        for (var i = 0; i < 100 && await PrinterState(PrinterPort) is false; i++) await Task.Delay(100);
        // Run as at program start, before the Hub is joined.
        Velopack.VelopackApp.Build().Run();
        Hub.Init(FreePort(), background: false);
        // The queue task is not awaited; the stop token ends it on dispose.
        _ = Hub.Print.Queue.Run(stop.Token);
    }

    public ValueTask DisposeAsync()
    {
        // The queue is stopped before the Hub shuts down.
        stop.Cancel();
        Hub.Shutdown();
        printer.Kill();
        return ValueTask.CompletedTask;
    }

    public async Task Paired()
    {
        if (!Hub.Link.Paired) await Hub.Link.Pair("DRV23456", "test", CancellationToken.None);
    }

    public void UsePrinter(string function) =>
        Hub.Settings.SetPrinter(function, new PrinterConfig("network", $"127.0.0.1:{PrinterPort}"));

    public string[] Jobs() => Directory.Exists(Prints) ? [.. Directory.GetFiles(Prints).Order()] : [];

    /// <summary>The jobs the printer stand-in kept after the first <paramref name="before"/>, once <paramref name="count"/> are there.</summary>
    public async Task<List<string>> Printed(int before, int count)
    {
        // Waits up to 50 × 100 ms = 5 s, then returns whatever is there, so callers check the
        // count themselves.
        for (var i = 0; i < 50 && Jobs().Length < before + count; i++) await Task.Delay(100);
        return [.. Jobs()[before..].Select(j => System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(j)))];
    }

    /// <summary>
    /// The Origin header makes each request look like it comes from the web app, which the agent
    /// serves.
    /// </summary>
    public HttpClient Agent() => new() { BaseAddress = new Uri($"http://127.0.0.1:{Hub.Server.Port}"), DefaultRequestHeaders = { { "Origin", "http://localhost:3121" } } };

    /// <summary>Runs <paramref name="work"/> with the driver's files in a folder of their own.</summary>
    public static void Aside(Action<string> work)
    {
        var previous = Store.Directory;
        Store.Directory = Path.Combine(Path.GetTempPath(), "lorbenia-driver-" + Guid.NewGuid().ToString("N")[..8]);
        // The previous folder is put back in finally, even when the work fails.
        try { work(Store.Directory); }
        finally { Store.Directory = previous; }
    }

    internal static async Task<bool> PrinterState(int port)
    {
        try { using var client = new TcpClient(); await client.ConnectAsync(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    }

    internal static int FreePort()
    {
        // Port 0 makes the system pick a free port. It is released at once so the caller can bind
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

[CollectionDefinition("driver")]
public sealed class DriverCollection : ICollectionFixture<DriverFixture>;
