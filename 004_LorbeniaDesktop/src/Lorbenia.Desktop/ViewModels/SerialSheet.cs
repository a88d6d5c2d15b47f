using System.Collections.ObjectModel;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

// Only 200 rows render; chosen serials always come first.
public sealed partial class SerialSheet : ObservableObject
{
    const int Shown = 200;

    readonly SerialRules rules;
    readonly Func<IReadOnlyList<SerialChoice>, Task<string>> done;
    readonly Func<string, CancellationToken, Task<IReadOnlyList<string>>>? remote;
    readonly Dictionary<string, SerialChoice> known = new(StringComparer.Ordinal);
    readonly List<string> pool = [];
    CancellationTokenSource? pending;
    bool settling;

    public string Title { get; }

    public string Hint => L.T(rules.Need is null ? "serial.hint.free" : "serial.hint.exact", rules.Need ?? 0);

    public string CountText => rules.Need is { } need
        ? L.T("serial.count.need", Count, need)
        : L.T("serial.count", Count);

    public string ConfirmText => rules.Confirm;

    public ObservableCollection<SerialChoice> Visible { get; } = [];

    [ObservableProperty]
    string search = "";

    [ObservableProperty]
    string error = "";

    [ObservableProperty]
    bool busy;

    [ObservableProperty]
    bool loading;

    public bool CanConfirm => Count > 0 && !Busy && (rules.Need is not int need || Count == need);

    public bool Nothing => !Loading && Visible.Count == 0;
    public bool HasError => Error.Length > 0;

    public int Count => known.Values.Count(c => c.On);

    public IReadOnlyList<SerialChoice> Picked => [.. known.Values.Where(c => c.On)];

    public SerialSheet(
        string title,
        IReadOnlyList<string> numbers,
        IReadOnlyList<string> chosen,
        IReadOnlyList<string> unverified,
        SerialRules rules,
        Func<IReadOnlyList<SerialChoice>, Task<string>> done,
        Func<string, CancellationToken, Task<IReadOnlyList<string>>>? remote = null)
    {
        Title = title;
        this.rules = rules;
        this.done = done;
        this.remote = remote;

        // Chosen first, whether the stock count or the match query will turn
        // up the rest — the cap must never stop sight of what is picked.
        foreach (var number in chosen) Learn(number, unverified.Contains(number)).On = true;
        // Learn skips numbers it already has, so a chosen number that is also in stock keeps its
        // On state and unverified flag.
        foreach (var number in numbers) Learn(number, false);
        Refilter();
        if (remote is not null) _ = Fetch("");
    }

    partial void OnSearchChanged(string value)
    {
        Refilter();
        if (remote is not null) _ = Fetch(Serials.Normalize(value));
    }

    partial void OnErrorChanged(string value) => OnPropertyChanged(nameof(HasError));

    partial void OnBusyChanged(bool value) => Changed();

    partial void OnLoadingChanged(bool value) => OnPropertyChanged(nameof(Nothing));

    // The stock count and every later search push into one pool; whatever the
    // cashier has touched stays known and on screen however the picture moves.
    SerialChoice Learn(string number, bool unverified)
    {
        if (known.TryGetValue(number, out var seen)) return seen;
        known[number] = new(number, unverified);
        pool.Add(number);
        known[number].Toggled += Flipped;
        return known[number];
    }

    // A fixed count never holds more than it names: the flip that goes over
    // is quietly undone and reported.
    void Flipped(SerialChoice choice)
    {
        // Taking the flip back below sets On again; this guard keeps that undo from being handled
        // as a fresh flip, which would otherwise clear the error and re-notify.
        if (settling) return;
        if (choice.On && rules.Need is int need && Count > need)
        {
            settling = true;
            choice.On = false;
            settling = false;
            Error = L.T("serial.err.over", need);
            return;
        }
        Error = "";
        Changed();
    }

