/*
 * Fills a home dashboard from server reads. On construction it starts a refresh that launches the
 * register, daily-sales, attendance and recent-sales requests together, then awaits them in turn
 * and formats each reply into bound string properties. The register state is reduced to "open",
 * "closed" or "in_use", which drives IsOpen, IsClosed, IsInUse and the hero text. The id of the
 * open attendance session is kept in a private field so the toggle command can send it when
 * clocking out; the toggle re-reads the clock after posting.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>Home dashboard: greeting, register state, today's takings, the
/// attendance clock and the cashier's recent sales, all read from the server.</summary>
public sealed partial class HomeViewModel : ViewModelBase
{
    public HomeViewModel(Action<string> navigate, Tile[] tiles)
    {
        this.navigate = navigate;
        Tiles = tiles;
        // Refresh starts without being awaited, so the constructor returns at once and Loading
        // stays true until every read has been awaited.
        _ = Refresh();
    }

    private readonly Action<string> navigate;

    [ObservableProperty] private bool loading = true;
    [ObservableProperty] private bool online = true;
    [ObservableProperty] private string greeting = "";
    [ObservableProperty] private string day = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOpen), nameof(IsClosed), nameof(IsInUse))]
    private string register = "closed";
    [ObservableProperty] private string openedAt = "";
    [ObservableProperty] private string opening = "";
    [ObservableProperty] private string expected = "";
    [ObservableProperty] private string shiftSales = "";
    [ObservableProperty] private string shiftCount = "";
    [ObservableProperty] private string total = "";
    [ObservableProperty] private string count = "";
    [ObservableProperty] private string cash = "";
    [ObservableProperty] private string nonCash = "";
    [ObservableProperty] private string due = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ClockLabel))]
    private bool clockedIn;
    [ObservableProperty] private string clockSince = "";
    [ObservableProperty] private bool clockBusy;
    private string clockSession = "";

    public bool HasRecent => Recent.Count > 0;
    public bool IsOpen => Register == "open";
    public bool IsClosed => Register == "closed";
    public bool IsInUse => Register == "in_use";
    public string HeroBody => IsOpen
        ? L.T("home.hero.body.open", ShiftSales, ShiftCount)
        : (IsInUse ? L.T("home.register.inuse.body") : L.T("home.hero.body.closed"));
    public string ClockLabel => L.T(ClockedIn ? "home.clock.out" : "home.clock.in");
    public string Terminal => Session.Binding?.TerminalName ?? "";
    public string RegisterLabel => L.T("home.register.label", Session.Binding?.TerminalCode ?? "");

    public ObservableCollection<RecentSale> Recent { get; } = [];
    public Tile[] Tiles { get; }

    /// <summary>
    /// Turns an ApiException into null so a failed request leaves its panel empty; exceptions of
    /// any other type still propagate.
    /// </summary>
    private static async Task<T?> Try<T>(Func<Task<T>> work) where T : class
    {
        try
        {
            return await work();
        }
        catch (ApiException)
        {
            return default;
        }
    }

    /// <summary>Runs the requests side by side; a failed request leaves its own
    /// panel empty instead of failing the whole refresh.</summary>
    [RelayCommand]
    public async Task Refresh()
    {
        var session = Session;
        var binding = session.Binding;
        // Without a terminal binding nothing is read or set, so Loading stays true.
        if (binding is null) return;
        var now = Fmt.Now;
        // Only the first word of the user's name is used, so "Ana Maria" gives a greeting ending
        // in ", Ana".
        Greeting = Fmt.Greeting(now) + ", " + session.Current?.Name.Split(' ')[0];
        Day = Fmt.Day(now);

        var api = Api;
        var store = Uri.EscapeDataString(binding.StoreId);
        // All four requests are started before any is awaited, so they run concurrently.
        var reg = ReadRegister();
        async Task<(JsonObject?, string)> ReadRegister()
        {
            try
            {
                return (await api.Get($"/register/current?register={Uri.EscapeDataString(binding.TerminalCode)}&store={store}"), "");
            }
            catch (ApiException e)
            {
                // Unlike Try, this keeps the failure reason: "offline" when the server is
                // unreachable, otherwise the server's error code, which Register needs to detect
                // in_use.
                return (null, e.Offline ? "offline" : e.Code);
            }
        }
        var today = Try(() => api.Get($"/sales/today?store={store}"));
        var clock = Try(() => api.Get("/attendance/clock"));
        var sales = Try(() => api.Get($"/sales?limit=5&cashier_id={Uri.EscapeDataString(session.Current?.Id ?? "")}"));

        var (current, readError) = await reg;
        // Only a failed register read can mark the dashboard offline; failures in the other reads
        // don't change Online.
        Online = readError != "offline";
        // A register_in_use error gives "in_use". A reply whose session has a non-empty id gives
        // "open". A reply with no session or an empty id, or any other error, gives "closed".
        Register = readError == "register_in_use"
            ? "in_use"
            : current is not null && Json.Str(Json.Obj(current, "session"), "id").Length > 0 ? "open" : "closed";
        // The shift fields are set in every register state, but HeroBody shows the shift figures
        // only when the register is open.
        var shift = Json.Obj(current, "summary");
        OpenedAt = L.T("home.register.since", Fmt.Stamp(Json.Str(Json.Obj(current, "session"), "opened_at")));
        Opening = Fmt.Money(Json.Long(shift, "opening_balance"));
        Expected = Fmt.Money(Json.Long(shift, "expected"));
        ShiftSales = Fmt.Money(Json.Long(shift, "total"));
        ShiftCount = Json.Long(shift, "transactions").ToString(Fmt.Culture);

        var day = await today;
        var methods = Json.List(day, "methods").ToList();
        Total = Fmt.Money(Json.Long(day, "total"));
        Due = Fmt.Money(Json.Long(day, "due"));
        // The count is summed over the payment-method entries: for example, 3 cash plus 2 card
        // transactions gives "5".
        Count = methods.Sum(m => Json.Long(m, "transactions")).ToString(Fmt.Culture);
        // Only a payment_method of exactly "cash" counts as cash, and every other value falls into
        // NonCash, so Cash and NonCash add up to the sum of the method totals.
        Cash = Fmt.Money(methods.Where(m => Json.Str(m, "payment_method") == "cash").Sum(m => Json.Long(m, "total")));
        NonCash = Fmt.Money(methods.Where(m => Json.Str(m, "payment_method") != "cash").Sum(m => Json.Long(m, "total")));

        Clock(await clock);
        // The list is cleared before it is rebuilt, so sales from the previous refresh don't
        // remain.
        Recent.Clear();
        foreach (var sale in Json.List(await sales, "sales"))
            Recent.Add(new RecentSale(
                Json.Str(sale, "no_ref"),
                Fmt.Money(Json.Long(sale, "total")),
                Fmt.Stamp(Json.Str(sale, "created_at")),
                L.T("home.items", Json.List(sale, "items").Count()),
                Json.Str(sale, "status") is "void" or "refunded"));
        // HasRecent and HeroBody are computed properties with no generated notifications, so they
        // are raised here after Recent, Register and the shift figures change.
        OnPropertyChanged(nameof(HasRecent));
        OnPropertyChanged(nameof(HeroBody));
        Loading = false;
    }

    private void Clock(JsonObject? body)
    {
        // The open session is the first one with an empty clock_out; its id is stored for the next
        // clock-out request.
        var open = Json.List(body, "sessions").FirstOrDefault(s => Json.Str(s, "clock_out").Length == 0);
        clockSession = Json.Str(open, "id");
        ClockedIn = open is not null;
        ClockSince = open is null ? "" : L.T("home.clock.since", Fmt.Time(Json.Str(open, "clock_in")));
    }

    [RelayCommand]
    private async Task ToggleClock()
    {
        // The ClockBusy guard stops a second post while a request is still in flight.
        if (ClockBusy) return;
        ClockBusy = true;
        try
        {
            await Api.Post("/attendance/clock", new JsonObject
            {
                ["action"] = ClockedIn ? "out" : "in",
                ["session_id"] = ClockedIn ? clockSession : null,
            });
            // The previous state is captured before Clock overwrites ClockedIn, so the toast
            // reports the action that was just taken.
            var was = ClockedIn;
            Clock(await Api.Get("/attendance/clock"));
            Services.Toasts.Success(L.T(was ? "home.clock.done.out" : "home.clock.done.in"));
        }
        catch (ApiException e)
        {
            // On failure the clock state is left as it was and an error toast is shown.
            Services.Toasts.Error(L.T("home.clock.failed"), e.Message);
        }
        finally
        {
            ClockBusy = false;
        }
    }

    [RelayCommand] private void Go(string key) => navigate(key);
}
