/*
 * Turns the batch options for one product, or one of its variants, into display rows, and holds
 * the picked batch, quantity text, dose text and error message as bindable state. Dose buttons
 * fill the dose text through UseDose. On Add the state is validated and then handed, with the
 * stored product, variant and pack, to PosViewModel.Continue.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lorbenia.Core;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// Asks "which batch" and "what dosing" before a batch-tracked product is
/// added to the sale. Defaults: first batch, qty 1.
/// </summary>
public sealed partial class BatchSheet : ObservableObject
{
    private readonly PosViewModel pos;
    private readonly CatalogProduct product;
    private readonly CatalogVariant? variant;
    private readonly PackUnit? pack;

    public string Title { get; }
    public IReadOnlyList<BatchChoice> Batches { get; }

    [ObservableProperty] private BatchChoice? selected;
    [ObservableProperty] private string qty = "1";
    [ObservableProperty] private string dose = "";
    [ObservableProperty] private string error = "";

    public IReadOnlyList<string> Doses { get; } =
    [
        L.T("pos.dose.1x1"), L.T("pos.dose.2x1"), L.T("pos.dose.3x1"),
        L.T("pos.dose.needed"), L.T("pos.dose.before"), L.T("pos.dose.after"),
    ];

    public BatchSheet(
        PosViewModel pos, CatalogProduct product, CatalogVariant? variant,
        IReadOnlyList<BatchOption> options, PackUnit? pack = null)
    {
        this.pos = pos;
        this.pack = pack;
        this.product = product;
        this.variant = variant;
        Title = variant is null ? product.Name : $"{product.Name} · {variant.Name}";
        Batches = [.. options.Select(o => new BatchChoice(
            o,
            Title: L.T("pos.batch.no", o.Batch.BatchNo),
            Detail: L.T(
                "pos.batch.detail",
                o.Batch.ExpiresAt is { Length: >= 10 } raw ? raw[..10] : "-",
                Infrastructure.Fmt.Qty(o.Batch.Qty)),
            Soon: o.Days is { } d and < 90
        ))];
        // An empty options list leaves nothing selected, so Add stops with an error until a batch
        // is picked.
        selected = Batches.FirstOrDefault();
    }

    [RelayCommand]
    private void UseDose(string value) => Dose = value;

    /// <summary>
    /// Checks the picked batch and quantity, then hands the line to Continue.
    /// pack: the picked pack rides along to Continue.
    /// </summary>
    [RelayCommand]
    private void Add()
    {
        // A missing batch reports the same error key as a bad quantity.
        if (Selected is null) { Error = L.T("pos.err.qty"); return; }
        // ParseQty returning null, zero or a negative amount rejects the entry before Continue is
        // called.
        if (CartEngine.ParseQty(Qty) is not { } entered || entered <= 0)
        {
            Error = L.T("pos.err.qty");
            return;
        }
        // Dose is trimmed, so dose text of only whitespace reaches Continue as an empty string.
        pos.Continue(product, variant, Selected.Option.Batch, Dose.Trim(), entered, pack);
    }
}

public sealed record BatchChoice(BatchOption Option, string Title, string Detail, bool Soon);
