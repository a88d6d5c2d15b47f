using System.Drawing.Printing;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Lorbenia.Hardware;

/// <summary>What a printer reports; the dashboard shows it as
/// <c>driver.state.&lt;name&gt;</c>.</summary>
public enum PrinterState { Unknown, Ready, Offline, PaperOut, Error, Missing, Off }

/// <summary>The way a print job's bytes reach the printer.</summary>
public interface ITransport
{
    Task Send(byte[] data, CancellationToken ct);
}

/// <summary>A raw TCP printer port (JetDirect, 9100 by default): one
/// connection a job.</summary>
public sealed class NetworkTransport(string host, int port = PrinterConfig.DefaultPort) : ITransport
{
    public async Task Send(byte[] data, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                limit.CancelAfter(TimeSpan.FromSeconds(5));
                try { await client.ConnectAsync(host, port, limit.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new HardwareException($"{host}:{port}: no answer");
                }
            }
            var stream = client.GetStream();
            await stream.WriteAsync(data, ct);
            await stream.FlushAsync(ct);
            client.Client.Shutdown(SocketShutdown.Send);
        }
        catch (Exception e) when (e is SocketException or IOException)
        {
            throw new HardwareException($"{host}:{port}: {e.Message}");
        }
    }
}

/// <summary>A printer on a serial port.</summary>
public sealed class SerialTransport(string port, int baud = 9600) : ITransport
{
    public Task Send(byte[] data, CancellationToken ct) => Task.Run(() =>
    {
        using var link = new SerialLink(port, baud).Open();
        link.Write(data);
    }, ct);
}

/// <summary>A Windows printer: the bytes go to the spooler as one RAW job,
/// past the printer driver.</summary>
public sealed class SpoolerTransport(string printer) : ITransport
{
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool OpenPrinter(string name, out nint handle, nint defaults);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int StartDocPrinter(nint handle, int level, in DocInfo1 info);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool StartPagePrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool WritePrinter(nint handle, byte[] data, int size, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndPagePrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndDocPrinter(nint handle);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(nint handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DocInfo1
    {
        public string Name;
        public string? Output;
        public string Datatype;
    }

    public Task Send(byte[] data, CancellationToken ct) => Task.Run(() =>
    {
        if (!OperatingSystem.IsWindows()) throw new HardwareException($"{printer}: no Windows spooler");
        if (!OpenPrinter(printer, out nint h, 0)) throw Failed("printer not found");
        try
        {
            if (StartDocPrinter(h, 1, new DocInfo1 { Name = "Lorbenia", Datatype = "RAW" }) == 0) throw Failed("job refused");
            try
            {
                StartPagePrinter(h);
                if (!WritePrinter(h, data, data.Length, out int written) || written != data.Length) throw Failed("write failed");
                EndPagePrinter(h);
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }, ct);

    HardwareException Failed(string what) => new($"{printer}: {what} ({Marshal.GetLastPInvokeError()})");
}

/// <summary>The printers and ports a printer can be set up on.</summary>
public static class Devices
{
    /// <summary>The Windows spooler's printers; none off Windows.</summary>
    public static IReadOnlyList<string> Printers() =>
        OperatingSystem.IsWindows() ? PrinterSettings.InstalledPrinters.Cast<string>().ToList() : [];

    public static IReadOnlyList<string> SerialPorts() =>
        SerialPort.GetPortNames().Distinct().Order(StringComparer.OrdinalIgnoreCase).ToList();
}
