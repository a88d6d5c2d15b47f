/*
 * Pages through suppliers and switches between a list mode and a form mode. Add and Edit load a
 * JSON record into the bound form fields through Fill, which stores the edited id and then shows
 * the form. Save validates the fields, posts a new supplier or patches the one held in editing,
 * and then reloads the list. Remove deletes a row by id and refetches. Create, edit and delete
 * depend on purchase permissions, and Save and Remove also stop when CanSave is false or when Run
 * reports failure.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Lorbenia.Core.Net;
using Lorbenia.Core.Purchasing;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// Suppliers — register and relationship.
/// </summary>
public sealed partial class SuppliersViewModel : PagedViewModel<SupplierRow>
{
    public bool IsList => Mode == "list";
    public bool IsForm => Mode == "form";
    public bool IsNew => editing.Length == 0;
    public string FormTitle => L.T(IsNew ? "buy.supplier.new" : "buy.supplier.edit");

    public bool CanCreate => Services.Can("purchase", "create");
    public bool CanEdit   => Services.Can("purchase", "edit");
    public bool CanDelete => Services.Can("purchase", "delete");

    protected override string Path => "/suppliers";
    protected override string Key => "suppliers";
    protected override SupplierRow Map(JsonObject row) => new(row);

    /// <summary>
    /// Id of the supplier in the form, empty when creating. Save uses it to choose between Post and
    /// Patch.
    /// </summary>
    string editing = "";

    /// <summary>list | form.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsList), nameof(IsForm))]
    public partial string Mode { get; set; } = "list";

    [ObservableProperty] public partial string Name { get; set; } = "";
    [ObservableProperty] public partial string Email { get; set; } = "";
    [ObservableProperty] public partial string Phone { get; set; } = "";
    [ObservableProperty] public partial string Country { get; set; } = "";
    [ObservableProperty] public partial string City { get; set; } = "";
    [ObservableProperty] public partial string Address { get; set; } = "";
    [ObservableProperty] public partial string TaxNo { get; set; } = "";
    [ObservableProperty] public partial string Opening { get; set; } = "0";
    [ObservableProperty] public partial string Credit { get; set; } = "0";
    [ObservableProperty] public partial bool Active { get; set; } = true;

    public SuppliersViewModel() =>
        SetStatuses(new List<Opt>
        {
            new("", L.T("stock.status.all"), false),
            new("active", L.T("stock.status.active"), false),
            new("inactive", L.T("stock.status.inactive"), false),
        });

    /// <summary>
    /// Fetches only when nothing is loaded yet, so a later visit keeps the current page.
    /// </summary>
    public Task Start() => Loaded ? Task.CompletedTask : Fetch(false);

    [RelayCommand]
    void Add()
    {
        if (!CanCreate) return;
        Fill(new JsonObject(), "");
    }

    [RelayCommand]
    void Edit(SupplierRow row)
    {
        if (CanEdit) Fill(row.Source, row.Id);
    }

    void Fill(JsonObject s, string id)
    {
        // The id is set first because IsNew and FormTitle are computed from it, and they are
        // notified by hand below. Mode switches last.
        editing = id;
        Name = Json.Str(s, "name");
        Email = Json.Str(s, "email");
        Phone = Json.Str(s, "phone");
        Country = Json.Str(s, "country");
        City = Json.Str(s, "city");
        Address = Json.Str(s, "address");
        TaxNo = Json.Str(s, "tax_no");
        // Amounts come in as long integers and are shown as text for editing. Save parses them
        // back with MoneyIn.Read.
        Opening = MoneyIn.Show(Json.Long(s, "opening_balance"));
        Credit = MoneyIn.Show(Json.Long(s, "credit_limit"));
        // A new supplier defaults to active, and an existing one takes its stored status flag.
        Active = id.Length == 0 || Json.Bool(s, "status");
        Error = "";
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(FormTitle));
        Mode = "form";
    }

    [RelayCommand]
    void Back() => Mode = "list";

    [RelayCommand]
    async Task Save()
    {
        if (!CanSave) return;
        var input = new SupplierInput(Name, Email, Phone, Country, City, Address,
            TaxNo, Opening, Credit, Active);
        // A non-null result is a text key, which is translated into Error so that nothing is sent.
        var error = SupplierPayload.Validate(input, MoneyIn.Read);
        if (error != null)
        {
            Error = L.T(error);
            return;
        }
        var body = SupplierPayload.Build(input, MoneyIn.Read);
        // If Run fails, the method returns here and the form stays open with its input.
        if (!await Run(() => IsNew
            ? Services.Api.Post("/suppliers", body)
            : Services.Api.Patch("/suppliers/" + MoneyIn.Esc(editing), body))) return;
        Services.Toasts.Success(L.T("buy.toast.saved"));
        // Returning to the list and refetching shows the saved record.
        Mode = "list";
        await Fetch(false);
    }

    [RelayCommand]
    async Task Remove(SupplierRow row)
    {
        if (!CanDelete || !CanSave) return;
        // The id is escaped before it is appended to the path.
        if (!await Run(() => Services.Api.Delete("/suppliers/" + MoneyIn.Esc(row.Id)))) return;
        await Fetch(false);
    }
}
