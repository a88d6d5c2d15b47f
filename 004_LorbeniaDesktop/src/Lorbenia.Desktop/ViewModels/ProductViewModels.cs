/*
 * Turns catalog product JSON into view-model objects for a browse list and a detail view, with
 * text already formatted for display. ProductRow reads its fields once in the constructor; only
 * its photo changes later, when Load sets it and notifies the view. ProductDetail is filled by
 * object initializers, and its Has and toggle properties are computed from those init values for
 * the view to use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>One label/value detail line.</summary>
public sealed record CatalogLine(string Label, string Value);

/// <summary>One catalog item in the browse list.</summary>
public sealed partial class ProductRow : ObservableObject
{
    public ProductRow(JsonObject p, string category)
    {
        Id       = Json.Str(p, "id");
        Name     = Json.Str(p, "name");
        Code     = Json.Str(p, "code");
        Unit     = Json.Str(p, "unit");
        Price    = Fmt.Money(Json.Long(p, "price"));
        Active   = Json.Bool(p, "status");
        Category = category;
        // The display type is looked up with the key "catalog.type." plus the raw type value, so a
        // type "x" uses key "catalog.type.x".
        Type     = L.T("catalog.type." + Json.Str(p, "type"));
        // Code and category are joined with " · ", and empty parts are left out: code "A12" with
        // category "" gives "A12", not "A12 · ".
        Meta     = string.Join(" · ", new[] { Json.Str(p, "code"), category }.Where(x => x.Length > 0));
    }

    public string Id       { get; }
    public string Name     { get; }
    public string Code     { get; }
    public string Unit     { get; }
    public string Price    { get; }
    public bool   Active   { get; }
    public bool   Inactive => !Active;
    public string Category { get; }
    public string Type     { get; }
    public string Meta     { get; }

    /// <summary>
    /// Observable because the photo arrives after construction, and the view has to be told when it
    /// is set.
    /// </summary>
    [ObservableProperty] public partial Bitmap? Image { get; set; }

    /// <summary>Fetch this product's photo.</summary>
    public async Task Load(string url) => Image = await ImageCache.Load(url, 360);
}

/// <summary>One item's full detail.</summary>
public sealed partial class ProductDetail : ObservableObject
{
    public string  Id         { get; init; } = "";
    public string  Name       { get; init; } = "";
    public string  Meta       { get; init; } = "";
    public string  Price      { get; init; } = "";
    public string  Wholesale  { get; init; } = "";
    public string  Cost       { get; init; } = "";
    public string  Total      { get; init; } = "";
    /// <summary>
    /// Each list starts as an empty array, so the matching Has flag reads false and no null check
    /// is needed.
    /// </summary>
    public IReadOnlyList<StockRow> Stocks   { get; init; } = Array.Empty<StockRow>();
    public IReadOnlyList<string>   Barcodes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<CatalogLine> Packs    { get; init; } = Array.Empty<CatalogLine>();
    public IReadOnlyList<CatalogLine> Tiers    { get; init; } = Array.Empty<CatalogLine>();
    public IReadOnlyList<CatalogLine> Variants { get; init; } = Array.Empty<CatalogLine>();

    [ObservableProperty] public partial Bitmap? Image { get; set; }

    /// <summary>
    /// An empty string, which is the default, means there is nothing to show, so the section stays
    /// hidden.
    /// </summary>
    public bool HasWholesale => Wholesale.Length > 0;
    public bool HasCost      => Cost.Length > 0;
    public bool Active     { get; init; }
    public bool Inactive   => !Active;
    /// <summary>
    /// The label names the opposite action: an active item offers "catalog.deactivate".
    /// </summary>
    public string ToggleLabel => L.T(Active ? "catalog.deactivate" : "catalog.activate");
    public bool Tracks     { get; init; }
    public bool HasBarcodes => Barcodes.Count > 0;
    public bool HasPacks    => Packs.Count > 0;
    public bool HasTiers    => Tiers.Count > 0;
    public bool HasVariants => Variants.Count > 0;
}
