using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Chat;
using Lorbenia.Core.Insight;
using Lorbenia.Core.Net;
using Lorbenia.Core.Notify;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Shell;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>The workspace chrome: top bar to leave from, content, and a chat bubble with notices.</summary>
public sealed partial class WorkspaceViewModel : ViewModelBase
{
    private readonly Tile[] all;
    private readonly string role;
    private ChangeFrame? due;
    private DateTime lastSignal;
    private bool diningTiles;

    /// <summary>The signed-in operator's id.</summary>
    public string OperatorId { get; }

    /// <summary>The operator's display name.</summary>
    public string Name => session.Current?.Name ?? "";

    /// <summary>The operator's role, owner, manager or cashier.</summary>
    public string Role => Services.RoleName;

    /// <summary>The bound terminal name.</summary>
    public string Terminal => session.Binding?.TerminalName ?? "";

    /// <summary>The bound terminal code.</summary>
    public string Code => session.Binding?.TerminalCode ?? "";

    /// <summary>The bound store.</summary>
    public string Store => session.Context.StoreName.Length > 0 ? session.Context.StoreName : session.Binding?.StoreName ?? "";

    /// <summary>The notification feed, for the bell in the top bar.</summary>
    public Notifier Notifier => Services.Notifier;

    /// <summary>Whether a module is open.</summary>
    public bool IsModule => Page is not null;

    /// <summary>Whether the home screen is showing.</summary>
    public bool IsHome => Page is null;

    /// <summary>Whether the open module sits inside the chrome; the register fills the window.</summary>
    public bool Framed => Page is not null and not PosViewModel;

    /// <summary>The home screen, the owner's or the tiled one.</summary>
    [ObservableProperty] public partial ViewModelBase? Home { get; set; }

    /// <summary>The open module, or null on the home screen.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsModule), nameof(IsHome), nameof(Framed))]
    public partial ViewModelBase? Page { get; set; }
    public Tile[] Tiles { get; private set; } = [];
    [ObservableProperty] public partial bool OwnerOnly { get; set; }
    [ObservableProperty] public partial bool Kiosk { get; set; } = Services.Settings.Is("kiosk");
    [ObservableProperty] public partial bool ConfirmingExit { get; set; }
    [ObservableProperty] public partial string ExitReason { get; set; } = "";
    [ObservableProperty] public partial Tile? Current { get; set; }
    [ObservableProperty] public partial string Clock { get; set; } = "";
    [ObservableProperty] public partial string Day { get; set; } = "";
    [ObservableProperty] public partial bool Locked { get; set; }

