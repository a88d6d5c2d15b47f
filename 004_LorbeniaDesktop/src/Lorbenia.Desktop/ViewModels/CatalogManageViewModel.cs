/*
 * Loads one of three catalog lists from the API into Rows and Parents, and adds, edits or deletes
 * entries through one shared form. Kind picks both the endpoint path and the JSON list key. Pick
 * switches the kind, clears the form and reloads. Save and Remove send their request through Run,
 * and only when it succeeds do they reload and raise Changed; Save also resets the form first.
 * Edit fills the form from a row, so Save then updates that brand or unit instead of adding one.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static Lorbenia.Desktop.Infrastructure.Services;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>A reference-list row; carries the raw record for editing.</summary>
public sealed record ManageRow(string Id, string Name, string Sub, JsonObject Raw);

/// <summary>
/// Maintenance for one of the small catalog lists the item form picks from:
/// Categories (with a parent), Brands, Units. Same shell for all three — pick the
/// kind, manage its rows.
/// </summary>
public sealed partial class CatalogManageViewModel : OnlineViewModel
{
    /// <summary>Fires after a successful change.</summary>
    public event Action? Changed;

    /// <summary>Which list: category | brand | unit.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCategory), nameof(IsBrand), nameof(IsUnit), nameof(FormTitle))]
    public partial string Kind { get; set; } = "category";
    public bool IsCategory => Kind == "category";
    public bool IsBrand => Kind == "brand";
    public bool IsUnit => Kind == "unit";

    public ObservableCollection<ManageRow> Rows { get; } = [];

    /// <summary>Parent choices for a category.</summary>
    public ObservableCollection<Opt> Parents { get; } = [];

    // ---------- form ----------

    [ObservableProperty] public partial string Name { get; set; } = "";
    [ObservableProperty] public partial string ShortName { get; set; } = "";
    [ObservableProperty] public partial string ParentId { get; set; } = "";

    /// <summary>Row being edited; empty to add a new one.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Editing), nameof(FormTitle))]
    public partial string EditingId { get; set; } = "";
    public bool Editing => EditingId.Length > 0;
    /// <summary>Categories are not edited here; saving one always adds.</summary>
    public bool CanEditRow => Kind != "category";

    /// <summary>
    /// Example: when not editing and Kind is "brand", this joins the translation of
    /// "catalog.manage.add" with the lowercased translation of "catalog.manage.brand".
    /// </summary>
    public string FormTitle => L.T(Editing ? "catalog.manage.edit" : "catalog.manage.add") + " " + L.T("catalog.manage." + Kind).ToLowerInvariant();

    /// <summary>
    /// Any Kind other than category or brand, unexpected values included, maps to the units path.
    /// </summary>
    private string Path => Kind switch { "category" => "/catalog/categories", "brand" => "/catalog/brands", _ => "/catalog/units" };

    // ---------- loading ----------

    [RelayCommand]
    public async Task Load()
    {
        JsonObject body = [];
        // If Run reports failure, the method returns here and Rows and Parents keep whatever they
        // held before.
        if (!await Run(async () => body = await Api.Get(Path)))
            return;

        // The list is materialized because the loop below searches it again for each category's
        // parent name.
        var list = Json.List(body, Kind switch
        {
            "category" => "categories",
            "brand" => "brands",
            _ => "units",
        }).ToList();

        Rows.Clear();
        foreach (var r in list)
        {
            // A category whose parent_id matches another row in this list shows that parent's name
            // through "catalog.manage.under". A parent id with no matching row gives an empty
            // name.
            var sub = Kind switch
            {
                "unit" => Json.Str(r, "short"),
                "category" => Json.Str(r, "parent_id") is { Length: > 0 } parent
                    ? L.T("catalog.manage.under", [(list.FirstOrDefault(c => Json.Str(c, "id") == parent) is { } p ? Json.Str(p, "name") : null) ?? ""])
                    : "",
                _ => "",
            };
            Rows.Add(new ManageRow(Json.Str(r, "id"), Json.Str(r, "name"), sub, r));
        }

        // Parents are top-level categories only.
        Parents.Clear();
        // The option with an empty id means no parent; Save sends a null parent_id for it.
        Parents.Add(new Opt("", L.T("catalog.manage.top"), false));
        foreach (var c in list.Where(c => Json.Str(c, "parent_id").Length == 0))
            Parents.Add(new Opt(Json.Str(c, "id"), Json.Str(c, "name"), false));
    }

    // ---------- commands ----------

    [RelayCommand]
    private async Task Pick(string value)
    {
        Kind = value;
        Reset();
        // Rows are cleared here so a failed Load shows no rows of the previous kind.
        Rows.Clear();
        // CanEditRow depends on Kind but is not in Kind's notify list, so its change is raised
        // here.
        OnPropertyChanged(nameof(CanEditRow));
        await Load();
    }

    private void Reset()
    {
        Name = "";
        ShortName = "";
        ParentId = "";
        EditingId = "";
    }

    [RelayCommand]
    private void Cancel() => Reset();

    [RelayCommand]
    private void Edit(ManageRow row)
    {
        // Category rows never enter edit mode, so EditingId stays empty and Save posts a new
        // category.
        if (!CanEditRow)
            return;
        EditingId = row.Id;
        Name = row.Name;
        // For brands the raw row normally has no "short" value, so this leaves ShortName empty.
        ShortName = Json.Str(row.Raw, "short");
    }

    [RelayCommand]
    private async Task Save()
    {
        var name = Name.Trim();
        // Units also need a non-blank short name; otherwise nothing is sent.
        if (name.Length == 0 || (IsUnit && ShortName.Trim().Length == 0) || !CanSave)
            return;

        // current is null when nothing is being edited or the edited row has left Rows. In that
        // case the brand and unit branches fall through to POST and add a new row.
        var current = Rows.FirstOrDefault(r => r.Id == EditingId);
        if (!await Run(async () =>
        {
            if (IsCategory)
            {
                await Api.Post(Path,
                    new JsonObject { ["name"] = name, ["parent_id"] = ParentId is { Length: > 0 } p ? p : null });
            }
            else if (IsBrand && current is not null)
            {
                // The PUT takes every column, so the row's own values carry
                // across — the form edits the name alone.
                await Api.Put(Path + "/" + Uri.EscapeDataString(current.Id), new JsonObject
                {
                    ["name"] = name,
                    ["image_url"] = Json.Str(current.Raw, "image_url"),
                    ["description"] = Json.Str(current.Raw, "description"),
                    ["banner_url"] = Json.Str(current.Raw, "banner_url"),
                    ["status"] = Json.Bool(current.Raw, "status"),
                });
            }
            else if (IsBrand)
            {
                await Api.Post(Path, new JsonObject { ["name"] = name });
            }
            else if (current is not null)
            {
                // Units are updated with a PATCH carrying only the name and short name.
                await Api.Patch(Path + "/" + Uri.EscapeDataString(current.Id),
                    new JsonObject { ["name"] = name, ["short"] = ShortName.Trim() });
            }
            else
            {
                await Api.Post(Path, new JsonObject { ["name"] = name, ["short"] = ShortName.Trim() });
            }
        }))
        {
            return;
        }

        // Resetting clears EditingId, so the next save adds a row instead of updating this one.
        Reset();
        await Load();
        Changed?.Invoke();
    }

    [RelayCommand]
    private async Task Remove(ManageRow row)
    {
        if (!CanSave)
            return;
        // The id is escaped so that it stays a single path segment.
        if (!await Run(async () => await Api.Delete(Path + "/" + Uri.EscapeDataString(row.Id))))
            return;

        await Load();
        Changed?.Invoke();
    }
}
