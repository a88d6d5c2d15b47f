using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lorbenia.Core.Net;
using Lorbenia.Core.Stock;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// A stock transfer between outlets: from one store to another, each line
/// deducted at the origin and added at the destination — back-office only.
/// </summary>
public sealed partial class TransferFormViewModel : DocForm
{
    readonly Func<Task> saved;
    readonly Action cancelled;

    public TransferFormViewModel(Func<Task> saved, Action cancelled)
    {
        this.saved = saved;
        this.cancelled = cancelled;
        // Load is not awaited, so Outlets and the origin fallback fill in after the constructor
        // returns.
        Load();
    }

    /// <summary>Hide the cost column when pricing is off.</summary>
    public bool ShowCost => Services.ShowCost;

    /// <summary>Stores, offered as the origin.</summary>
    public ObservableCollection<Opt> Outlets { get; } = [];

    /// <summary>Origin store ("" = the main store) — changing it returns
    /// the lines' serials, which belong to the old store.</summary>
    [ObservableProperty]
    public partial string FromStore { get; set; } = MoneyIn.Store;

    /// <summary>Destination store.</summary>
    [ObservableProperty]
    public partial string ToStore { get; set; } = "";

    /// <summary>Free-form note.</summary>
    [ObservableProperty]
    public partial string Note { get; set; } = "";

    /// <summary>Transfer date.</summary>
    [ObservableProperty]
    public partial DateTime? Date { get; set; } = Fmt.Now.Date;

    /// <summary>Expected arrival; null when not planned.</summary>
    [ObservableProperty]
    public partial DateTime? Expected { get; set; }

    async Task Load()
    {
        foreach (var o in await MoneyIn.Outlets())
            Outlets.Add(o);
        // Only when no origin is set does the first outlet become the origin; a store already set
        // is kept.
        if (string.IsNullOrEmpty(FromStore) && Outlets.Count > 0)
            FromStore = Outlets[0].Value;
    }

    /// <summary>
    /// Serials are picked from the origin's stock, so none may stay on a line once the origin
    /// changes.
    /// </summary>
    partial void OnFromStoreChanged(string value)
    {
        foreach (var line in Lines)
            line.Serials = [];
    }

    /// <summary>
    /// Stock and serial lookups for the lines run against the origin store.
    /// </summary>
    protected override string StoreFor() => FromStore;

    /// <summary>A transfer always draws the origin's own stock — every line
    /// leaves from, and lands into, the same known pool.</summary>
    protected override bool Existing(DocLine line) => true;

    [RelayCommand]
    void Cancel() => cancelled();

    /// <summary>Save as a draft — stock does not move yet.</summary>
    [RelayCommand]
    Task SaveDraft() => Save(false);

    /// <summary>Save and send it; the origin's stock drops at once.</summary>
    [RelayCommand]
    Task SaveSend() => Save(true);

    async Task Save(bool send)
    {
        if (!CanSave) return;
        // Checked before the payload is built; a non-null result is a translation key, and nothing
        // is sent.
        var problem = StockPayload.ValidateTransfer(FromStore, ToStore, Lines.ToArray());
        if (problem != null)
        {
            Error = L.T(problem);
            return;
        }
        JsonObject body;
        try
        {
            body = StockPayload.Transfer(
                FromStore,
                ToStore,
                MoneyIn.DateText(Date),
                Expected is { } d ? MoneyIn.DateText(d) : "",
                Note,
                Lines.ToArray(),
                MoneyIn.Read,
                Services.ShowCost);
        }
        catch (FormatException)
        {
            Error = L.T("buy.err.money");
            return;
        }
        if (!await Do(async () =>
        {
            // Create and dispatch are two requests; dispatch runs only when the create response
            // carries an id, otherwise the transfer stays a draft.
            var saved = Json.Obj(await Services.Api.Post("/inventory/transfers", body), "transfer");
            var id = Json.Str(saved, "id");
            if (send && id.Length > 0)
                await Services.Api.Post("/inventory/transfers/" + MoneyIn.Esc(id) + "/dispatch");
        })) return;
        // Reached only when Do reports success for both requests.
        Services.Toasts.Success(L.T("stock.toast.saved"));
        await saved();
    }
}
