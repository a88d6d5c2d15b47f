using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Stock;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>Money, date and lookup helpers for document screens.</summary>
public static class MoneyIn
{
    private static int Decimals => Lorbenia.Core.Settings.LocalSettings.Decimals(Session.Context.Currency);

    /// <summary>Minor units to a decimal amount for editing.</summary>
    public static string Show(long minor) => Settings.Number(minor / 100m, Decimals);

    /// <summary>Decimal amount to minor units at the edge.</summary>
    public static long Read(string text)
    {
        var amount = Settings.ParseMinor(text);
        // With a zero-decimal currency any remainder of 100 is a fraction: 1250 ("12.50") is
        // refused and 1200 ("12") passes.
        if (Decimals == 0 && amount % 100 != 0) throw new FormatException();
        return amount;
    }

    /// <summary>Escapes a query for a URL.</summary>
    public static string Esc(string value) => Uri.EscapeDataString(value);

    /// <summary>The active store.</summary>
    public static string Store => Session.Binding?.StoreId ?? "";

    /// <summary>Formats the date part of an ISO timestamp.</summary>
    public static string Day(string iso) => iso.Length < 10 ? iso : Fmt.Date(iso[..10]);

    /// <summary>Formats a date, or now when missing, as yyyy-MM-dd.</summary>
    public static string DateText(DateTime? at) => (at ?? Fmt.Now).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Lists active stores.</summary>
    public static async Task<List<Opt>> Outlets()
    {
        // An API failure gives an empty list rather than an error.
        try { return (await Api.Get("/stores")).List("stores").Select(Opt.Outlet).ToList(); }
        catch (ApiException) { return []; }
    }

    /// <summary>Finds products and sellable variants by text.</summary>
    public static async Task<IReadOnlyList<ProductHit>> Find(string text, string store)
    {
        var body = await Api.Get($"/catalog/products?limit=20&status=active&search={Esc(text)}{(store.Length > 0 ? "&store=" + Esc(store) : "")}");
        var hits = new List<ProductHit>();
        foreach (var p in body.List("products"))
        {
            // Variant products need their detail so Expand can list each sellable variant. That is
            // one extra request per such product, made one after another.
            var detail = p.Str("type") == "variant" ? await Api.Get("/catalog/products/" + Esc(p.Str("id"))) : null;
            hits.AddRange(ProductHit.Expand(p, detail));
        }
        return hits;
    }

    /// <summary>Available quantity for one catalog row at this store.</summary>
    public static async Task<double> StockOf(ProductHit hit, string store)
    {
        // Searches by code, or by name when there is no code. The search can match other rows, so
        // only rows with this exact product and variant are summed. Rows past the first 200 are
        // not counted.
        var rows = (await Api.Get($"/inventory/stock?limit=200&search={Esc(hit.Code.Length > 0 ? hit.Code : hit.Name)}{(store.Length > 0 ? "&store=" + Esc(store) : "")}")).List("stock");
        return rows.Where(r => r.Str("product_id") == hit.ProductId && r.Str("variant_id") == hit.VariantId).Sum(r => r.Num("qty"));
    }
}

/// <summary>Product search used by document screens.</summary>
public sealed partial class ProductPickerViewModel : ViewModelBase
{
    private readonly Func<string> store;
    private readonly Func<ProductHit, Task> picked;

    public ProductPickerViewModel(Func<string> store, Func<ProductHit, Task> picked)
    {
        this.store = store;
        this.picked = picked;
        // HasHits is derived from Hits, so it must be re-announced on every change to the
        // collection.
        Hits.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasHits));
    }

    public ObservableCollection<ProductHit> Hits { get; } = [];

    /// <summary>The search text.</summary>
    [ObservableProperty] private string _query = "";

    /// <summary>Why the latest find returned nothing.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNote))]
    private string _note = "";

    /// <summary>Whether a note is shown.</summary>
    public bool HasNote => Note.Length > 0;

    /// <summary>Whether found choices are shown.</summary>
    public bool HasHits => Hits.Count > 0;

    /// <summary>Finds what the query names.</summary>
    [RelayCommand]
    private async Task Submit()
    {
        var text = Query.Trim();
        if (text.Length == 0) return;
        // The box is cleared before the search, so the query text survives only in the note on no
        // match.
        Query = "";
        Hits.Clear();
        Note = "";
        IReadOnlyList<ProductHit> hits;
        try { hits = await MoneyIn.Find(text, store()); }
        catch (ApiException err) { Note = err.Friendly; return; }
        if (hits.Count == 0) Note = L.T("stock.find.none", text);
        else if (ProductHit.Exact(hits, text) is { } only) await picked(only);
        else foreach (var h in hits) Hits.Add(h);
    }

    /// <summary>Uses the chosen found sellable unit.</summary>
    [RelayCommand]
    private async Task Pick(ProductHit hit)
    {
        // Cleared before the callback, so the choices close whatever the callback does.
        Hits.Clear();
        await picked(hit);
    }

    /// <summary>Closes the inline choices.</summary>
    [RelayCommand]
    private void ClearHits() => Hits.Clear();
}

