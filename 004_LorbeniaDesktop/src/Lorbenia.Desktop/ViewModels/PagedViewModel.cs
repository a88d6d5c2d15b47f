using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using Lorbenia.Core.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// A searchable list that loads in steps. The search box asks again 300 ms after
/// the last key, with the newest call winning, and a count above the loaded rows
/// says whether there are more.
/// </summary>
public abstract partial class PagedViewModel<TRow> : SheetHost
{
    /// <summary>
    /// Page size: each request asks for at most this many rows, and "More" asks from the count
    /// already loaded.
    /// </summary>
    private const int Size = 25;
    private readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Bumped by every fetch, so a response is used only if no newer fetch started while it was in
    /// flight.
    /// </summary>
    private int ticket;
    private bool quiet;

    protected PagedViewModel()
    {
        debounce.Tick += async (_, _) =>
        {
            // Stopped first so one pause in typing gives exactly one fetch.
            debounce.Stop();
            await Fetch(false);
        };
    }

    [ObservableProperty]
    private string query = "";

    [ObservableProperty]
    private Opt status = default!;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    private int total;

    [ObservableProperty]
    private bool hasMore;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Empty))]
    private bool loaded;

    public bool Empty => Loaded && Rows.Count == 0;

    public string TotalText => L.T("stock.total", Total);

    public ObservableCollection<TRow> Rows { get; } = [];

    public ObservableCollection<Opt> Statuses { get; } = [];

    protected abstract string Path { get; }

    protected abstract string Key { get; }

    protected abstract TRow Map(JsonObject row);

    /// <summary>Extra query parameters a list adds to the request.</summary>
    protected virtual string Filters() => "";

    /// <summary>Anything a list takes from the response besides its rows.</summary>
    protected virtual void Summarize(JsonObject body) { }

    /// <summary>
    /// Replaces the status options without fetching for each change; the first option is selected.
    /// </summary>
    protected void SetStatuses(IEnumerable<Opt> options)
    {
        // Suppresses the fetch OnStatusChanged would start, so refilling gives no request at all.
        // The options must not be empty, since the first one is selected.
        quiet = true;
        Statuses.Clear();
        foreach (var option in options) Statuses.Add(option);
        Status = Statuses[0];
        quiet = false;
    }

    partial void OnQueryChanged(string value)
    {
        // Restarting resets the 300 ms wait, so each key pushes the search back.
        debounce.Stop();
        debounce.Start();
    }

    partial void OnStatusChanged(Opt value)
    {
        if (!quiet) _ = Fetch(false);
    }

    /// <summary>Load the first page, or the next one appended to what is already there.</summary>
    public async Task Fetch(bool more)
    {
        var mine = ++ticket;
        // With 25 rows loaded, "More" asks for offset=25, and a fresh search asks for offset=0.
        var url = $"{Path}?limit={Size}&offset={(more ? Rows.Count : 0)}{Filters()}" +
            $"{(Query.Trim().Length > 0 ? "&search=" + MoneyIn.Esc(Query.Trim()) : "")}" +
            $"{(Status?.Value is { Length: > 0 } s ? "&status=" + MoneyIn.Esc(s) : "")}";

        var body = new JsonObject();
        if (!await Run(async () => { body = await Infrastructure.Services.Api.Get(url); }))
        {
            // On failure the rows stay as they were, but the list still counts as loaded so the
            // empty state can show.
            Loaded = true;
            OnPropertyChanged(nameof(Empty));
            return;
        }
        if (mine != ticket) return; // a later call already asked for something else

        // Cleared only once the answer is in, so the old rows stay visible while the request is
        // out.
        if (!more) Rows.Clear();
        foreach (var obj in Core.Net.Json.List(body, Key)) Rows.Add(Map(obj));
        Total = (int)Core.Net.Json.Long(body, "total");
        // For example, 25 rows of a total of 60 leaves HasMore true.
        HasMore = Rows.Count < Total;
        Summarize(body);
        Loaded = true;
        // Empty reads Rows.Count, which raises no notice of its own, so it is raised by hand.
        OnPropertyChanged(nameof(Empty));
    }

    [RelayCommand] private Task More() => Fetch(true);
    [RelayCommand]
    public Task Reload()
    {
        return Fetch(false);
    }
}