    void Changed()
    {
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(HasError));
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    void Refilter()
    {
        var term = Serials.Normalize(Search);
        var picks = known.Values.Where(c => c.On);
        var rest = pool.Select(n => known[n])
            .Where(c => !c.On && (remote is not null || term.Length == 0 || c.Number.Contains(term, StringComparison.Ordinal)));
        Visible.Clear();
        // With 5 picked and 500 in the pool, the screen shows those 5 plus the first 195.
        foreach (var c in picks.Concat(rest).Take(Shown)) Visible.Add(c);
        OnPropertyChanged(nameof(Nothing));
    }

    // A quarter second behind the last keystroke, and only the last of them asks;
    // an answer for the line the cashier is no longer on is never shown.
    async Task Fetch(string term)
    {
        pending?.Cancel();
        pending = new CancellationTokenSource();
        var gone = pending.Token;
        Loading = true;
        try
        {
            // An empty term, such as the first load or a cleared box, asks at once without
            // waiting.
            await Task.Delay(term.Length is 0 ? 0 : 250, gone);
            var got = await remote!(term, gone);
            // A newer keystroke may have cancelled this token while the call still returned
            // normally; that answer belongs to an older term and must not touch the pool.
            if (gone.IsCancellationRequested) return;

            // Page one replaces the page: rows the cashier merely looked at
            // must not be shipped as sold, and the box must not grow forever.
            pool.RemoveAll(n => !known[n].On);
            // ToList is required because entries are removed from the dictionary while its keys
            // are being walked.
            foreach (var n in known.Keys.Where(n => !known[n].On).ToList()) known.Remove(n);
            foreach (var number in got) Learn(number, false);
            Error = "";
            Refilter();
        }
        catch (OperationCanceledException) { return; }
        catch (ApiException x) { Error = x.Offline ? L.T("serial.err.offline") : x.Friendly; }
        // Only the newest fetch clears Loading; a cancelled one leaves the spinner to the fetch
        // that replaced it.
        if (!gone.IsCancellationRequested) Loading = false;
    }

    [RelayCommand]
    void Toggle(SerialChoice choice) => choice.On = !choice.On;

    // Enter adds what the search already names - a barcode scanner ends its
    // burst with Enter, so it needs no button among the fingers.
    [RelayCommand]
    void Scan() => _ = Scanning();

    async Task Scanning()
    {
        var numbers = Serials.Split(Search);
        if (numbers.Count is 0) return;

        // Judge each number by the shelf; the valid ones go in and the rest
        // are reported by kind.
        var stock = known.Keys.ToHashSet(StringComparer.Ordinal);
        if (remote is not null)
        {
            try
            {
                foreach (var number in numbers.Where(n => !stock.Contains(n)))
                    stock.UnionWith(await remote(number, CancellationToken.None));
            }
            catch (ApiException x) { Error = x.Offline ? L.T("serial.err.offline") : x.Friendly; return; }
        }
        var mistakes = new List<(string Key, string Number)>();
        foreach (var number in numbers)
        {
            var check = Serials.Check(number, stock, rules.Taken, rules.Open);
            if (check is not (SerialCheck.Known or SerialCheck.Open))
            {
                mistakes.Add((check.ToString().ToLowerInvariant(), number));
                continue;
            }
            // A number that is already picked is skipped without an error.
            if (known.TryGetValue(number, out var seen) && seen.On) continue;
            // The limit is checked before each add, so extra numbers are reported instead of being
            // added and undone. With Need 2, one picked and three scanned, the first goes in and
            // the other two come back as "over".
            if (rules.Need is int need && Count >= need) { mistakes.Add(("over", number)); continue; }
            Learn(number, check == SerialCheck.Open).On = true;
        }
        // The search text is kept while anything failed, so the cashier can correct just those
        // numbers.
        if (mistakes.Count is 0) Search = "";
        Error = string.Join(" ", mistakes.GroupBy(f => f.Key)
            .Select(g => L.T("serial.err." + g.Key, g.Key == "over" ? (object)(rules.Need ?? 0) : string.Join(", ", g.Select(x => x.Number)))));
        Refilter();
        Changed();
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    async Task Confirm()
    {
        Busy = true;
        Error = "";
        var refused = await done(Picked);
        // An empty answer means accepted; Busy stays set, so Confirm remains disabled and cannot
        // be sent twice.
        if (refused.Length > 0) { Error = refused; Busy = false; }
    }
}