    /// <summary>The lock screen, prepared afresh each time the screen locks.</summary>
    public LockViewModel Lock { get; } = new();
    private readonly Session session = Services.Session;
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromSeconds(15) };
    private readonly Dictionary<string, ViewModelBase> pages = [];
    private readonly DispatcherTimer settle = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private string permissionsSeen = "";
    private readonly PendingLink held = new();

    /// <summary>The support chat, told which screen the operator is on.</summary>
    public ChatViewModel Chat { get; }
    private int beats;

    /// <summary>The screen the operator is on, the map chat consults.</summary>
    public string Screen => Page switch
    {
        PosViewModel => "pos",
        KdsViewModel => "kitchen",
        null => "home",
        _ => Current?.Key ?? ""
    };

    /// <summary>Starts on the given screen, any registered screen or home.</summary>
    public WorkspaceViewModel(string start = "home")
    {
        // Id and role are read once; the workspace keeps them for its whole life.
        OperatorId = session.Current?.Id ?? "";
        role = session.Current?.Role ?? "";
        all =
        [
            new("sales", "Receipt", "#7A89FF", "#444CE7", true),
            new("cash", "Wallet", "#2CC57D", "#067647", true),
            new("dashboard", "Dashboard", "#2ED3B7", "#0E9384", true),
            new("analytics", "ChartColumn", "#A48AFB", "#6938EF", true),
            new("reports", "Report", "#FEC84B", "#DC6803", true),
            new("orders", "ShoppingBasket", "#F670C7", "#C11574", true),
            new("tables", "LayoutCellsLarge", "#FDB447", "#DC6803", true),
            new("kitchen", "Cup", "#FD853A", "#C4320A", true),
            new("catalog", "Box", "#2ED3B7", "#0E9384", true),
            new("purchase", "ShoppingCart", "#36BFFA", "#026AA2", true),
            new("inventory", "Tray", "#47CD89", "#079455", true),
            new("labels", "Tag", "#B692F6", "#7F56D9", true),
            new("notifications", "Bell", "#FF9C66", "#E04F16", true),
            new("devices", "Printer", "#7CD4FD", "#0086C9", true),
            new("settings", "Gear", "#98A2B3", "#475467", true)
        ];
        // The chat gets a delegate, so it always reads the current screen, not the one at
        // construction.
        Chat = new(() => Screen);
        Configure();
        session.PropertyChanged += OnSession;
        Services.Notifier.Received += OnNotice;
        Services.Notifier.PropertyChanged += OnNotifier;
        Services.Notifier.Changed += OnChanged;
        settle.Tick += (_, _) => Settle();
        Services.OpenRequested += OnOpen;
        Branding.Changed += OnBranding;
        Services.Settings.PropertyChanged += OnSettings;
        // Clock strings every quarter minute, the tenant every fourth beat, and the permission directory every
        // twentieth, so a cashier who was denied gets in on the next beat instead of the next sign-in.
        tick.Tick += (_, _) =>
        {
            Tick();
            // With the 15 s beat, the tenant refreshes every 60 s and permissions every 300 s. On
            // every twentieth beat both run.
            if (++beats % 4 == 0 && session.Stage == Stage.Ready)
            {
                _ = session.RefreshTenant();
            }

            if (beats % 20 == 0 && session.Stage == Stage.Ready)
            {
                _ = session.RefreshPermissions();
            }
        };
        tick.Start();
        // The first tick runs now so the clock is not blank for the first 15 seconds.
        Tick();
        Services.Notifier.Start();
        // Home is no page change, so the chat hears of it here.
        SyncChat();
        // Cooking is this terminal's whole job; start on it instead of a home that offers it as one tile among others.
        if (session.Binding?.Role == "kitchen")
        {
            // A kitchen binding wins over the requested start screen.
            Navigate("kitchen");
        }
        else if (start != "home")
        {
            Navigate(start);
        }
    }

    private void Tick()
    {
        var now = Fmt.Now;
        Clock = now.ToString("HH:mm", Fmt.Culture);
        Day = Fmt.Day(now);
    }

    private void OnNotifier(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Services.Notifier.Unread))
        {
            // Tiles holds the same Tile objects as all, so the badge also shows on the home tile.
            all.First(t => t.Key == "notifications").Badge = Services.Notifier.Badge ? Services.Notifier.Count : "";
        }
    }

    /// <summary>Collects change notices until they settle into one signal.</summary>
    private void OnChanged(ChangeFrame frame)
    {
        // Notices in one burst merge into a single frame, so Apply sees the union of their topics.
        due = due?.Merge(frame) ?? frame;
        // Only the first notice of a burst starts the timer; later ones just merge.
        if (!settle.IsEnabled)
        {
            settle.Start();
        }
    }

    /// <summary>One signal at most every two seconds, however many a paid sale writes.</summary>
    private void Settle()
    {
        // Throttle: if the last signal was under two seconds ago, the timer waits out the
        // remainder while frames keep merging into due. Example: last signal at 10.0 s, now 11.3
        // s, so rest is 0.7 s and the next try is at 12.0 s.
        var rest = lastSignal + TimeSpan.FromSeconds(2) - DateTime.UtcNow;
        if (rest > TimeSpan.Zero)
        {
            settle.Interval = rest;
            return;
        }
        settle.Stop();
        // A shortened or lengthened wait must not carry over; the next burst settles after the
        // usual quarter second.
        settle.Interval = TimeSpan.FromMilliseconds(250);
        lastSignal = DateTime.UtcNow;
        // The frame is taken and cleared before Apply awaits, so notices arriving meanwhile start
        // a new batch instead of being lost or applied twice.
        var frame = due;
        due = null;
        // Frames that settle while the session is not Ready are dropped, not kept for later.
        if (frame is null || session.Stage != Stage.Ready)
        {
            return;
        }
        // Fire and forget; only faults are looked at. API failures are left alone, and any other
        // exception is logged and queued as a crash.
        _ = Apply(frame).ContinueWith(t =>
        {
            if (t.Exception?.Flatten().InnerExceptions.FirstOrDefault(x => x is not ApiException) is { } ex)
            {
                Log.Write("task", ex.ToString());
                Crashes.Queue("error", ex);
            }
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task Apply(ChangeFrame f)
    {
        if (f.Has("settings"))
        {
            await session.RefreshTenant();
        }

        var register = f.Has("sales") || f.Has("register");
        switch (Page)
        {
            case PosViewModel pos:
                await pos.Signal(f);
                break;
            case SalesViewModel sales when f.Has("sales"):
                await sales.Load();
                break;
            case CashViewModel cash when register:
                await cash.Load();
                break;
            case OrdersViewModel orders when f.Has("sales"):
                await orders.Load();
                break;
            case DashboardViewModel dashboard when register || f.Has("stock"):
                await dashboard.Load();
                break;
            case InventoryViewModel inventory when f.Has("stock"):
                await inventory.Stock.Reload();
                break;
            case null when register || f.Has("stock"):
                await (Home switch
                {
                    HomeViewModel owner => owner.Refresh(),
                    OwnerHomeViewModel owner => owner.Refresh(),
                    _ => Task.CompletedTask
                });
                break;
        }
    }

    /// <summary>Follows a notification link if the operator can reach it, otherwise holds it past their device's lock.</summary>
    public void Link(string key)
    {
        // True only when the cached screen for this key is the one already showing.
        var here = Page is not null && pages.TryGetValue(key, out var v) && v == Page;
        var move = AppLink.Decide(key, role, session.Binding?.Role, OwnerOnly, Locked, ConfirmingExit, here);
        if (move == LinkMove.Hold)
        {
            // The held key is released in OnLockedChanged once the screen unlocks.
            held.Hold(key, DateTime.UtcNow);
        }
        else if (move == LinkMove.Go)
        {
            Navigate(key);
        }
    }

    private void OnOpen(string key)
    {
        // The widget lives off the dispatcher thread; screens and their observable lists are touched only on it.
        Dispatcher.UIThread.Post(() =>
        {
            if (key.StartsWith("support:", StringComparison.Ordinal))
            {
                // The chat bubble lives on this window, so the notice that names it opens it here, already at the ticket.
                if (Chat.Allowed)
                {
                    // Drops the eight-character "support:" prefix, leaving the ticket reference.
                    Chat.Focus(key[8..]);
                }
                else
                {
                    // Without chat access, the notice falls back to the notifications screen.
                    Navigate("notifications");
                }
            }
            else
            {
                Navigate(key);
            }
        });
    }

    /// <summary>A support reply paints at once instead of on the chat's own poll.</summary>
    private void OnNotice(NoticeFrame frame)
    {
        if (frame.Kind == "chat_reply")
        {
            Chat.Poll();
        }
    }

    /// <summary>Tells the chat whether it is reachable on this screen; a lock closes it, and returning reopens it.</summary>
    private void SyncChat() => Chat.Update(Rules.Reachable(Screen, Locked));

    private void OnSession(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Session.ScreenLocked))
        {
            // Locked drives bindings and chat state, so it is only set on the dispatcher.
            Dispatcher.UIThread.Post(() => Locked = session.ScreenLocked);
        }
        if (e.PropertyName == nameof(Session.Permissions))
        {
            Dispatcher.UIThread.Post(Repermit);
        }
    }

    /// <summary>Follows the kiosk setting while the window stays.</summary>
    private void OnSettings(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "kiosk")
        {
            Dispatcher.UIThread.Post(() => Kiosk = Services.Settings.Is("kiosk"));
        }
    }

    /// <summary>A brand change lands mid-session, so the home dashboard is rebuilt there.</summary>
    private void OnBranding()
    {
        // In a module the rebuild waits; GoHome runs Configure on the way back.
        Dispatcher.UIThread.Post(() => { if (Page is null) { Configure(); } });
    }

    private static bool Permitted(string key) => Services.Shows(key);

    /// <summary>
    /// Insight keys skip the role check, but they must still be shown.
    /// </summary>
    private bool Allowed(string key) => Permitted(key) && (Access.Insight.Contains(key) || Access.Allows(role, OwnerOnly, key));

    /// <summary>Re-paints the chrome when the permission directory changes, and leaves a screen the operator may no longer use.</summary>
    private void Repermit()
    {
        OnPropertyChanged(nameof(Role));
        if (Page is null)
        {
            Configure();
            return;
        }
        // The register has no tile, so Current is null there and this check never leaves it.
        if (Current is { } c && !Allowed(c.Key))
        {
            GoHome();
        }
    }

    /// <summary>The home screen and tiles follow the bound role, screen mode and permissions; false when nothing changed.</summary>
    private bool Configure()
    {
        var owner = Access.OwnerOnly(role, Branding.Settings);
        var dining = PosViewModel.ResolveMode() is PosMode.Restaurant;
        var seen = session.Permissions?.Raw ?? "";
        // The rebuild happens only when the owner flag, dining mode or raw permissions differ from
        // the last build. A null Home always builds.
        if (Home is not null && owner == OwnerOnly && dining == diningTiles && seen == permissionsSeen)
        {
            return false;
        }
        permissionsSeen = seen;
        OwnerOnly = owner;
        diningTiles = dining;
        // Outside the dining modes the tables and kitchen tiles are hidden.
        Tiles = [.. all.Where(t => Permitted(t.Key) && (dining || t.Key is not ("tables" or "kitchen")))];
        // A new home is built each time, so the previous one's state is discarded.
        Home = OwnerOnly ? new OwnerHomeViewModel(Navigate) : new HomeViewModel(Navigate, Tiles);
        return true;
    }

    /// <summary>Releases this workspace's handlers, the child screens included.</summary>
    public void Close()
    {
        // Every subscription made in the constructor is removed here. The shared services would
        // otherwise keep this workspace and its pages reachable.
        Branding.Changed -= OnBranding;
        Services.Settings.PropertyChanged -= OnSettings;
        session.PropertyChanged -= OnSession;
        Services.Notifier.PropertyChanged -= OnNotifier;
        Services.Notifier.Changed -= OnChanged;
        Services.Notifier.Received -= OnNotice;
        Services.OpenRequested -= OnOpen;
        Chat.Dispose();
        tick.Stop();
        settle.Stop();
        foreach (var page in pages.Values.OfType<IDisposable>())
        {
            page.Dispose();
        }
        // The notifier started in the constructor is stopped last, after its handlers are gone.
        Services.Notifier.Stop();
    }

    /// <summary>
    /// Any key not listed must name a tile in all, because First throws otherwise.
    /// </summary>
    private ViewModelBase Create(string key) => key switch
    {
        "settings" => new SettingsViewModel(),
        "pos" => new PosViewModel(GoHome, () => Navigate("settings"), this),
        "devices" => new DevicesViewModel(),
        "sales" => new SalesViewModel(),
        "cash" => new CashViewModel(),
        "orders" => new OrdersViewModel(),
        "notifications" => new NotificationsViewModel(),
        "catalog" => new CatalogViewModel(),
        "purchase" => new PurchaseViewModel(),
        "inventory" => new InventoryViewModel(),
        "labels" => new LabelsViewModel(),
        "kitchen" => new KdsViewModel(),
        "dashboard" => new DashboardViewModel(),
        "analytics" => new ReportsViewModel(analytics: true),
        "reports" => new ReportsViewModel(false),
        _ => new PendingViewModel(all.First(t => t.Key == key))
    };

    /// <summary>Shows a tile's screen, built once; screens are stateful by design.</summary>
    public void Navigate(string key)
    {
        // When the owner-only home is showing, it takes the dashboard's place, so that key lands
        // home.
        if (key == "home" || (key == "dashboard" && OwnerOnly))
        {
            GoHome();
            return;
        }
        // A refused key changes nothing: the current screen stays and no message is shown.
        if (!Allowed(key))
        {
            return;
        }
        // The tables tile opens the register.
        if (key == "tables")
        {
            // Permission is checked against "tables", then the register page is cached and shown
            // under "pos".
            key = "pos";
        }
        // There is no "pos" tile, so Current is null on the register. Screen names it from the
        // page type instead.
        Current = all.FirstOrDefault(t => t.Key == key);
        if (pages.TryGetValue(key, out var page))
        {
            // A visit reloads a cached screen so it never shows stale rows.
            _ = page switch
            {
                SalesViewModel s => s.Load(),
                CashViewModel c => c.Load(),
                OrdersViewModel o => o.Load(),
                NotificationsViewModel n => n.Load(),
                DashboardViewModel d => d.Load(),
                ReportsViewModel r => r.Load(),
                PosViewModel pos => pos.Refresh(),
                _ => Task.CompletedTask
            };
        }
        else
        {
            pages[key] = Create(key);
        }
        // The same instance is shown on every visit; Close disposes the cached ones.
        Page = pages[key];
    }

    /// <summary>Opens a screen by its tile key.</summary>
    [RelayCommand] private void Go(string key) => Navigate(key);

    [RelayCommand]
    private void GoHome()
    {
        Page = null;
        Current = null;
        // A rebuilt home is fresh; otherwise the existing one reloads.
        if (Configure())
        {
            return;
        }
        _ = Home switch
        {
            HomeViewModel owner => owner.Refresh(),
            OwnerHomeViewModel owner => owner.Refresh(),
            _ => Task.CompletedTask
        };
    }

    /// <summary>Leaves the app, asking first when this terminal's register is still open or the operator is still clocked in.</summary>
    [RelayCommand]
    private async Task ExitApp()
    {
        var binding = session.Binding;
        if (binding is null)
        {
            return;
        }
        var reasons = new List<string>();
        try
        {
            // The reply wraps the register session.
            var node = Json.Obj(await Services.Api.Get(
                $"/register/current?register={Uri.EscapeDataString(binding.TerminalCode)}&store={Uri.EscapeDataString(binding.StoreId)}"), "session");
            // A non-empty session id means the register is still open.
            if (Json.Str(node, "id").Length > 0)
            {
                reasons.Add(L.T("exit.register", binding.TerminalCode));
            }
        }
        catch (ApiException)
        {
            // Unreachable is not open: leaving while offline must work.
        }
        try
        {
            // Any attendance session without a clock-out counts.
            var clock = await Services.Api.Get("/attendance/clock");
            if (Json.List(clock, "sessions").Any(c => Json.Str(c, "clock_out").Length == 0))
            {
                reasons.Add(L.T("exit.clock"));
            }
        }
        catch (ApiException)
        {
        }
        // With nothing open, or with both checks unreachable, the app quits without asking.
        if (reasons.Count == 0)
        {
            App.Quit();
            return;
        }
        // One reason per line in the confirmation.
        ExitReason = string.Join(Environment.NewLine, reasons);
        ConfirmingExit = true;
    }

    [RelayCommand]
    private void CancelExit() => ConfirmingExit = false;

    [RelayCommand]
    private void ConfirmExit() => App.Quit();

    [RelayCommand]
    private void LockScreen() => session.LockScreen();

    [RelayCommand]
    private Task SignOut() => session.SignOut();

    /// <summary>Tells the chat about the new screen.</summary>
    partial void OnPageChanged(ViewModelBase? value) => SyncChat();

    /// <summary>Locking drops the support window; returning restores it, and a link held past the lock finally opens.</summary>
    partial void OnLockedChanged(bool value)
    {
        SyncChat();
        if (value)
        {
            // The lock screen starts fresh on every lock.
            Lock.Prepare();
            return;
        }
        // Link decides again, because the screen or permissions may have changed while locked.
        if (held.Take(DateTime.UtcNow) is { } key)
        {
            Link(key);
        }
    }
}
