using System.Collections.ObjectModel;
using Avalonia.Threading;
using Lorbenia.Core.Insight;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// The shared filter row of the report screens. Holds the span its choices drive; fires `changed` once a
/// pick is made or a typed search finishes settling.
/// </summary>
public sealed partial class FilterViewModel : ViewModelBase
{
    public ObservableCollection<Opt> Presets { get; } = [];
    public ObservableCollection<Opt> Stores { get; } = [];
    public ObservableCollection<Opt> Categories { get; } = [];
    public ObservableCollection<ChoiceViewModel> Choices { get; } = [];

    /// <summary>Today's date by the app's clock.</summary>
    public static DateOnly Today => DateOnly.FromDateTime(Fmt.Now);

    private static readonly Preset[] all = Enum.GetValues<Preset>();

    private readonly Action changed;
    private readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(350) };

    private bool quiet;

    public FilterViewModel(Preset first, Action changed)
    {
        this.changed = changed;
        span = DateSpan.Of(first, Today);

        Mark();

        debounce.Tick += (_, _) =>
        {
            // Stopping first makes the timer a one-shot, so a settled search fires once rather
            // than every 350 ms.
            debounce.Stop();

            changed();
        };
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Caption), nameof(ShowCustom))]
    private DateSpan span;

    [ObservableProperty]
    private DateTime? from;

    [ObservableProperty]
    private DateTime? to;

    [ObservableProperty]
    private Opt? store;

    [ObservableProperty]
    private Opt? category;

    [ObservableProperty]
    private string search = "";

    [ObservableProperty]
    private bool showStore;

    [ObservableProperty]
    private bool showCategory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCustom))]
    private bool showRange = true;

    [ObservableProperty]
    private bool showSearch;

    [ObservableProperty]
    private bool any = true;

    /// <summary>The custom date boxes show only for a ranged report on the custom preset.</summary>
    public bool ShowCustom => ShowRange && Span.Preset == Preset.Custom;

    /// <summary>
    /// A one-day span shows a single date instead of a range.
    /// </summary>
    public string Caption => Span.From == Span.To
        ? Fmt.Date(Span.From.ToString("yyyy-MM-dd"))
        : $"{Fmt.Date(Span.From.ToString("yyyy-MM-dd"))}  -  {Fmt.Date(Span.To.ToString("yyyy-MM-dd"))}";

    public string DateFormat => Services.Settings["date_format"];

    /// <summary>
    /// An empty id means the "All" entry, or no pick at all.
    /// </summary>
    public string StoreId => Store?.Value ?? "";

    public string CategoryId => Category?.Value ?? "";

    /// <summary>
    /// ToDictionary throws if two choices share a Param, so each spec's choices need distinct
    /// Params.
    /// </summary>
    public IReadOnlyDictionary<string, string> Picks => Choices.ToDictionary(c => c.Param, c => c.Selected.Value);

    partial void OnFromChanged(DateTime? value) => Custom();

    partial void OnToChanged(DateTime? value) => Custom();

    partial void OnStoreChanged(Opt? value) => Fire();

    partial void OnCategoryChanged(Opt? value) => Fire();

    partial void OnSearchChanged(string value)
    {
        if (quiet)
        {
            return;
        }

        // Restarting on every keystroke means changed fires once, 350 ms after the last change to
        // Search.
        debounce.Stop();
        debounce.Start();
    }

    [RelayCommand]
    private void Pick(string value)
    {
        var preset = Enum.Parse<Preset>(value);

        Span = DateSpan.Of(
            preset,
            Today,
            preset == Preset.Custom
                ? (DateOnly.FromDateTime(From ?? Fmt.Now), DateOnly.FromDateTime(To ?? Fmt.Now))
                : null);

        Mark();

        // Picking Custom only seeds the span from the date boxes, or today where a box is empty;
        // changed waits until a date is edited.
        if (preset != Preset.Custom)
        {
            changed();
        }
    }

    /// <summary>A full range is the only one that's useful, so nothing fires half-filled.</summary>
    private void Custom()
    {
        // Also skipped while Mark copies the span into the boxes, so rewriting them never counts
        // as an edit.
        if (quiet || Span.Preset != Preset.Custom || From is not { } from || To is not { } to)
        {
            return;
        }

        Span = DateSpan.Of(Preset.Custom, Today, (DateOnly.FromDateTime(from), DateOnly.FromDateTime(to)));

        changed();
    }

    /// <summary>Light the picked preset's pill and copy the span into the date boxes.</summary>
    private void Mark()
    {
        // Setting From and To below would otherwise run Custom and fire changed while the pills
        // are only being redrawn.
        quiet = true;

        Presets.Clear();

        foreach (var preset in all)
        {
            Presets.Add(new(preset.ToString(), L.T($"ins.range_{Name(preset)}"), preset == Span.Preset));
        }

        From = Span.From.ToDateTime(TimeOnly.MinValue);
        To = Span.To.ToDateTime(TimeOnly.MinValue);

        quiet = false;
    }

    /// <summary>
    /// Refill the pickers once the screen's stores and categories arrive, and pick "All".
    /// </summary>
    public void Fill(IEnumerable<Opt> stores, IEnumerable<Opt> categories)
    {
        // Assigning Store and Category below runs their change handlers; quiet keeps Fire from
        // reporting that.
        quiet = true;

        Stores.Clear();
        Stores.Add(new("", L.T("ins.all_stores"), false));

        foreach (var store in stores)
        {
            Stores.Add(store);
        }

        Store = Stores[0];

        Categories.Clear();
        Categories.Add(new("", L.T("ins.all_categories"), false));

        foreach (var category in categories)
        {
            Categories.Add(category);
        }

        Category = Categories[0];
        // The count includes the "All" entry, so the picker shows only when there are at least two
        // real stores.
        ShowStore = Stores.Count > 2;

        quiet = false;
    }

    /// <summary>Show what <see cref="ReportSpec"/> asks for; build a choice for each of its pickers.</summary>
    public void Use(ReportSpec spec)
    {
        quiet = true;

        ShowRange = spec.Ranged;
        ShowStore = spec.Stored && Stores.Count > 2;
        // Here one real category beside "All" is enough to show the picker.
        ShowCategory = spec.Categories && Categories.Count > 1;
        ShowSearch = spec.Search;
        Search = "";
        Category = Categories.FirstOrDefault();

        Choices.Clear();

        foreach (var choice in spec.Choices)
        {
            Choices.Add(new(choice, Fire));
        }

        Any = ShowRange || ShowStore || ShowCategory || ShowSearch || Choices.Count > 0;

        quiet = false;
    }

    /// <summary>One place, so nothing fires while the row is being filled.</summary>
    private void Fire()
    {
        if (!quiet)
        {
            changed();
        }
    }

    private static string Name(Preset preset) => preset switch
    {
        Preset.Last7 => "last7",
        Preset.Last30 => "last30",
        Preset.ThisMonth => "this_month",
        Preset.LastMonth => "last_month",
        _ => preset.ToString().ToLowerInvariant(),
    };
}

/// <summary>One recent sale as the list shows it.</summary>
public sealed record RecentSale(string Ref, string Total, string Time, string Items, bool Void);
