/*
 * Backs the settings screen. The constructor seeds each editable field from saved config, startup
 * state and the updater, fills the port list and subscribes to updater changes. After that, each
 * property change handler writes its one setting back through Hub.Settings, Startup or L. The
 * loading flag keeps those handlers inert until construction ends. Commands run an update check,
 * open the log folder and apply an update.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Threading;
using Lorbenia.Core.Text;
using Lorbenia.Driver.Agent;
using Lorbenia.Driver.Services;
using Lorbenia.Hardware;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Driver.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly MainViewModel main;
    /// <summary>
    /// True until the constructor's last line; OnLanguageChanged, OnAutostartChanged,
    /// OnChannelChanged and Save return early while it is set.
    /// </summary>
    private bool loading = true;

    public SettingsViewModel(MainViewModel main)
    {
        this.main = main;

        var config = Hub.Settings.Config;
        // A stored language outside L.Supported, including the empty string, shows as "auto";
        // OnLanguageChanged derives its comparison value the same way.
        language = L.Supported.Contains(config.Language) ? config.Language : "auto";
        autostart = Startup.Enabled;
        channel = Hub.Updater.Channel;
        scalePort = config.Scale.Port;
        scaleBaud = config.Scale.Baud;
        scannerPort = config.Scanner.Port;
        scannerBaud = config.Scanner.Baud;
        displayPort = config.Display.Port;
        displayBaud = config.Display.Baud;

        foreach (var port in Devices.SerialPorts()) Ports.Add(port);
        // Configured ports the system did not report are appended so the selection can still show
        // them; empty and duplicate names are skipped.
        foreach (var port in new[] { scalePort, scannerPort, displayPort }.Where(p => p.Length > 0 && !Ports.Contains(p)))
            Ports.Add(port);
        // The empty entry at index 0 stands for no port, e.g. system COM3 and configured COM7 give
        // ["", COM3, COM7].
        Ports.Insert(0, "");

        UpdateText = StatusText();
        // Posted to the UI thread; Ready has no backing field, so its change is raised here by
        // hand.
        Hub.Updater.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            UpdateText = StatusText();
            OnPropertyChanged(nameof(Ready));
        });

        loading = false;
    }

    public ObservableCollection<string> Ports { get; } = [];
    public IReadOnlyList<int> Bauds { get; } = [1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200];
    public string Version { get; } = Updater.Version;
    public string Logs { get; } = Store.Logs;
    public string AgentUrl { get; } = $"http://127.0.0.1:{Hub.Server.Port}";

    public IReadOnlyList<Choice> Languages { get; } = [
        new("auto", L.T("driver.lang.auto")),
        .. L.Choices.Select(c => new Choice(c.Code, c.Name)),
    ];

    public IReadOnlyList<Choice> Channels { get; } = [
        new("stable", L.T("driver.channel.stable")),
        new("beta", L.T("driver.channel.beta")),
    ];

    public IReadOnlyList<string> Origins { get; } = Lorbenia.Driver.Agent.Origins.Allowed;

    public bool Ready => Hub.Updater.Ready;

    [ObservableProperty] private string language;
    [ObservableProperty] private bool autostart;
    [ObservableProperty] private string channel;
    [ObservableProperty] private string scalePort;
    [ObservableProperty] private int scaleBaud;
    [ObservableProperty] private string scannerPort;
    [ObservableProperty] private int scannerBaud;
    [ObservableProperty] private string displayPort;
    [ObservableProperty] private int displayBaud;
    [ObservableProperty] private string updateText = "";
    [ObservableProperty] private bool checking;

    partial void OnLanguageChanged(string value)
    {
        var current = L.Supported.Contains(Hub.Settings.Config.Language) ? Hub.Settings.Config.Language : "auto";
        // Picking "auto" while config holds "" compares equal to current and saves nothing.
        if (loading || value == null || value == current) return;
        // "auto" is stored as an empty string and passed to L.Use as null; main.Reload then runs
        // after the new language is active.
        Hub.Settings.Update(c => c.Language = value == "auto" ? "" : value);
        L.Use(value == "auto" ? null : value);
        main.Reload();
    }

    partial void OnAutostartChanged(bool value)
    {
        // Startup.Enabled is written only when it differs from the chosen value.
        if (!loading && value != Startup.Enabled) Startup.Enabled = value;
    }

    partial void OnChannelChanged(string value)
    {
        // The channel only goes to config; the constructor read its initial value from
        // Hub.Updater.Channel.
        if (!loading && value != null && value != Hub.Settings.Config.Channel)
            Hub.Settings.Update(c => c.Channel = value);
    }

    partial void OnScalePortChanged(string value) => Save();
    partial void OnScaleBaudChanged(int value) => Save();
    partial void OnScannerPortChanged(string value) => Save();
    partial void OnScannerBaudChanged(int value) => Save();
    partial void OnDisplayPortChanged(string value) => Save();
    partial void OnDisplayBaudChanged(int value) => Save();

    /// <summary>
    /// Any port or baud change rewrites all three device entries at once from the current values,
    /// turning a null port into "".
    /// </summary>
    private void Save()
    {
        if (loading) return;
        Hub.Settings.Update(c =>
        {
            c.Scale = new DevicePort(ScalePort ?? "", ScaleBaud);
            c.Scanner = new DevicePort(ScannerPort ?? "", ScannerBaud);
            c.Display = new DevicePort(DisplayPort ?? "", DisplayBaud);
        });
    }

    /// <summary>
    /// Unrecognised statuses map to empty text; "latest" embeds the running version.
    /// </summary>
    private static string StatusText() => Hub.Updater.Status switch
    {
        "ready" => L.T("driver.update.ready"),
        "latest" => L.T("driver.update.latest", Updater.Version),
        "failed" => L.T("driver.update.failed"),
        "dev" => L.T("driver.update.dev"),
        _ => "",
    };

    [RelayCommand]
    private async Task Check()
    {
        Checking = true;
        // The finally block clears Checking even when Check throws, and the exception still
        // propagates.
        try { await Hub.Updater.Check(); }
        finally { Checking = false; }
    }

    [RelayCommand]
    private void OpenLogs()
    {
        // The log folder is created first so the Windows branch opens an existing path; on other
        // systems only the folder is created.
        Directory.CreateDirectory(Store.Logs);
        if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Store.Logs}\"") { UseShellExecute = true });
    }

    [RelayCommand]
    private void Apply() => Hub.Updater.Apply();
}
