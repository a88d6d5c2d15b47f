using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Settings;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Lorbenia.Desktop.Views;
using Lorbenia.Core.Net;
using Lorbenia.Core.Shell;
using Lorbenia.Core.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Lorbenia.Desktop;

public sealed class App : Application
{
    /// Soft exit, tray only; the close button just minimises.
    public static bool Quitting { get; set; }

    public static void Quit()
    {
        // Set before Shutdown, so the minimise-on-close rule sees a real exit rather than a close.
        Quitting = true;
        (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    /// Bring the window forward, from the OS tray or from a second launch. The
    /// instance already running owns the device token and the live sale, so a
    /// relaunch focuses this one instead of opening another.
    public static void Restore() => Dispatcher.UIThread.Post(() =>
    {
        // Posted to the UI thread because callers include the tray, the link listener thread and
        // the wake thread.
        if ((Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow
            is MainWindow window) window.Restore();
    });

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        Tips.Install();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Services.Init();

        // A store build gets the URI scheme from its manifest, and rewriting
        // HKCU as well would leave a second, dead handler behind.
        if (!Endpoint.IsDevelopment && !StoreBuild.Packaged && Environment.ProcessPath is { } exe)
            AppLink.Register(exe, "lorbenia");

        // Long-running work gets sampled before anything can hang in it.
        Frost.Start();

        // A ViewModel exception must never reach the runtime: it would close Lorbenia mid-sale.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.Write("crash", e.Exception.ToString());
            Crashes.Queue("crash", e.Exception);
            _ = Crashes.Flush();
            Services.Toasts.Error(L.T("app.unexpected"), e.Exception.Message);
            // Marking it handled keeps the app running; the user gets a toast instead.
            e.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject need not be an Exception; anything else is dropped. This event
            // cannot keep the process alive, so the crash is only logged and queued here.
            if (e.ExceptionObject is not Exception ex) return;
            Log.Write("fatal", ex.ToString());
            Crashes.Queue("crash", ex);
        };
        _ = Crashes.Flush();
        // SetObserved keeps the fault reported only here rather than escalating.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Write("task", e.Exception.ToString());
            Crashes.Queue("error", e.Exception);
            e.SetObserved();
        };

        L.Start(LocalSettings.Directory);
        L.Use(Services.Settings.Flag("language"));
        // Finished strings while the banner is still being read, so the first
        // screen opened does not pause to wait for them.
        _ = L.Refresh(Endpoint.Base);
        _ = Locate();
        _ = Branding.Use(null);
        Services.Session.PropertyChanged += (_, e) =>
        {
            // PropertyChanged may be raised off the UI thread, so the branding change is posted
            // back to it.
            if (e.PropertyName == nameof(Services.Session.TenantSettings))
                Dispatcher.UIThread.Post(() => _ = Branding.Use(Services.Session.TenantSettings));
        };
        ApplyTheme();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new RootViewModel();
            // A link passed on the command line is routed before the window exists, so the first
            // screen is already the linked one.
            if (Program.Link is { } argument) vm.Link(argument);
            desktop.MainWindow = new MainWindow { DataContext = vm };

            Tray();
            Services.Devices.Start();
            Services.Fleet.Start();
            Services.Updater.Start();
            Services.Billing.Start();

            // Listen runs on a pool thread because it waits for second launches. Each forwarded
            // link first brings the window forward, then routes on the UI thread.
            _ = Task.Run(() => AppLink.Listen(Program.Pipe, target =>
                Dispatcher.UIThread.Post(() =>
                {
                    Restore();
                    (desktop.MainWindow?.DataContext as RootViewModel)?.Link(target);
                }), CancellationToken.None, e => Log.Write("link", e.Message)));

            // An auto-reset event, so each WaitOne releases once per second launch. It runs on a
            // background thread so it never holds the process open at exit.
            if (Program.Wake is { } wake)
                new Thread(() =>
                {
                    while (wake.WaitOne()) Restore();
                })
                { IsBackground = true }.Start();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// The OS language decides the first run. It is asked once, then the
    /// assignment is final, and a change interrupts an idle screen once.
    static async Task Locate()
    {
        if (await L.Locate(Endpoint.Base, Services.Settings.Flag("language"))
            && !Services.Settings.Is("onboarded"))
            Dispatcher.UIThread.Post(() => Services.Relocalize("home"));
    }

    public static void ApplyTheme() => Application.Current?.RequestedThemeVariant =
        Services.Settings["theme"] switch
        {
            "dark" => ThemeVariant.Dark,
            "light" => ThemeVariant.Light,
            _ => ThemeVariant.Default,
        };

    /// System tray residence with a minimal menu.
    void Tray()
    {
        var open = new NativeMenuItem(L.T("tray.open"));
        open.Click += (_, _) => Restore();

        var lockScreen = new NativeMenuItem(L.T("tray.lock"));
        lockScreen.Click += (_, _) =>
        {
            // Locking is ignored unless the session is Ready.
            if (Services.Session.Stage == Stage.Ready) Services.Session.LockScreen();
        };

        var quit = new NativeMenuItem(L.T("tray.quit"));
        quit.Click += (_, _) =>
        {
            // A kiosk terminal cannot be quit from the tray.
            if (Services.Settings.Is("kiosk")) return;
            Quit();
        };

        var menu = new NativeMenu { Items = { open, lockScreen, new NativeMenuItemSeparator(), quit } };
        var tray = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Lorbenia.Desktop/Assets/icon.ico"))),
            ToolTipText = "Lorbenia",
            Menu = menu,
        };
        // Handed to Branding so a tenant's branding can restyle the tray icon.
        Branding.Tray = tray;
        tray.Clicked += (_, _) => Restore();
        TrayIcon.SetIcons(this, new TrayIcons { tray });
    }
}
