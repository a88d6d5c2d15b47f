/*
 * One variant of an item as an editable row. The id and attributes are set only when the row is
 * created, while code, name, cost, prices and opening balance are bindable text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Core.Catalog;

using JsonNode = System.Text.Json.Nodes.JsonNode;

/// <summary>
/// A payload for the <c>variants</c> table.
/// </summary>
public sealed partial class VariantRow : ObservableObject
{
    /// <summary>Empty until saved.</summary>
    public string Id { get; init; } = "";
    public JsonNode? Attributes { get; init; }

    [ObservableProperty] private string code = "";
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string cost = "";
    [ObservableProperty] private string price = "";
    [ObservableProperty] private string wholesale = "";

    /// <summary>The opening balance.</summary>
    [ObservableProperty] private string opening = "";

    /// <summary>
    /// Saved reads Id rather than keeping a flag of its own, so a row built with an Id counts as
    /// saved at once.
    /// </summary>
    public bool Saved => Id.Length > 0;
}
