/*
 * Bindable rows for an item's packs and barcodes. Each [ObservableProperty] field gets a generated
 * property that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Core.Catalog;

public sealed partial class PackRow : ObservableObject
{
    [ObservableProperty] private string name = "";
    /// <summary>
    /// Factor is kept as the entered text. Nothing here parses or checks it.
    /// </summary>
    [ObservableProperty] private string factor = "";
    [ObservableProperty] private string price = "";
}

public sealed partial class CodeRow : ObservableObject
{
    [ObservableProperty] private string code = "";
    [ObservableProperty] private string unit = "";

    /// <summary>The variant of this item it resolves to.</summary>
    [ObservableProperty] private string variantCode = "";
}
