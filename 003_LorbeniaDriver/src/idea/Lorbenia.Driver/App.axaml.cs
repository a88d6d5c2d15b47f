/*
 * Runs the desktop side of the driver as a tray application. Startup wires crash logging, builds
 * the tray menu and subscribes to link, print-state and queue events. Each event posts Refresh to
 * the UI thread, which rewrites the tray status line and tooltip. The main window is created on
 * first Show and reused after that. Closing it leaves the process running, and only Quit ends it.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Lorbenia.Core.Text;
using Lorbenia.Driver.Services;
using Lorbenia.Driver.ViewModels;
using Lorbenia.Driver.Views;

namespace Lorbenia.Driver;

public sealed partial class App : Application
{
    MainWindow? window;
    TrayIcon? tray;
    NativeMenuItem? status;

    public static bool Quitting { get; private set; }

    public static void Quit()
    {
        // Set before Hub and the lifetime shut down, so it already reads true while they run.
        Quitting = true;
        Hub.Shutdown();
        (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    public static void Restore()
        => Dispatcher.UIThread.Post(() => (Current as App)?.Show());

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Headless mode skips Hub initialisation, but the tray code below still reads Hub.Link and
        // Hub.Print.
        if (!Program.Headless) Hub.Init();

        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.Write("crash", e.Exception.ToString());
            // Marking the exception handled keeps the UI thread alive after it is logged.
            e.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("fatal", e.ExceptionObject.ToString() ?? "");
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Write("task", e.Exception.ToString());
            e.SetObserved();
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing the main window must not end the process, because the tray icon stays active
            // until Quit calls Shutdown.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Tray();
            Hub.Link.Changed += () => Dispatcher.UIThread.Post(Refresh);
            Hub.Print.StatesChanged += () => Dispatcher.UIThread.Post(Refresh);
            Hub.Print.Queue.Changed += () => Dispatcher.UIThread.Post(Refresh);

            // The window stays hidden only when launched with --autostart and already paired.
            if (!Program.Autostart || !Hub.Link.Paired)
                Show();

            // On Windows this background thread waits on the named wake event that a second
            // instance sets, and brings this window forward each time it fires.
            if (OperatingSystem.IsWindows()) new Thread(() =>
            {
                while (Program.Wake.WaitOne()) Restore();
            }) { IsBackground = true }.Start();
        }
        base.OnFrameworkInitializationCompleted();
    }

    void Show()
    {
        // The window is built once and reused, so its view model survives close and reopen.
        window ??= new MainWindow { DataContext = new MainViewModel("home") };
        window.Show();
        if (window.WindowState == Avalonia.Controls.WindowState.Minimized) window.WindowState = Avalonia.Controls.WindowState.Normal;
        window.Activate();
    }

    void Tray()
    {
        var open = new NativeMenuItem(L.T("driver.tray.open"));
        open.Click += (_, _) => Show();

        // Disabled item that serves as a read-only status line, filled in by Refresh.
        status = new NativeMenuItem { IsEnabled = false };

        var exit = new NativeMenuItem(L.T("driver.tray.quit"));
        exit.Click += (_, _) => Quit();

        var menu = new NativeMenu();
        menu.Items.Add(open);
        menu.Items.Add(status);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(exit);

        tray = new TrayIcon
        {
            Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://Lorbenia.Driver/Assets/icon.ico"))),
            Menu = menu,
        };
        tray.Clicked += (_, _) => Show();
        TrayIcon.SetIcons(this, [tray]);
        Refresh();
    }

    void Refresh()
    {
        // Returns early until Tray has created both the icon and the status item.
        if (tray == null || status == null) return;
        // The key comes from the lower-cased state name; a state named Connected gives
        // driver.link.connected.
        var text = L.T("driver.link." + Hub.Link.State.ToString().ToLowerInvariant());
        var q = Hub.Print.Queue;
        // Failures take precedence, so pending jobs are shown only when none have failed.
        if (q.Failed > 0) text += " - " + L.T("driver.tray.failed", q.Failed);
        else if (q.Pending > 0) text += " - " + L.T("driver.tray.pending", q.Pending);
        status.Header = text;
        tray.ToolTipText = L.T("driver.name") + "\n" + text;
    }
}
