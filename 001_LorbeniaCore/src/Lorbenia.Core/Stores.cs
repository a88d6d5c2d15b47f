/*
 * Holds one store's settings for an item. Its identity and variants are fixed at creation, while
 * availability and prices are bindable properties that notify on change.
 */
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Core.Catalog;

using JsonArray = System.Text.Json.Nodes.JsonArray;

/// <summary>A payload for the <c>stores</c> blob.</summary>
public sealed partial class StoreRow : ObservableObject
{
    public string StoreId { get; init; } = "";
    public string Name { get; init; } = "";
    public JsonArray? Variants { get; init; }

    /// <summary>
    /// A new row counts as available until it is unticked.
    /// </summary>
    [ObservableProperty] private bool available = true;
    [ObservableProperty] private string price = "";
    [ObservableProperty] private string wholesale = "";
}
