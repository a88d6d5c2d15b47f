using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Lorbenia.Hardware;

/* ESC/POS output for receipt and kitchen roll printers: printer
   configuration, live status probing and per-printer job dispatch over
   the network, a serial port or the Windows spooler. */
public sealed record PrinterConfig(string Kind = "none", string Target = "", int Width = 0,
    int Baud = 9600, bool AutoPrint = true, bool DrawerKick = true, bool Cut = true)
{
    public const int DefaultPort = 9100;

    /* Snaps a width to a supported paper size (58, 76 or 80 mm). */
    public static int PaperOf(int width) => width switch
    {
        > 0 and < 80 => width < 76 ? 58 : 76,
        _ => 80,
    };

    /// <summary>
    /// Unlike PaperOf, zero stays 0 so "unset" is not turned into 80.
    /// </summary>
    public static int Choice(int width) => width > 0 ? PaperOf(width) : 0;

    /// <summary>
    /// A positive device width wins over the tenant width. If both are zero the result is 80.
    /// </summary>
    public static int Effective(int device, int tenant) => PaperOf(device > 0 ? device : tenant);

    public ITransport? Transport() => Transport(this);

    public static ITransport? Transport(PrinterConfig c)
    {
        if (c.Target.Length == 0) return null;
        return c.Kind switch
        {
            "spooler" => new SpoolerTransport(c.Target),
            "serial" => new SerialTransport(c.Target, c.Baud),
            "network" when Address(c.Target) is ({ } host, var port) => new NetworkTransport(host, port),
            _ => null,
        };
    }

    public static (string Host, int Port)? Address(string target)
    {
        int i = target.LastIndexOf(':');
        if (i <= 0) return target.Length > 0 && i < 0 ? (target, DefaultPort) : null;
        return int.TryParse(target[(i + 1)..], out int p) && p is > 0 and < 65536
            ? (target[..i], p) : null;
    }
}

/* Live printer state for the dashboard.  Spooler (Windows) and ESC/POS
   status replies fold through pure mappings; a vanished serial port or
   unreachable network printer reads Offline. */
public static class PrinterProbe
{
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool OpenPrinter(string name, out nint handle, nint defaults);

    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetPrinter(nint handle, int level, nint buffer, int size, out int needed);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    static extern bool ClosePrinter(nint handle);

    /* Printer status and attribute flag values. */
    const int Paused = 0x1, Error = 0x2, PendingDeletion = 0x4, PaperJam = 0x8, PaperOut = 0x10,
        PaperProblem = 0x40, Offline = 0x80, NotAvailable = 0x1000, DoorOpen = 0x400000;
    const int WorkOffline = 0x400;

    /// <summary>
    /// Precedence runs paper, then offline, then error. A paused queue or the WorkOffline attribute
    /// counts as Offline. Status 0x90 (PaperOut | Offline) reads PaperOut.
    /// </summary>
    public static PrinterState FromSpooler(int status, int attributes) =>
        (status & (PaperOut | PaperProblem)) != 0 ? PrinterState.PaperOut
        : (status & (Offline | NotAvailable) | (attributes & WorkOffline) | (status & Paused)) != 0 ? PrinterState.Offline
        : (status & (Error | PendingDeletion | PaperJam | DoorOpen)) != 0 ? PrinterState.Error
        : PrinterState.Ready;

    public static PrinterState FromEscPos(byte offline, byte paper)
    {
        // Bits 5 and 6 of the paper sensor byte signal paper end; bit 3 of the printer status byte
        // signals offline.
        if ((paper & 0x60) != 0) return PrinterState.PaperOut;
        return (offline & 0x08) != 0 ? PrinterState.Offline : PrinterState.Ready;
    }

