using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Core.Catalog;

/// <summary>
/// One editable price-tier row on a variant form. MinQty holds the raw "min
/// qty" box text; Price is the amount text.
/// <para>
/// VariantId stamps each row with its owning variant id (defaults to "").
/// MinQty/Price are observable properties, edited through the tier grid.
/// </para>
/// </summary>
public sealed partial class TierRow : ObservableObject
{
    /// <summary>
    /// Init-only, so a row's owning variant is fixed once the row is created.
    /// </summary>
    public string VariantId { get; init; } = "";
    /// <summary>
    /// The toolkit generates MinQty with change notification from this field, which requires the
    /// class to stay partial.
    /// </summary>
    [ObservableProperty] private string minQty = "";
    [ObservableProperty] private string price = "";
}
