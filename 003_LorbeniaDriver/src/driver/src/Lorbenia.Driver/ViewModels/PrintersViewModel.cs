/*
 * Lets each print function have its printer edited in place, with every change written to settings
 * at once. PrintersViewModel detects spooler printers and serial ports into two shared
 * collections. It then builds one PrinterEditor per function over those same collections, so a
 * later Detect refreshes the lists for every editor. Each editor loads its stored config with
 * saving suppressed, then saves and refreshes its status whenever kind, target, width, baud, cut
 * or drawer changes. Print state changes are posted to the UI thread before the status is read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lorbenia.Driver.Agent;
using Lorbenia.Driver.Services;
using Lorbenia.Hardware;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static Lorbenia.Core.Text.L;

namespace Lorbenia.Driver.ViewModels;

/// One function's printer, edited in place. Changing anything saves it on the spot.
public sealed partial class PrinterEditor : ViewModelBase {
    private readonly string function;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSpooler), nameof(IsNetwork), nameof(IsSerial), nameof(Configured))]
    private string kind;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Configured))]
    private string target;

    [ObservableProperty] private string width;
    [ObservableProperty] private int baud;
    [ObservableProperty] private bool cut;
    [ObservableProperty] private bool drawer;
    [ObservableProperty] private bool messageBad;
    [ObservableProperty] private bool busy;
    [ObservableProperty] private bool stateOk;
    [ObservableProperty] private bool stateBad;

    // Keeps the editor from saving while it is still being filled.
    private bool loading = true;

    public IReadOnlyList<int> Bauds { get; } = [9600, 19200, 38400, 57600, 115200];

    /// What to print to, chosen by what the printer is rather than how it is reached.
    public IReadOnlyList<Choice> Kinds { get; } = [
        new("none", T("driver.kind.none"), ""),
        new("spooler", T("driver.kind.spooler"), T("driver.kind.spooler.hint")),
        new("network", T("driver.kind.network"), T("driver.kind.network.hint")),
        new("serial", T("driver.kind.serial"), T("driver.kind.serial.hint")),
    ];

    public IReadOnlyList<Choice> Widths { get; } = [
        new("0", T("devices.paper.auto"), ""),
        new("58", "58 mm", ""),
        new("76", "76 mm", ""),
        new("80", "80 mm", ""),
    ];

    public PrinterEditor(string function, ObservableCollection<string> printers, ObservableCollection<string> ports) {
        this.function = function;
        Printers = printers;
        Ports = ports;

        var printer = Hub.Settings.Printer(function);
        kind = printer.Kind;
        target = printer.Target;
        // Width is kept as a string to match the keys in Widths, so the stored value goes through
        // PrinterConfig.Choice and is formatted invariantly, giving "80" in any culture.
        width = PrinterConfig.Choice(printer.Width).ToString(System.Globalization.CultureInfo.InvariantCulture);
        baud = printer.Baud;
        cut = printer.Cut;
        drawer = printer.DrawerKick;
        loading = false;
        // Runs only after loading is cleared, so the stored target joins the shared lists before
        // the views bind to Pick.
        Remember();

        // Status is posted to the UI thread so bound properties are only set there.
        Hub.Print.StatesChanged += () => Dispatcher.UIThread.Post(Status);
        Status();
    }

    public ObservableCollection<string> Printers { get; }
    public ObservableCollection<string> Ports { get; }

    public bool EscPos => function != "label";
    public bool IsReceipt => function == "receipt";

    public string Name => T("driver.fn." + function);
    public string Hint => T("driver.fn." + function + ".hint");

    /// The chosen printer, for the box that sits next to the typed ones.
    public string? Pick {
        get => Target;
        set {
            // A null pick leaves Target unchanged, and the change notice still fires so the box
            // shows the target again.
            if (value is not null) Target = value;
            OnPropertyChanged(nameof(Pick));
        }
    }

    public bool IsSpooler => Kind == "spooler";
    public bool IsNetwork => Kind == "network";
    public bool IsSerial => Kind == "serial";
    /// <summary>
    /// Depends on whether Current yields a transport, which is why Kind and Target re-announce it.
    /// </summary>
    public bool Configured => Current.Transport() is not null;

    /// <summary>
    /// Target is trimmed, and a Width that is not an integer counts as 0, so "80" gives 80 and ""
    /// gives 0 before PrinterConfig.Choice.
    /// </summary>
    private PrinterConfig Current =>
        new(Kind, Target.Trim(), PrinterConfig.Choice(int.TryParse(Width, out var mm) ? mm : 0), Baud,
            true, Drawer, Cut);

    /// A printer that is set stays on offer, even when it is no longer detected.
    public void Remember() {
        // Only the list for the current kind grows, duplicates are skipped and an empty target is
        // never added.
        if (IsSpooler && Target.Length > 0 && !Printers.Contains(Target)) Printers.Add(Target);
        if (IsSerial && Target.Length > 0 && !Ports.Contains(Target)) Ports.Add(Target);
        OnPropertyChanged(nameof(Pick));
    }

    partial void OnKindChanged(string value) => Save();

    partial void OnTargetChanged(string value) {
        OnPropertyChanged(nameof(Pick));
        Save();
    }

    partial void OnWidthChanged(string value) => Save();

    partial void OnBaudChanged(int value) => Save();

    partial void OnCutChanged(bool value) => Save();

    partial void OnDrawerChanged(bool value) => Save();

    private void Save() {
        // Without this check, filling the editor from settings would write the same values
        // straight back.
        if (loading) return;
        Hub.Settings.SetPrinter(function, Current);
        Status();
    }

    public void Status() {
        // The function's row supplies the state text and both flags, so they are always set
        // together.
        var row = Rows.For(function);
        State = row.State; StateOk = row.Ok; StateBad = row.Bad;
    }

    [RelayCommand]
    private async Task Test() => await Run(() => Hub.Print.Test(function));

    [RelayCommand]
    private async Task Open() => await Run(() => Hub.Print.Drawer());

    /// <summary>
    /// A result with status "failed" shows its reason, and any other result shows the success text.
    /// Busy is cleared and print state refreshed in finally, even when the action throws, though
    /// the exception still escapes.
    /// </summary>
    private async Task Run(Func<Task<PrintResult>> action) {
        Busy = true;
        Message = "";
        try {
            var result = await action();
            MessageBad = result.Status == "failed";
            Message = MessageBad ? Ui.Reason(result.Reason) : T("driver.test.ok");
        } finally {
            Busy = false;
            await Hub.Print.Refresh();
        }
    }

    [ObservableProperty] private string message = "";
    [ObservableProperty] private string state = "";
}

public sealed partial class PrintersViewModel : ViewModelBase {
    public ObservableCollection<string> Printers { get; } = [];
    public ObservableCollection<string> Ports { get; } = [];
    public IReadOnlyList<PrinterEditor> Editors { get; }

    public PrintersViewModel() {
        Detect();
        // Detect runs before Editors is set, so its Remember loop is skipped; each editor calls
        // Remember itself when it is built.
        Editors = new List<PrinterEditor>(Settings.Functions.Select(f => new PrinterEditor(f, Printers, Ports)));
    }

    [RelayCommand]
    private void Detect() {
        Printers.Clear();
        foreach (var printer in Devices.Printers()) Printers.Add(printer);
        Ports.Clear();
        foreach (var port in Devices.SerialPorts()) Ports.Add(port);
        // Only spooler printers count here, not serial ports.
        None = Printers.Count == 0;
        if (Editors is not null) foreach (var editor in Editors) editor.Remember();
    }

    [ObservableProperty] private bool none;
}
