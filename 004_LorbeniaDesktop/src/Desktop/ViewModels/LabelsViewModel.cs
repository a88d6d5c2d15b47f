/*
 * Backs the label-printing screen. It loads up to 200 articles from the server, filtered by the
 * search query, into rows where the user sets how many copies of each label to print. Any change
 * to a row, or to the name, price and barcode toggles, rebuilds a preview of at most four labels.
 * Each preview is laid out for the configured label printer, or shown as plain text. Typing in the
 * query restarts a 300 ms timer, so the list only reloads once typing pauses. Printing sends every
 * row with copies above zero to the device service.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using Lorbenia.Hardware;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>Rij per artikel met een aanpasbaar aantal etiketten.</summary>
public sealed partial class LabelRow : ObservableObject
{
    public LabelRow(System.Text.Json.Nodes.JsonObject i)
    {
        var name = Core.Net.Json.Str(i, "name");
        var variant = Core.Net.Json.Str(i, "variant_name");
        // The variant is appended only when it is non-empty, e.g. name "Tee" with variant "Red"
        // gives "Tee · Red", while an empty variant leaves just "Tee".
        Name = variant is { Length: > 0 } ? $"{name} · {variant}" : name;
        Code = Core.Net.Json.Str(i, "code");
        Price = Fmt.Money(Core.Net.Json.Long(i, "price"));
    }

    public string Name { get; }
    public string Code { get; }
    public string Price { get; }

    [ObservableProperty] private int copies;

    /// <summary>
    /// The delta arrives as a signed text such as "1" or "-1" and is parsed with the invariant
    /// culture; the result is clamped at zero, so stepping "-1" from 0 stays 0.
    /// </summary>
    [RelayCommand]
    private void Step(string delta) =>
        Copies = Math.Max(0, Copies + int.Parse(delta, System.Globalization.CultureInfo.InvariantCulture));
}

/// <summary>Voorvertoning per etiket die afgedrukt gaat worden.</summary>
public sealed record LabelPreviewItem(
    string Title, string Copies, LabelLayout? Plan, string Plain, string Warning)
{
    public bool HasPlan => Plan is not null;
    /// <summary>
    /// HasPlain is the exact complement of HasPlan, so the view shows either the laid-out label or
    /// the plain text, never both.
    /// </summary>
    public bool HasPlain => Plan is null;
    public bool HasWarning => Warning.Length > 0;
}

public sealed partial class LabelsViewModel : ViewModelBase
{
    public string Printer
    {
        get
        {
            var label = Services.Devices.Config.Label;
            if (label is null || label.Kind == "none")
                return L.T("labels.printer.receipt");
            return $"{label.Target} · {label.Language.ToUpperInvariant()} · " +
                   $"{label.WidthMm}x{label.HeightMm} mm";
        }
    }

    /// <summary>
    /// Sums copies over all loaded rows, including those beyond the four previewed.
    /// </summary>
    public int Total => Rows.Sum(r => r.Copies);
    public string TotalText => L.T("labels.total", Total);

    private readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(300) };

    public ObservableCollection<LabelRow> Rows { get; } = new();
    public ObservableCollection<LabelPreviewItem> Previews { get; } = new();

    /// <summary>Samenvatting in één zin boven de voorvertoonde etiketten.</summary>
    [ObservableProperty] private string previewInfo = "";
    [ObservableProperty] private string previewMore = "";
    [ObservableProperty] private bool hasPreview;

    /// <summary>De server weigert de etikettenlijst (403).</summary>
    [ObservableProperty] private bool disabled;
    [ObservableProperty] private bool busy;

    [ObservableProperty] private string query = "";
    [ObservableProperty] private bool name = true;
    [ObservableProperty] private bool price = true;
    [ObservableProperty] private bool barcode = true;

    public LabelsViewModel()
    {
        // The timer stops itself before loading so that one pause in typing triggers exactly one
        // Load.
        debounce.Tick += async (_, _) =>
        {
            debounce.Stop();
            await Load();
        };
        _ = Load();
    }

    partial void OnQueryChanged(string value)
    {
        // Restarting on each change pushes the reload back until 300 ms pass with no further
        // edits.
        debounce.Stop();
        debounce.Start();
    }

    partial void OnNameChanged(bool value) => Rebuild();
    partial void OnPriceChanged(bool value) => Rebuild();
    partial void OnBarcodeChanged(bool value) => Rebuild();

    [RelayCommand]
    public async Task Load()
    {
        try
        {
            var res = await Api.Get("/pos/labels?limit=200&q=" + Uri.EscapeDataString(Query.Trim()));
            // Handlers are detached before clearing so that discarded rows no longer trigger
            // Count.
            foreach (var row in Rows) row.PropertyChanged -= Count;
            Rows.Clear();
            foreach (var i in Core.Net.Json.List(res, "items"))
            {
                var row = new LabelRow(i);
                row.PropertyChanged += Count;
                Rows.Add(row);
            }
            Disabled = false;
        }
        catch (ApiException ex)
        {
            // Only a 403 marks the screen disabled; any other API error clears the flag and keeps
            // the previous rows.
            Disabled = ex.Status == 403;
        }
        // Runs after both success and failure so that totals and previews match the current rows.
        Count(null, default);
    }

    /// <summary>
    /// Hooked to every property change of every row, not just Copies, and also used for a full
    /// refresh.
    /// </summary>
    private void Count(object? sender, System.ComponentModel.PropertyChangedEventArgs? e)
    {
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TotalText));
        Rebuild();
    }

    private void Rebuild()
    {
        Previews.Clear();
        var rows = Rows.Where(r => r.Copies > 0).ToList();
        HasPreview = rows.Count > 0;
        // E.g. six rows with copies give four previews and a "more" text for the remaining 2.
        PreviewMore = rows.Count > 4 ? L.T("labels.preview.more", rows.Count - 4) : "";

        var label = Services.Devices.Config.Label;
        // With no label printer, kind "none" or the escpos language, previews are plain text with
        // no layout or dot sizes.
        var plain = label is null || label.Kind == "none" || label.Language == "escpos";

        PreviewInfo = plain
            ? L.T("labels.preview.plain")
            : L.T("labels.preview.info",
                label.WidthMm, label.HeightMm, label.Dpi,
                LabelPlan.Dots(label.WidthMm, label.Dpi),
                LabelPlan.Dots(label.HeightMm, label.Dpi));

        foreach (var r in rows.Take(4))
        {
            var item = new LabelItem(r.Name, r.Code, r.Price, r.Copies);
            var title = $"x{r.Copies}";

            if (plain)
            {
                Previews.Add(new LabelPreviewItem(
                    r.Name, title, null, $"{r.Name}\n{r.Code}  {r.Price}", ""));
                continue;
            }

            // The layout applies the three toggles; each warning code it reports becomes a
            // "labels.warn." text key, and the texts are joined one per line.
            var plan = LabelPlan.Layout(label, item, Name, Price, Barcode);
            Previews.Add(new LabelPreviewItem(
                r.Name, title, plan, "",
                string.Join('\n', plan.Warnings.Select(w => L.T($"labels.warn.{w}")))));
        }
    }

    [RelayCommand]
    private void Clear()
    {
        // Each assignment raises PropertyChanged, so Count and Rebuild run once per row.
        foreach (var r in Rows) r.Copies = 0;
    }

    [RelayCommand]
    private async Task Print()
    {
        var items = Rows.Where(r => r.Copies > 0)
            .Select(r => new LabelItem(r.Name, r.Code, r.Price, r.Copies))
            .ToList();
        if (items.Count == 0) return;

        Busy = true;
        // The success toast, showing the total copy count, appears only when the device call
        // returns true.
        if (await Services.Devices.Labels(items, Name, Price, Barcode))
            Services.Toasts.Success(L.T("labels.printed", Total));
        Busy = false;
    }
}