    /* Windows spooler: PrinterInfo2 → PRINTER_STATUS_* bits. */
    public static PrinterState Spooler(string name)
    {
        // ClosePrinter in the finally is only reached once OpenPrinter has succeeded.
        if (!OperatingSystem.IsWindows() || !OpenPrinter(name, out nint h, 0)) return PrinterState.Offline;
        try
        {
            // The first call passes a zero-size buffer only to learn the byte count needed for
            // level 2 data, so its false return is expected and ignored.
            GetPrinter(h, 2, 0, 0, out int need);
            if (need == 0) return PrinterState.Unknown;
            nint buf = Marshal.AllocHGlobal(need);
            try
            {
                return !GetPrinter(h, 2, buf, need, out _) ? PrinterState.Unknown
                    : FromSpooler(Marshal.PtrToStructure<PrinterInfo2>(buf).Status,
                                  Marshal.PtrToStructure<PrinterInfo2>(buf).Attributes);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        finally { ClosePrinter(h); }
    }

    /* Live check per printer kind: spooler status, serial port
       presence, network printer status query (2 s cap).  Unknown when no
       printer is configured. */
    public static async Task<PrinterState> Check(PrinterConfig c, bool otherJobProgressed, CancellationToken ct = default)
    {
        if (c.Kind == "none" || c.Target.Length == 0) return PrinterState.Unknown;
        switch (c.Kind)
        {
            case "spooler":
                return await Task.Run(() => Spooler(c.Target), ct);
            case "serial":
                return SerialPort.GetPortNames().Contains(c.Target, StringComparer.OrdinalIgnoreCase)
                    ? PrinterState.Ready : PrinterState.Offline;
            // A network target that fails to parse falls through to the plain "network" case and
            // reads Offline.
            case "network" when PrinterConfig.Address(c.Target) is ({ } host, var port):
                try
                {
                    using var client = new TcpClient();
                    using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    limit.CancelAfter(TimeSpan.FromSeconds(2));
                    await client.ConnectAsync(host, port, limit.Token);
                    // If no other job has progressed, a successful connect alone reads Ready and
                    // no status bytes are sent.
                    if (!otherJobProgressed) return PrinterState.Ready;
                    var stream = client.GetStream();
                    // Two DLE EOT real-time requests: n=1 (printer status) answers into reply[0]
                    // and n=4 (roll paper sensor) into reply[1].
                    byte[] query = [0x10, 0x04, 0x01, 0x10, 0x04, 0x04];
                    await stream.WriteAsync(query, limit.Token);
                    var reply = new byte[2];
                    // The reply gets its own 500 ms budget, linked only to the caller's token.
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    wait.CancelAfter(TimeSpan.FromMilliseconds(500));
                    int got = 0;
                    try
                    {
                        while (got < 2)
                        {
                            int n = await stream.ReadAsync(reply.AsMemory(got), wait.Token);
                            if (n == 0) break;
                            got += n;
                        }
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* reply timeout → connected, ready */ }
                    // A short or missing reply still means the connect worked, so it reads Ready.
                    return got == 2 ? FromEscPos(reply[0], reply[1]) : PrinterState.Ready;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    return PrinterState.Offline;
                }
                catch (Exception e) when (e is SocketException or IOException)
                {
                    return PrinterState.Offline;
                }
            case "network":
                return PrinterState.Offline;
            default:
                return PrinterState.Unknown;
        }
    }

    /// <summary>
    /// Field order and types must match the Win32 PRINTER_INFO_2 layout for PtrToStructure; nint
    /// fields follow the process's pointer size.
    /// </summary>
    struct PrinterInfo2
    {
        public nint Server;
        public nint Name;
        public nint Share;
        public nint Port;
        public nint Driver;
        public nint Comment;
        public nint Location;
        public nint DevMode;
        public nint SepFile;
        public nint Processor;
        public nint Datatype;
        public nint Parameters;
        public nint Security;
        public int Attributes;
        public int Priority;
        public int DefaultPriority;
        public int StartTime;
        public int UntilTime;
        public int Status;
        public int Jobs;
        public int Ppm;
    }
}

/* One kitchen-ticket line. */
public sealed record KitchenItem(double Qty, string Name, string Detail,
    IReadOnlyList<string>? Mods = null);

/* One order ticket for a production station. */
public sealed record KitchenTicket(string Table, string At, string By,
    IReadOnlyList<KitchenItem> Items, string Note, bool Bar = false);

/* Sends rendered bytes to the business's receipt printer.  A per-printer
   lock (shared across instances per process) prevents interleaved jobs. */
public sealed class ReceiptPrinter
{
    readonly PrinterConfig config;

    public ReceiptPrinter(PrinterConfig config) => this.config = config;

    /* Renders a receipt and sends it to the printer. */
    public Task Print(Core.Pos.Receipt r, Func<long, string> money, Core.Pos.ReceiptStyle? style = null,
        bool firstPrint = false, CancellationToken ct = default) => Send(() => Render(r, money, style, firstPrint), ct);

    /* The exact ESC/POS payload Print sends (kick gated by first
       printing + cash tender). */
    public byte[] Render(Core.Pos.Receipt r, Func<long, string> money, Core.Pos.ReceiptStyle? style = null, bool firstPrint = false) =>
        ReceiptRenderer.Render(r, style ?? Core.Pos.ReceiptStyle.Default, config.Width, money, config.Cut,
            firstPrint && config.DrawerKick && r.Payments.Any(p => p.Method.Contains("cash", StringComparison.OrdinalIgnoreCase)));

    /* Kitchen ticket. */
    public Task Kitchen(KitchenTicket ticket, CancellationToken ct = default) =>
        Send(() => ReceiptRenderer.Kitchen(ticket, config.Width, config.Cut), ct);

    /* Cashier sales report on the receipt printer. */
    public Task Report(string title, string subtitle, IReadOnlyList<ReportRow> rows,
        CancellationToken ct = default) =>
        Send(() => ReceiptRenderer.Report(title, subtitle, rows, config.Width, config.Cut), ct);

    /* Bytes rendered elsewhere (a designed receipt bitmap). */
    public Task Raw(Func<byte[]> data, CancellationToken ct = default) => Send(data, ct);

    /* Drawer kick on its own. */
    public Task OpenDrawer(CancellationToken ct = default) => Send(ReceiptRenderer.Kick, ct);

    /* Test page. */
    public Task TestPrint(CancellationToken ct = default) =>
        Send(() => ReceiptRenderer.Test(config.Width, config.Target), ct);

    /* One per-printer lock for the whole process (settings test-print +
       payment jobs hit the same device). */
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> Gates = new();

    async Task Send(Func<byte[]> data, CancellationToken ct)
    {
        if (config.Kind == "none") return;                 // nothing configured → silent, never a toast
        // A kind other than "none" with an unusable target throws, unlike the silent "none" case.
        ITransport transport = PrinterConfig.Transport(config)
            ?? throw new HardwareException("Printer is not configured");
        // Keyed by kind and target, so separate configs pointing at one device share a gate. Gates
        // are never removed.
        var gate = Gates.GetOrAdd(config.Kind + "|" + config.Target, _ => new SemaphoreSlim(1));
        // WaitAsync sits outside the try so a cancelled wait never releases a slot it did not
        // take.
        await gate.WaitAsync(ct);
        // Rendering runs inside the gate, and a render exception still releases it.
        try { await transport.Send(data(), ct); }
        finally { gate.Release(); }
    }
}
