/*
 * Loads the saved hardware setup from the shared Peripherals service into bindable fields, and
 * Build turns those fields back into a HardwareConfig that Save, Test and Drawer persist before
 * they act. A scan probe takes keyboard input routed in by the window and serial scans from the
 * Scanned event. A partial reading waits in pending until a 150 ms settle timer commits it, while
 * Enter or a serial scan finishes it at once. Diagnose times an API ping and counts the local
 * queue. Dispose detaches both device events and closes the store the constructor opened.
 */
using System.Diagnostics;
using System.Globalization;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Shell;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Hardware;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

// The device room: printers, scale, scanner and the peripherals the customer
// screen drives.
public sealed partial class DevicesViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Shared with the rest of the app, so the handlers attached in the constructor must be
    /// detached in Dispose.
    /// </summary>
    private readonly Peripherals devices = Services.Devices;
    /// <summary>
    /// Null when the session has no binding, and Failed then stays null too.
    /// </summary>
    private readonly LocalDb? db;

    // Connection
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSpooler), nameof(IsSerial), nameof(IsNetwork), nameof(HasPrinter))] private string kind;
    [ObservableProperty] private string printer;
    [ObservableProperty] private string port;
    [ObservableProperty] private string host;
    [ObservableProperty] private string width;

    // Behaviour
    [ObservableProperty] private bool autoPrint;
    [ObservableProperty] private bool drawerKick;
    [ObservableProperty] private bool cut;

    // Peripherals
    [ObservableProperty] private bool display;
    [ObservableProperty] private string screen;
    [ObservableProperty] private string pole;
    [ObservableProperty] private string scanner;
    [ObservableProperty] private string scale;
    [ObservableProperty] private string baud;

    [ObservableProperty] private bool busy;
    [ObservableProperty] private string kitchenPrinter;
    [ObservableProperty] private string labelPrinter;
    [ObservableProperty] private string labelLanguage;
    [ObservableProperty] private string labelWidth;
    [ObservableProperty] private string labelHeight;
    [ObservableProperty] private string ping = "";
    [ObservableProperty] private string queue = "";
    [ObservableProperty] private string lastScan = "";

    public FailedQueue? Failed { get; }

    public void Dispose()
    {
        // Without these two lines the shared service would keep calling into every screen instance
        // created by earlier navigations.
        devices.Scanned -= OnScanned;
        devices.PropertyChanged -= OnDevicesChanged;
        db?.Dispose();
    }

    /// <summary>
    /// Post queues the work on the UI thread whatever thread raises Scanned, so the timer and the
    /// bound properties are only touched there.
    /// </summary>
    private void OnScanned(string code) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        LastScan = code;
        // A serial scan finishes at once through Finish, which also stops any keyboard reading
        // that was still settling.
        Finish(probe.Serial(code));
    });

    private void OnDevicesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only LastWeight matters here, and it is re-raised as Weight because Weight is computed
        // from it.
        if (e.PropertyName == "LastWeight") OnPropertyChanged(nameof(Weight));
    }

    public Choice[] Kinds { get; }
    public Choice[] Widths { get; }
    public IReadOnlyList<string> Printers { get; }

    public IReadOnlyList<string> Ports { get; }
    public IReadOnlyList<string> Screens { get; }

    public bool IsSpooler => Kind == "spooler";
    public bool IsSerial => Kind == "serial";
    public bool IsNetwork => Kind == "network";
    public bool HasPrinter => Kind != "none";

    /// <summary>
    /// The reading is shown with three decimals, so a weight of 1.25 reads as "1.250".
    /// </summary>
    public string Weight => devices.LastWeight is { } weight
        ? L.T("devices.scale.reading", weight.ToString("0.000", Fmt.Culture))
        : L.T("devices.scale.idle");

    public bool NoPrinters => Printers.Count == 0;

    // Kitchen printers are a second spooler queue. The store's own printer is
    // offered first, because that is what an owner with no dedicated kitchen
    // printer means by the choice.
    public IReadOnlyList<string> KitchenChoices { get; }
    public IReadOnlyList<string> Languages { get; }

    // A reading still settling sits here until the scanner goes quiet.
    private ScanReading? pending;
    /// <summary>
    /// A reading still settling takes precedence, so the probe panel updates while keys are still
    /// arriving.
    /// </summary>
    public ScanReading? Shown => pending ?? Reading;
    public string ProbeCode => Shown?.Code ?? "";
    public string ProbeRaw => Shown?.Raw ?? "";

    public string ProbeSource => Shown is { } reading
        ? L.T(reading.Source == ScanSource.Serial ? "devices.probe.serial" : "devices.probe.keyboard")
        : "";

    /// <summary>
    /// Gap text appears only when both gaps are present, with the average first and the worst
    /// second, rounded to whole numbers.
    /// </summary>
    public string ProbeGap => Shown is null
        ? ""
        : Shown is { MaxGap: { } worst, AvgGap: { } pace }
            ? L.T("devices.probe.gap.value", pace.ToString("0", Fmt.Culture), worst.ToString("0", Fmt.Culture))
            : L.T("devices.probe.gap.none");

    public string ProbeUnmapped => Shown is { } r
        ? (r.Unmapped.Length > 0 ? r.Unmapped : L.T("devices.probe.unmapped.none"))
        : "";

    public string ProbeVerdict => Shown is { } reading
        ? L.T(reading.Scanner ? "devices.probe.verdict.scanner" : "devices.probe.verdict.typed")
        : L.T("devices.probe.idle");

    [ObservableProperty] private ScanReading? reading;

    /// <summary>
    /// An empty property name tells bindings that everything changed, which refreshes every
    /// computed Probe property at once.
    /// </summary>
    partial void OnReadingChanged(ScanReading? value) => OnPropertyChanged(string.Empty);

    private readonly ScanProbe probe = new();
    private readonly Avalonia.Threading.DispatcherTimer settle;

    // ViewModel holds no view reference, so the window routes input here.
    public void ProbeText(string text) { probe.Text(text); Pend(); }
    public void ProbeControl(char c) { probe.Control(c); Pend(); }
    public void ProbeEnter() => Finish(probe.Enter());

    /// <summary>
    /// The timer restarts on each input, so the commit fires 150 ms after the last key. Keys 40 ms
    /// apart keep pushing it back.
    /// </summary>
    private void Pend()
    {
        pending = probe.Peek();
        settle.Stop();
        settle.Start();
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// A null result leaves the previous Reading in place, so an empty Enter does not blank the
    /// panel.
    /// </summary>
    private void Finish(ScanReading? done)
    {
        settle.Stop();
        pending = null;
        Reading = done ?? Reading;
        OnPropertyChanged(string.Empty);
    }

    [RelayCommand]
    private void ProbeReset()
    {
        // The timer stops first so that a pending tick cannot commit a reading after the probe is
        // cleared.
        settle.Stop();
        probe.Clear();
        pending = null;
        Reading = null;
        OnPropertyChanged(string.Empty);
    }

    public DevicesViewModel()
    {
        // These values are the strings IsSpooler, IsSerial, IsNetwork, HasPrinter and Build
        // compare against, so they must not change.
        Kinds =
        [
            new Choice("none", L.T("devices.kind.none"), L.T("devices.kind.none.hint")),
            new Choice("spooler", L.T("devices.kind.spooler"), L.T("devices.kind.spooler.hint")),
            new Choice("serial", L.T("devices.kind.serial"), L.T("devices.kind.serial.hint")),
            new Choice("network", L.T("devices.kind.network"), L.T("devices.kind.network.hint")),
        ];
        // A value of "0" means automatic width, and it round-trips through PaperWidth.
        Widths =
        [
            new Choice("0", L.T("devices.paper.auto")),
            new Choice("58", "58 mm"),
            new Choice("76", "76 mm"),
            new Choice("80", "80 mm"),
        ];
        Printers = Hardware.Devices.Printers();

        // The leading empty entry lets a port be left unset.
        Ports = ["", .. Hardware.Devices.SerialPorts()];
        Languages = ["ZPL", "TSPL", "ESC/POS"];

        settle = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        settle.Tick += (_, _) => Finish(probe.Commit());

        // Section screens reload on every navigation, so the store is reopened
        // rather than borrowed from the shell and closed again in Dispose.
        if (Services.Session.Binding is { } binding)
        {
            // The queue's outbox shares this same store instance.
            db = LocalDb.Open(binding);
            Failed = new FailedQueue(db, new Outbox(Services.Api, db));
        }

        var config = devices.Config;
        // The count falls back to 1 without a classic desktop lifetime or a main window. That
        // keeps Screens non-empty, so the Clamp below always has a valid range.
        var screens = Avalonia.Application.Current?.ApplicationLifetime is
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
            ? d.MainWindow?.Screens.All.Count ?? 1 : 1;
        var names = new List<string>();
        names.AddRange(Enumerable.Range(0, screens).Select(i => L.T("devices.screen.n", i + 1)));
        Screens = names;

        Kind = config.Printer.Kind;
        // For a spooler the saved target is kept. Otherwise the first printer whose name contains
        // "POS" in any case is proposed, then the first printer, then an empty string.
        Printer = config.Printer.Kind == "spooler"
            ? config.Printer.Target
            : (Printers.FirstOrDefault(p => p.Contains("POS", StringComparison.OrdinalIgnoreCase)) ?? Printers.FirstOrDefault() ?? "");
        // The single saved Target is routed to whichever field matches the saved kind, and the
        // other fields start empty.
        Port = config.Printer.Kind == "serial" ? config.Printer.Target : "";
        Host = config.Printer.Kind == "network" ? config.Printer.Target : "";
        Width = PrinterConfig.Choice(config.Printer.Width).ToString(CultureInfo.InvariantCulture);
        AutoPrint = config.Printer.AutoPrint;
        DrawerKick = config.Printer.DrawerKick;
        Cut = config.Printer.Cut;
        Display = config.Display;
        Screen = Screens[Math.Clamp(config.Screen, 0, Screens.Count - 1)];
        Pole = config.Pole;
        Scanner = config.ScannerPort;
        Scale = config.ScalePort;
        Baud = config.Baud.ToString(CultureInfo.InvariantCulture);

        // This label is the sentinel for no dedicated printer in both the kitchen and label
        // choices. Build recognises it by comparing against KitchenChoices[0].
        var none = L.T("devices.kitchen.same");
        KitchenChoices = [none, .. Printers];
        KitchenPrinter = config.Kitchen.Kind == "spooler" ? config.Kitchen.Target : none;
        LabelPrinter = config.Label.Kind == "spooler" ? config.Label.Target : none;
        // Stored lowercase codes map to display names, and any unknown code shows as ZPL. Build
        // applies the reverse mapping.
        LabelLanguage = config.Label.Language switch { "tspl" => "TSPL", "escpos" => "ESC/POS", _ => "ZPL" };
        LabelWidth = config.Label.WidthMm.ToString(CultureInfo.InvariantCulture);
        LabelHeight = config.Label.HeightMm.ToString(CultureInfo.InvariantCulture);
        devices.Scanned += OnScanned;
        devices.PropertyChanged += OnDevicesChanged;
    }

    /// <summary>
    /// Text that does not parse becomes 0 before PrinterConfig.Choice sees it.
    /// </summary>
    private int PaperWidth => PrinterConfig.Choice(int.TryParse(Width, out var typed) ? typed : 0);

    /// <summary>
    /// Only the field matching Kind becomes the target, and a host is trimmed. An unparseable baud
    /// falls back to 9600 in both places it is used. A screen name not in the list gives IndexOf
    /// -1, which becomes 0. Label sizes fall back to 50 by 30.
    /// </summary>
    private HardwareConfig Build() => new()
    {
        Printer = new PrinterConfig(Kind,
            Kind == "spooler" ? Printer ?? "" : Kind == "serial" ? Port ?? "" : Kind == "network" ? Host.Trim() : "",
            PaperWidth, int.TryParse(Baud, out var baud) ? baud : 9600, AutoPrint, DrawerKick, Cut),
        Display = Display,
        Screen = Math.Max(0, Screens.ToList().IndexOf(Screen)),
        Pole = Pole ?? "",
        ScannerPort = Scanner ?? "",
        ScalePort = Scale ?? "",
        Baud = int.TryParse(Baud, out var b) ? b : 9600,
        Kitchen = KitchenPrinter == KitchenChoices[0]
            ? new PrinterConfig("none", "", 0)
            : new PrinterConfig("spooler", KitchenPrinter, PaperWidth),
        Label = new LabelConfig(LabelPrinter == KitchenChoices[0] ? "none" : "spooler",
            LabelPrinter == KitchenChoices[0] ? "" : LabelPrinter,
            LabelLanguage switch { "TSPL" => "tspl", "ESC/POS" => "escpos", _ => "zpl" },
            int.TryParse(LabelWidth, out var width) ? width : 50,
            int.TryParse(LabelHeight, out var height) ? height : 30),
    };

    [RelayCommand]
    private async Task Diagnose()
    {
        // The timing covers the whole request, so the reported milliseconds are the round trip.
        var watch = Stopwatch.StartNew();
        try
        {
            await Services.Api.Get("/readyz");
            Ping = L.T("devices.diag.ok", watch.ElapsedMilliseconds);
        }
        catch (ApiException e) { Ping = e.Offline ? L.T("status.offline") : e.Message; }

        if (Services.Session.Binding is { } binding)
        {
            // A separate store is opened and disposed for each run, independent of the db field.
            using var store = LocalDb.Open(binding);
            Queue = L.T("devices.diag.queued", store.Pending, store.Failed);
        }
        // The log records the printer as last saved in devices.Config, not the unsaved fields on
        // screen.
        Log.Write("diagnostics", $"ping {Ping} queue {Queue} printer {devices.Config.Printer.Kind}:{devices.Config.Printer.Target}");
    }

    [RelayCommand]
    private void Logs()
    {
        // The folder is created first so there is always something to open. Outside Windows its
        // path is shown in a toast instead.
        Directory.CreateDirectory(Log.Folder);
        if (OperatingSystem.IsWindows())
            Process.Start(new ProcessStartInfo(StoreBuild.Visible(Log.Folder)) { UseShellExecute = true });
        else Services.Toasts.Show(L.T("devices.logs"), Log.Folder);
    }

    [RelayCommand]
    private void Save()
    {
        // This persists exactly what Build reads from the current fields.
        devices.Save(Build());
        Services.Toasts.Success(L.T("devices.saved"));
    }

    [RelayCommand]
    private async Task Test()
    {
        // Saving first makes the test print use the settings on screen. The success toast appears
        // only when TestPrint returns true.
        devices.Save(Build());
        Busy = true;
        if (await devices.TestPrint())
            Services.Toasts.Success(L.T("devices.test.ok"));
        Busy = false;
    }

    [RelayCommand]
    private async Task Drawer()
    {
        // As with Test, the current fields are saved before the drawer is kicked, and Busy covers
        // the wait.
        devices.Save(Build());
        Busy = true;
        if (await devices.Drawer())
            Services.Toasts.Success(L.T("devices.drawer.ok"));
        Busy = false;
    }
}
