/*
 * Backs the form for a new stock adjustment: it loads the outlet list, holds store, reason, note
 * and date, and sends them with the lines as either a draft or a submitted document. The owner
 * passes two callbacks, one awaited after a successful save and one run on cancel, so closing the
 * form is left to the caller.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Lorbenia.Core.Net;
using Lorbenia.Core.Stock;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>Stock adjustment — draft or post.</summary>
public sealed partial class AdjustmentFormViewModel : DocForm
{
    private readonly Func<Task> saved;
    private readonly Action cancelled;

    public bool CanPost => Services.Can("inventory.post", "edit");

    public ObservableCollection<Opt> Outlets { get; } = [];

    public Opt[] Reasons { get; } = StockPayload.Reasons
        .Select(r => new Opt(r, L.T("stock.reason." + r), false)).ToArray();

    [ObservableProperty] private string storeId = MoneyIn.Store;
    [ObservableProperty] private string reason = "correction";
    [ObservableProperty] private string note = "";
    [ObservableProperty] private DateTime? date = Fmt.Now.Date;

    public AdjustmentFormViewModel(Func<Task> saved, Action cancelled)
    {
        this.saved = saved;
        this.cancelled = cancelled;
        // Load is started without being awaited, so Outlets fills in after the constructor has
        // returned.
        _ = Load();
    }

    private async Task Load()
    {
        foreach (var o in await MoneyIn.Outlets()) { Outlets.Add(o); }
        // The store defaults to the first outlet only when none was set, so a store already chosen
        // is kept.
        if (string.IsNullOrEmpty(StoreId) && Outlets.Count > 0)
        {
            StoreId = Outlets[0].Value;
        }
    }

    protected override string StoreFor() => StoreId;

    protected override bool Existing(DocLine line) => line.Subtract;

    [RelayCommand]
    private void Cancel() => cancelled();

    [RelayCommand]
    private Task SaveDraft() => Save("draft");

    /// <summary>
    /// Without post rights the command returns at once and nothing is sent.
    /// </summary>
    [RelayCommand]
    private Task Post() => !CanPost ? Task.CompletedTask : Save("submitted");

    private async Task Save(string status)
    {
        if (!CanSave) { return; }
        // Validation runs before any request; for bad lines it returns a message key, which is
        // shown translated instead of saving.
        if (StockPayload.ValidateLines([.. Lines]) is { } bad)
        {
            Error = L.T(bad);
            return;
        }

        var body = StockPayload.Adjustment(
            StoreId, MoneyIn.DateText(Date), Reason, Note, status, [.. Lines]);

        if (!await Do(() => Services.Api.Post("/inventory/adjustments", body))) { return; }

        Services.Toasts.Success(L.T("stock.toast.saved"), "");
        await saved();
    }
}
