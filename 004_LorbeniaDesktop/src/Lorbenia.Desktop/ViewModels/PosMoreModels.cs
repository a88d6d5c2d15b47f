/*
 * Backs several till screens. A daily takings sheet pulls totals from the point-of-sale view model
 * and lists them per payment method. Product tiles derive their display text from a catalogue
 * product and fetch their picture once, on demand. Plain records cover floor-plan tables and
 * category chips. TodaySheet starts loading in its constructor and switches Loading, Failed and
 * Ready so the view shows one state at a time.
 */
using Avalonia.Media.Imaging;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>"How was today" — the same daily sheet the till offers at day close.</summary>
public sealed partial class TodaySheet : ObservableObject
{
    private readonly PosViewModel pos;

    public TodaySheet(PosViewModel pos)
    {
        this.pos = pos;
        // The returned task is discarded, so the constructor finishes while the request is still
        // running; loading already starts as true, so the view shows the waiting state from the
        // first frame.
        Load();
    }

    /// <summary>
    /// Evaluated once, when the sheet is built, so a sheet left open past midnight keeps the
    /// earlier date.
    /// </summary>
    public string Day { get; } =
        Fmt.Date(Fmt.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    public ObservableCollection<TodayMethod> Methods { get; } = new();

    [ObservableProperty] private bool loading = true;
    [ObservableProperty] private bool failed;
    [ObservableProperty] private bool ready;

    [ObservableProperty] private string total = "";
    [ObservableProperty] private string paid = "";
    [ObservableProperty] private string due = "";

    /// <summary>
    /// These rows always appear, in this order, even when the server reports nothing for them, so
    /// the sheet keeps a fixed layout.
    /// </summary>
    private static readonly string[] Standard =
        { "cash", "bank_transfer", "card", "cheque", "qris", "digital_wallet" };

    /// <summary>
    /// Unknown methods fall back to their raw code with underscores turned into spaces, e.g.
    /// "gift_card" shows as "gift card".
    /// </summary>
    private static string Label(string method) => method switch
    {
        "cash" => L.T("pay.cash"),
        "bank_transfer" => L.T("pay.transfer"),
        "card" => L.T("pay.card"),
        "cheque" => L.T("pay.cheque"),
        "qris" => L.T("pay.qris"),
        "digital_wallet" => L.T("pay.ewallet"),
        _ => method.Replace('_', ' '),
    };

    [RelayCommand]
    private async Task Load()
    {
        Loading = true;
        Failed = false;
        Ready = false;
        try
        {
            var data = await pos.Today();
            // Keys must be unique; a repeated payment_method makes ToDictionary throw, and that
            // exception is not an ApiException.
            var byMethod = Json.List(data, "methods")
                .ToDictionary(m => Json.Str(m, "payment_method"), m => Json.Long(m, "total"));

            Total = Fmt.Money(Json.Long(data, "total"));
            Paid = Fmt.Money(Json.Long(data, "paid"));
            Due = Fmt.Money(Json.Long(data, "due"));

            Methods.Clear();
            // Standard methods come first, then any extra ones the server sent; e.g. cash 5000
            // plus voucher 200 yields six standard rows (cash 5000, the rest 0 via
            // GetValueOrDefault) followed by "voucher".
            foreach (var method in Standard.Concat(byMethod.Keys.Except(Standard)))
            {
                Methods.Add(new TodayMethod(Label(method), Fmt.Money(byMethod.GetValueOrDefault(method))));
            }
            Ready = true;
        }
        catch (ApiException)
        {
            // Only API failures are caught here; the view can retry through the generated
            // LoadCommand.
            Failed = true;
        }
        finally
        {
            // Runs on success and on failure, so the waiting state never sticks.
            Loading = false;
        }
    }
}

/// <summary>
/// One product in the tile grid. Images arrive late and are independent, so
/// they own their own state — a tile that fills in later must not shuffle the
/// grid around it.
/// </summary>
public sealed partial class ProductTile : ObservableObject
{
    private string brand;
    public ProductTile(CatalogProduct product, string promo, string brand = "")
    {
        this.brand = brand;
        Product = product;
        Promo = promo;
        Expiry = "";
        SerialNote = "";
    }

    public CatalogProduct Product { get; }

    public string Name => Product.Name;
    public string Code => Product.Code;
    /// <summary>
    /// Brand "Acme" with code "P1" gives "Acme · P1"; with no brand, just "P1".
    /// </summary>
    public string Meta => brand.Length > 0 ? brand + " · " + Product.Code : Product.Code;

    /// <summary>
    /// When variants exist, the cheapest variant price is shown with the "from" label and the
    /// product's own price is ignored.
    /// </summary>
    public string Price => Product.Variants.Count > 0
        ? L.T("pos.from", Fmt.Money(Product.Variants.Min(v => v.Price)))
        : Fmt.Money(Product.Price);

    public string Promo { get; }
    public bool HasPromo => Promo.Length > 0;

    /// <summary>
    /// Low and Out below read 1 and 2 from this badge; any other value shows neither.
    /// </summary>
    public int Badge => CartEngine.StockBadge(Product);
    public bool Low => Badge == 1;
    public bool Out => Badge == 2;

    public string Expiry { get; set; }
    public bool ExpirySoon { get; set; }
    public bool HasExpiry => Expiry.Length > 0;
    public string SerialNote { get; set; }
    public bool HasSerialNote => SerialNote.Length > 0;

    public string Unit => Product.Unit;

    /// <summary>
    /// Untracked products show no stock line; bundles use the "available" wording instead of
    /// "stock".
    /// </summary>
    public string Stock => !Product.Stocked ? ""
        : L.T(Product.IsBundle ? "pos.available" : "pos.stock",
            Fmt.Qty(Product.Qty), Product.Unit);

    [ObservableProperty] private Bitmap? image;

    private bool requested;

    /// <summary>Called when the tile scrolls near — never for the whole catalogue at once.</summary>
    public void Load()
    {
        // The flag is set before the fetch starts, so repeated scroll calls start only one fetch,
        // and it is never cleared, so a fetch is not repeated.
        if (requested)
        {
            return;
        }
        requested = true;
        _ = Fill();
    }

    private async Task Fill()
    {
        // Setting Image raises a change notification, so only this tile redraws when its picture
        // arrives.
        Image = await ImageCache.Load(Product.ImageUrl, 360);
    }
}

/// <summary>An open table in the floor plan, with the bill waiting under it, if any.</summary>
public sealed record TableTile(PosTable Table, HeldOrder? Order,
    string Total, string Since, string Items, bool Busy)
{
    public string Name => Table.Name;
    public string Seats => L.T("pos.table.seats", Table.Seats);
    public bool Free => !Busy;
}

/// <summary>One selectable category, for the filter chip strip.</summary>
public sealed record CategoryChip(string Id, string Name, bool On);
