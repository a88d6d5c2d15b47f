using System;
using System.Diagnostics;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Settings;
using Lorbenia.Core.Text;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>Composition root: one ApiClient and one Session, built once and shared by every
/// view. A ViewModel asks this for what it needs instead of
/// constructing its own, so there is exactly one session and one permission set.</summary>
public static class Services
{
    /// <summary>
    /// These stay null until Init runs, and Toasts is the only service usable before it.
    /// </summary>
    public static LocalSettings Settings { get; private set; } = null!;
    public static ApiClient Api { get; private set; } = null!;
    public static Session Session { get; private set; } = null!;
    public static Toasts Toasts { get; } = new();
    public static Notifier Notifier { get; private set; } = null!;
    public static Peripherals Devices { get; private set; } = null!;
    public static Fleet Fleet { get; private set; } = null!;
    public static Updater Updater { get; private set; } = null!;
    public static BillingNotice Billing { get; private set; } = null!;

    /// <summary>Whether the signed-in role may do this action in this module.</summary>
    public static bool Can(string module, string action) =>
        Grants.Can(Session.Permissions, Session.Current?.Role ?? "", module, action);

    /// <summary>Whether the current permission set lets this till show costs.</summary>
    public static bool ShowCost =>
        Grants.ShowsCost(Session.Permissions);

    /// <summary>The access level the signed-in role has for one key.</summary>
    public static Level ModeOf(string key) =>
        Grants.ModeOf(Session.Permissions, Session.Current?.Role ?? "", key);

    public static bool Shows(string key) =>
        Grants.Shows(Session.Permissions, Session.Current?.Role ?? "", key);

    /// <summary>The shop's own name for this role.</summary>
    public static string RoleName
    {
        get
        {
            var name = Session.Permissions?.RoleName;
            // The shop's role name wins. Otherwise the role is localized by key, and with no
            // signed-in user the key is "role.staff".
            return name is { Length: > 0 } ? name : L.T("role." + (Session.Current?.Role ?? "staff"));
        }
    }

    /// <summary>When the overdue notice was last shown, so it shows at most once a minute.</summary>
    private static long overdueShown;

    public static event Action<string>? Relocalized;
    /// <summary>The page a tool link asks to open.</summary>
    public static event Action<string>? OpenRequested;

    /// <summary>Builds the shared services once, at startup.</summary>
    public static void Init()
    {
        Settings = new LocalSettings();
        Api = new ApiClient();
        Api.OutletOverdue += OutletOverdue;
        // Api is built first because Session takes it.
        Session = new Session(Api, new DeviceStore());
        Notifier = new();
        Devices = new Peripherals();
        Fleet = new Fleet();
        Updater = new Updater();
        Billing = new BillingNotice();

        Notifier.Signaled += kind =>
        {
            // A billing warning refreshes the permissions at once; every other signal
            // goes to the updater.
            if (kind == "billing_warning")
            {
                // Not awaited: the signal handler returns at once.
                _ = Session.RefreshPermissions(true);
                return;
            }
            Updater.Signal();
        };
    }

    /// <summary>Shows the overdue-invoice notice, at most once a minute.</summary>
    private static void OutletOverdue()
    {
        var now = Environment.TickCount64;
        // Ticks are milliseconds, and 0 means never shown, so the first notice always shows, even
        // within a minute of boot. For example, shown at 100000, a call at 130000 is skipped and
        // one at 160000 shows.
        if (now - System.Threading.Interlocked.Read(ref overdueShown) < 60_000 && overdueShown != 0) return;
        System.Threading.Interlocked.Exchange(ref overdueShown, now);
        // title is the cause; detail opens the Billing page.
        Toasts.Show(L.T("code.outlet_invoice_overdue"), L.T("outlet.overdue.open"),
                    "danger", "billing");
    }

    public static void Relocalize(string page = "settings")
    {
        Relocalized?.Invoke(page);
    }

    /// <summary>Opens a tool: billing in the system browser, anything else as a page.</summary>
    public static void Open(string tool)
    {
        if (tool == "billing")
        {
            // UseShellExecute makes the address open in the default browser. Off Windows, billing
            // opens nothing.
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(Endpoint.Billing) { UseShellExecute = true });
            return;
        }
        // A null or empty tool opens notifications.
        OpenRequested?.Invoke(string.IsNullOrEmpty(tool) ? "notifications" : tool);
    }

    /// <summary>The menu's open tool, bound directly: a named command, not a string
    /// searched for in the XAML.</summary>
    public static System.Windows.Input.ICommand OpenTool { get; } = new CommunityToolkit.Mvvm.Input.RelayCommand<string>(Open);

    /// <summary>The window to own a system dialog, or <see cref="IntPtr.Zero"/>
    /// before one exists.</summary>
    public static nint Handle() =>
        (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?
        .MainWindow is { } window
        && window.TryGetPlatformHandle() is { } handle
            ? handle.Handle
            : 0;
}
