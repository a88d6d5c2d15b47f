using System.Diagnostics;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Hardware;
using Lorbenia.Tests.Driver;
using Xunit;

namespace Lorbenia.Tests.Devices;

/// <summary>The printer stand-in on a free port for the device tests, started the way the driver's tests start it.</summary>
public sealed class PrinterStand : IAsyncLifetime
{
    private Process printer = null!;
    public int Port { get; } = DriverFixture.FreePort();
    public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;
    public PrinterConfig Network => new("network", $"127.0.0.1:{Port}", 0, 9600, false, false, true);

    public async ValueTask InitializeAsync()
    {
        printer = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(AppContext.BaseDirectory, "PrinterStandIn.dll"), Port.ToString(), Folder]) { RedirectStandardOutput = true })!;
        for (var i = 0; i < 100 && !await DriverFixture.PrinterState(Port); i++) await Task.Delay(100);
    }

    public ValueTask DisposeAsync()
    {
        printer.Kill();
        return ValueTask.CompletedTask;
    }

    /// <summary>The next job the stand-in keeps after <paramref name="before"/> jobs, as text.</summary>
    public async Task<string> Job(int before)
    {
        for (var i = 0; i < 100 && Jobs() <= before; i++) await Task.Delay(50);
        await Task.Delay(100);
        // Job indexes rely on file names sorting in arrival order. Latin1 maps each byte to one
        // char, so raw printer bytes come through unchanged.
        return System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(Directory.GetFiles(Folder).Order().ElementAt(before)));
    }

    public int Jobs() => Directory.GetFiles(Folder).Length;

    /// <summary>Runs a test with these devices saved, then puts back no devices, closing every port.</summary>
    public static async Task With(HardwareConfig config, Func<Task> work)
    {
        // The empty configuration is saved in finally, so a failing test still closes its ports.
        Services.Devices.Save(config);
        try { await work(); }
        finally { Services.Devices.Save(new HardwareConfig()); }
    }
}

/// <summary>A socat pseudo-terminal pair with the serial stand-in answering on one end; the till opens <see cref="Port"/>.</summary>
public sealed class SerialStand : IDisposable
{
    private readonly Process socat, device;
    public string Port { get; }

    public SerialStand(string kind, string arg)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Port = Path.Combine(dir, "till");
        socat = Process.Start("socat", [$"pty,raw,echo=0,link={Port}", $"pty,raw,echo=0,link={dir}/device"]);
        for (var i = 0; i < 100 && !File.Exists(dir + "/device"); i++) Thread.Sleep(50);
        device = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(AppContext.BaseDirectory, "SerialStandIn.dll"), kind, dir + "/device", arg]) { RedirectStandardOutput = true, RedirectStandardInput = true })!;
        device.StandardOutput.ReadLine();   // its end is open
    }

    public void Dispose()
    {
        device.Kill();
        socat.Kill();
    }
}
