/*
 * Reacts to property changes on the point-of-sale view model through the toolkit's generated
 * OnXChanging and OnXChanged hooks. Most changes that affect the product results reset Page to 0
 * before calling Filter, so results restart from the first page. A mode change also re-reads the
 * layout setting, re-derives order type and floor visibility, and loads tables for restaurants.
 * Sheet swaps tear down the outgoing pay or weigh sheet before the new value is stored, then
 * restyle and run any pending refresh unless Occupied.
 */
using System.ComponentModel;


using System.Diagnostics.CodeAnalysis;


using System.Net.Http;

using Avalonia;

using Avalonia.Controls.ApplicationLifetimes;

using Avalonia.Threading;

using Lorbenia.Core.Pos;

using Lorbenia.Desktop.Infrastructure;

using CommunityToolkit.Mvvm.ComponentModel;

using CommunityToolkit.Mvvm.Input;




namespace Lorbenia.Desktop.ViewModels;



public sealed partial class PosViewModel : ViewModelBase, IDisposable

{

    partial void OnBrandChanged(string value)

    {

        Page = 0;

        OnPropertyChanged(nameof(BrandLabel));

        Filter();

    }



    partial void OnInfiniteChanged(bool value)

    {

        Services.Settings.SetFlag("pos_page_mode", value ? "infinite" : "page");

        Page = 0;

        Filter();

    }



    partial void OnTableChanged(PosTable? value)

    {

        if (value == null) ApplyStyle();

    }



    partial void OnModeChanged(PosMode value)

    {

        Page = 0;

        OnPropertyChanged(nameof(ClearLabel));

        List = Services.Settings["product_layout"] == "list";

        // With Dining true and OrderType empty this gives "dine_in"; a non-empty OrderType is
        // kept; with Dining false it becomes empty.
        OrderType = Dining ? OrderType.Length > 0 ? OrderType : "dine_in" : "";

        ShowFloor = IsRestaurant && Table == null && lines.Count == 0;

        Filter();

        if (IsRestaurant) _ = LoadTables();

        Changed();

    }



    partial void OnOnlineChanged(bool value)

    {

        OnPropertyChanged(nameof(VoucherOn));

        OnPropertyChanged(nameof(HasChannels));

    }



    partial void OnQueryChanged(string value)

    {

        ResultsHidden = false;

        Page = 0;

        Filter();

    }



    partial void OnCategoryChanged(string value)

    {

        // Each entry is replaced by a copy whose On is true only when its Id matches the new
        // category.
        for (var i = 0; i < Categories.Count; i++)

            Categories[i] = Categories[i] with { On = Categories[i].Id == value };

        Page = 0;

        OnPropertyChanged(nameof(CategoryLabel));

        Filter();

    }



    partial void OnListChanged(bool value)

    {

        Services.Settings.Save("product_layout", value ? "list" : "grid");

    }



    partial void OnQuoteTotalChanged(long? value)

    {

        OnPropertyChanged(nameof(Total));

        OnPropertyChanged(nameof(TotalText));

        OnPropertyChanged(nameof(Mismatch));

    }



    partial void OnSheetChanging(object? value)

    {

        // Sheet still holds the outgoing value here; assigning the same sheet again leaves it
        // attached.
        if (Sheet is PaySheet pay && value != pay) pay.Leave();

        if (Sheet is WeighSheet weigh && value != weigh) weigh.Detach();

        // Any sheet that is not a pay sheet, including null, resets the tender to cash.
        if (value is not PaySheet) this.Tender("cash");

    }



    partial void OnSheetChanged(object? value)

    {

        if (Occupied) return;

        ApplyStyle();

        if (!refreshDue) return;

        // The flag is cleared before Refresh, so a pending refresh runs once.
        refreshDue = false;

        Refresh();

    }



    partial void OnChannelNameChanged(string value) => Changed();

}
