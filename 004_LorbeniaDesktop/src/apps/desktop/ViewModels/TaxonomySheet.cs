using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>A category/brand picker row.</summary>
public sealed record TaxonomyRow(string? Id, string Name, bool On);

/// <summary>The category/brand filter sheet: a radio list of "All" + the
/// taxonomy rows, with a live search field that re-filters the rows.
/// Picking one applies the id and closes the sheet.</summary>
public sealed partial class TaxonomySheet : ObservableObject
{
    private readonly PosViewModel _pos;
    private readonly string _all;
    private readonly IReadOnlyList<(string Id, string Name)> _items;
    private readonly string? _current;
    private readonly Action<string?> _pick;

    public string Title { get; }
    /// <summary>The empty state shows only on a genuinely empty
    /// taxonomy (no search).</summary>
    public bool Nothing => Rows.Count <= 1 && Search.Trim().Length == 0;
    public ObservableCollection<TaxonomyRow> Rows { get; } = [];

    public TaxonomySheet(PosViewModel pos, string title, string all,
        IEnumerable<(string Id, string Name)> items, string? current, Action<string?> pick)
    {
        _pos = pos;
        _all = all;
        // Copied once, so each Fill reads the same snapshot instead of enumerating the caller's
        // sequence again.
        _items = [.. items];
        _current = current;
        _pick = pick;
        Title = title;
        Fill();
    }

    [ObservableProperty]
    private string _search = "";

    /// <summary>
    /// Every change to the search text rebuilds Rows from scratch.
    /// </summary>
    partial void OnSearchChanged(string value) => Fill();

    private void Fill()
    {
        // A search of only whitespace counts as no search.
        var q = Search.Trim();
        Rows.Clear();
        // The "All" row appears only when not searching and is checked when no id is current.
        if (q.Length == 0)
            Rows.Add(new TaxonomyRow(null, _all, _current == null));
        foreach (var (id, name) in _items.Where(i =>
            q.Length == 0 || i.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
            Rows.Add(new TaxonomyRow(id, name, id == _current));
    }

    [RelayCommand]
    private void Pick(TaxonomyRow row)
    {
        _pick(row.Id);
        // The pick callback runs before the sheet closes.
        _pos.CloseSheetCommand.Execute(null);
    }
}
