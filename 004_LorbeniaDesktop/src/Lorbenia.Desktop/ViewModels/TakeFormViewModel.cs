/*
 * A stock count form for one outlet. Construction starts loading the outlet list and picks the
 * first outlet when no store is set, and changing the outlet clears every line. LoadAll pages
 * through the outlet's stock and adds lines not already present, and Fresh fills a new line's
 * recorded quantity from the current outlet. Save validates, posts the document and passes the new
 * id to the saved callback, while Changed keeps the summary current.
 */
using Lorbenia.Core.Net;
using Lorbenia.Core.Stock;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// A stock count for one outlet: lines with their recorded quantities, saved as a
/// count document, with a running summary of the differences.
/// </summary>
public sealed partial class TakeFormViewModel : DocForm
{
    private readonly Func<string, Task> saved;
    private readonly Action cancelled;

    public ObservableCollection<Opt> Outlets { get; } = [];

    public TakeFormViewModel(Func<string, Task> saved, Action cancelled)
    {
        this.saved = saved;
        this.cancelled = cancelled;
        // Load is not awaited, so outlets arrive after construction and its failures are not
        // observed here.
        _ = Load();
    }

    private async Task Load()
    {
        foreach (var outlet in await MoneyIn.Outlets()) Outlets.Add(outlet);
        // StoreId is only filled when empty, which keeps a default from MoneyIn.Store; setting it
        // triggers OnStoreIdChanged and clears Lines.
        if (string.IsNullOrEmpty(StoreId) && Outlets.Count > 0) StoreId = Outlets[0].Value;
    }

    protected override string StoreFor() => StoreId;

    protected override async Task Fresh(DocLine line, Core.Stock.ProductHit hit)
    {
        // On an API failure the line keeps its previous recorded value and the error is shown
        // instead.
        try { line.Recorded = await MoneyIn.StockOf(hit, StoreId); }
        catch (ApiException e) { Error = e.Friendly; }
    }

    protected override void Changed() => Summary = SummaryText.Of(Lines);

    [ObservableProperty]
    private string storeId = MoneyIn.Store;

    [ObservableProperty]
    private string name = "";

    [ObservableProperty]
    private string note = "";

    [ObservableProperty]
    private DateTime? date = Fmt.Now.Date;

    [ObservableProperty]
    private string summary = "";

    partial void OnStoreIdChanged(string value) => Lines.Clear();

    /// <summary>
    /// Every product stocked at the outlet, added as lines; lines already in the
    /// document are kept.
    /// </summary>
    [RelayCommand]
    private async Task LoadAll()
    {
        if (StoreId.Length == 0 || !CanSave) return;
        var rows = new List<JsonObject>();
        if (!await Run(async () =>
        {
            while (true)
            {
                // The offset is the number of rows gathered so far, so with a total of 450 the
                // pages start at 0, 200 and 400.
                var body = await Infrastructure.Services.Api.Get($"/inventory/stock?limit=200&offset={rows.Count}&store={MoneyIn.Esc(StoreId)}");
                var page = Json.List(body, "stock").ToList();
                rows.AddRange(page);
                // The empty-page check ends the loop even if the server reports a total it never
                // reaches.
                if (page.Count == 0 || rows.Count >= Json.Long(body, "total")) break;
            }
        })) return;

        // Keep what is already counted; loading again must not lose a day's typing.
        var held = Lines.Select(l => l.Key).ToHashSet();
        // Rows without a store_id are skipped, as are rows whose product_id:variant_id is among
        // the existing line keys.
        foreach (var row in rows.Where(r => Json.Str(r, "store_id").Length > 0
                                            && !held.Contains(Json.Str(r, "product_id") + ":" + Json.Str(r, "variant_id"))))
            Lines.Add(StockPayload.StockLine(row));
    }

    [RelayCommand]
    private async Task Save()
    {
        if (!CanSave) return;
        var rule = StockPayload.ValidateTake(StoreId, [.. Lines]);
        // ValidateTake returns a text key for the broken rule, or null when the count may be
        // saved.
        if (rule is not null) { Error = L.T(rule); return; }

        var body = StockPayload.Take(StoreId, Name, MoneyIn.DateText(Date), Note, [.. Lines]);
        var made = "";
        if (!await Run(async () =>
        {
            var response = await Infrastructure.Services.Api.Post("/inventory/stock-takes", body);
            // made is only set inside Run, and saved is reached only when the post succeeded.
            made = Json.Str(Json.Obj(response, "stock_take"), "id");
        })) return;

        Infrastructure.Services.Toasts.Success(L.T("stock.toast.saved"));
        await saved(made);
    }

    [RelayCommand] private void Cancel() => cancelled();
}