/// <summary>Modal serial sheet hosting.</summary>
public abstract partial class SheetHost : OnlineViewModel
{
    /// <summary>Serial entry over the current screen.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSheet))]
    private SerialSheet? _sheet;

    /// <summary>Whether the serial sheet is open.</summary>
    public bool HasSheet => Sheet is not null;

    /// <summary>Backs out of the sheet.</summary>
    [RelayCommand]
    private void CloseSheet() => Sheet = null;

    protected async Task<bool> Do(Func<Task> work)
    {
        var keep = "";
        var ok = await Run(async () =>
        {
            try { await work(); }
            catch (ApiException err) when (Serials.Refused(err).Count > 0) { keep = Serials.Explain(err); throw; }
        }, false);
        // Set after Run returns, so the serial explanation wins over any message set while Run
        // handled the failure.
        if (!ok && keep.Length > 0) Error = keep;
        return ok;
    }

    protected void Numbers(DocLine line, string store, bool existing)
    {
        // Serials are entered one per unit, so a fractional count gets an error and no sheet.
        if (!Counting.Whole(line.Count)) { Error = L.T("stock.err.qty"); return; }
        var rules = new SerialRules((int)line.Count, !existing, new HashSet<string>(),
            L.T("stock.serial.confirm"));
        // A stock lookup is passed only when serials come from stock on hand. Otherwise it is
        // null.
        Sheet = new SerialSheet(line.Name, [], line.Serials, [], rules,
            picked =>
            {
                line.Serials = new List<string>(picked.Select(p => p.Number));
                Sheet = null;
                return Task.FromResult("");
            },
            existing ? async (term, token) =>
            {
                // In stock at the venue, oldest first.
                var body = await Api.Get($"/inventory/serials?status=in_stock&sort=oldest&limit=200&product_id={MoneyIn.Esc(line.ProductId)}&variant_id={MoneyIn.Esc(line.VariantId)}&store_id={MoneyIn.Esc(store)}{(term.Length > 0 ? "&search=" + MoneyIn.Esc(term) : "")}", token);
                return body.List("serials").Select(s => s.Str("number")).ToList();
            } : null);
    }
}

/// <summary>Line document forms with product search and line actions.</summary>
public abstract partial class DocForm : SheetHost
{
    /// <summary>The store the document works on.</summary>
    protected abstract string StoreFor();

    /// <summary>The document's product search.</summary>
    public ProductPickerViewModel Picker { get; }

    /// <summary>The counted or invoiced lines.</summary>
    public ObservableCollection<DocLine> Lines { get; } = [];

    /// <summary>The last scan in words.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLast))]
    private string _last = "";

    public bool HasLines => Lines.Count > 0;
    public bool HasLast => Last.Length > 0;

    protected DocForm()
    {
        // StoreFor is passed as a delegate, so each search reads the store current at that moment.
        Picker = new ProductPickerViewModel(StoreFor, Take);
        Lines.CollectionChanged += OnLines;
    }

    /// <summary>Whether a line's serial numbers are picked from stock on hand.</summary>
    protected virtual bool Existing(DocLine line) => false;

    /// <summary>Hook for a newly added line.</summary>
    protected virtual Task Fresh(DocLine line, ProductHit hit) => Task.CompletedTask;

    /// <summary>Hook called whenever the lines change.</summary>
    protected virtual void Changed() { }

    private void OnLines(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Edits inside an added line also raise Changed, not just adds and removes.
        foreach (var line in e.NewItems?.OfType<DocLine>() ?? [])
            line.PropertyChanged += (_, _) => Changed();
        OnPropertyChanged(nameof(HasLines));
        Changed();
    }

    protected virtual async Task Take(ProductHit hit)
    {
        Error = "";
        // A non-null result is an existing line for this hit. Only otherwise is a new line with
        // quantity 1 made.
        var line = Counting.Scan(Lines, hit);
        if (line is null)
        {
            line = DocLine.From(hit, "1");
            line.Cost = MoneyIn.Show(hit.Cost);
            // The hook runs before Add, so the line is complete when Changed first fires for it.
            await Fresh(line, hit);
            Lines.Add(line);
        }
        Last = L.T("stock.scan.last", line.Name, line.Qty);
    }

    [RelayCommand]
    private void RemoveLine(DocLine line) => Lines.Remove(line);

    [RelayCommand]
    private void PickSerials(DocLine line) => Numbers(line, StoreFor(), Existing(line));
}
