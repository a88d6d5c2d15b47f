/*
 * Two sheet view models edit cart lines and hand the results to the point-of-sale view model.
 * WeighSheet gets a quantity for a weighed product in one of two ways: from the scale's latest
 * reading, or from text the cashier types. It then either updates the line it replaces or
 * continues adding a new line. Its constructor subscribes to Devices.PropertyChanged, so Detach
 * must be called when the sheet closes. LineSheet copies a line into editable fields, checks them
 * on Save, and passes a repacked copy to pos.Update together with the original key.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// Untuk barang yang ditimbang. Kasir mengetik beratnya atau menderek timbangan — berat dari
/// timbangan yang bisa salah tidak pernah masuk diam-diam, selalu lewat konfirmasi.
/// </summary>
public sealed partial class WeighSheet : ObservableObject
{
    private readonly PosViewModel pos;
    private readonly CatalogProduct product;
    private readonly CatalogVariant? variant;
    private readonly CatalogBatch? batch;
    private readonly string note;
    private readonly PackUnit? pack;
    /// <summary>
    /// Only the second constructor sets this field; when it is non-null, Commit updates that line
    /// instead of adding a new one.
    /// </summary>
    private readonly CartLine? replacing;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Reading), nameof(CanTake))]
    private double? live;

    public string Title => product.Name;
    public string UnitText => L.T("pos.weigh.unit", Weighing.UnitLabel(product.Unit));
    public string Reading => Live is double kg ? L.T("devices.scale.reading", kg.ToString("0.000", Fmt.Culture))
        : L.T("devices.scale.idle");
    /// <summary>
    /// Only a positive reading enables Take; a null or zero weight disables it.
    /// </summary>
    public bool CanTake => Live is > 0;

    [ObservableProperty] private string qty = "";
    [ObservableProperty] private string error = "";

    public WeighSheet(PosViewModel pos, CatalogProduct product, CatalogVariant? variant,
        CatalogBatch? batch, string note, PackUnit? pack)
    {
        this.pos = pos;
        this.product = product;
        this.variant = variant;
        this.batch = batch;
        this.note = note;
        this.pack = pack;
        // Setting the field seeds the sheet with the last known weight without raising a change
        // notification during construction.
        live = Devices.LastWeight;
        Devices.PropertyChanged += OnDevice;
    }

    /// <summary>Mengganti berat satu baris.</summary>
    public WeighSheet(PosViewModel pos, CatalogProduct product, CartLine replacing)
        : this(pos, product, null, null, "", null)
    {
        this.replacing = replacing;
    }

    /// <summary>
    /// Without this call, the shared Devices object keeps a reference to the sheet and keeps
    /// setting Live.
    /// </summary>
    public void Detach() => Devices.PropertyChanged -= OnDevice;

    private void Commit(double q)
    {
        // The with copy keeps everything else on the line and swaps only Qty.
        if (replacing is { } line) pos.Update(line with { Qty = q });
        else pos.Continue(product, variant, batch, note, q, pack, weighed: true);
    }

    private void OnDevice(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Devices.LastWeight)) Live = Devices.LastWeight;
    }

    [RelayCommand]
    private void Take()
    {
        // The check is repeated here, so Commit never receives a null or non-positive scale
        // reading.
        if (Live is not { } kg || kg <= 0) return;
        // The kilogram reading goes through Weighing.Qty with the product's unit before it is
        // committed.
        Commit(Weighing.Qty(kg, product.Unit));
    }

    [RelayCommand]
    private void AddManual()
    {
        // Unparseable, zero or negative input sets Error and commits nothing.
        if (CartEngine.ParseQty(Qty) is not { } q || q <= 0)
        {
            Error = L.T("pos.err.qty");
            return;
        }
        // Typed quantities keep three decimals; for example, 1.23456 is committed as 1.235.
        Commit(Math.Round(q, 3, MidpointRounding.AwayFromZero));
    }
}

/// <summary>Mengubah satu baris: jumlah, satuan, catatan, harga grosir.</summary>
public sealed partial class LineSheet : ObservableObject
{
    private readonly PosViewModel pos;
    private readonly CartLine line;
    private readonly IReadOnlyList<PackUnit> packs;
    /// <summary>
    /// An empty id means the line's base unit; any other value is the id of one of packs. PickUnit
    /// changes it and Save reads it.
    /// </summary>
    private string unitId;

    public string Title => line.Name;
    public bool HasWholesale => line.WholesalePrice > 0;
    public string Retail => L.T("pos.retail", Fmt.Money(line.Price));
    public string WholesalePrice => L.T("pos.wholesale.price", Fmt.Money(line.WholesalePrice));
    public bool HasUnits => packs.Count > 0;

    [ObservableProperty] private string qty;
    [ObservableProperty] private string discount;
    [ObservableProperty] private string note;
    [ObservableProperty] private bool wholesale;
    [ObservableProperty] private string error = "";
    [ObservableProperty] private IReadOnlyList<UnitChoice> choices = [];

    public bool Serialized => line.HasSerial;
    public bool QtyFree => !line.HasSerial;
    public bool CanDiscount => pos.CanDiscount;
    public string SerialList => line.HasSerial
        ? L.T("pos.serial.line", string.Join(", ", line.Serials)) : "";

    public LineSheet(PosViewModel pos, CartLine line)
    {
        this.pos = pos;
        this.line = line;
        // With no catalog, packs is empty, so HasUnits is false and only the base-unit choice
        // appears.
        packs = pos.Catalog?.UnitsOf(line.ProductId, line.VariantId) ?? [];
        unitId = line.UnitId;
        Choices = Pick();
        // Up to three decimals in invariant culture: 2.5 shows as "2.5" and 3 shows as "3".
        qty = line.Qty.ToString("0.###", CultureInfo.InvariantCulture);
        // The stored discount is divided by 100 for display, so 1500 is shown as 15; a zero
        // discount leaves the field empty.
        discount = line.Discount > 0 ? Settings.Number(line.Discount / 100m) : "";
        note = line.Note;
        wholesale = line.Wholesale;
    }

    /// <summary>
    /// The base unit comes first with an empty id and is selected when unitId is empty; each pack
    /// follows, selected when its id matches.
    /// </summary>
    private IReadOnlyList<UnitChoice> Pick() =>
    [
        new("", line.Unit, unitId.Length == 0),
        ..packs.Select(u => new UnitChoice(u.Id, u.Name, u.Id == unitId))
    ];

    [RelayCommand] private void PickUnit(string id) { unitId = id; Choices = Pick(); }
    /// <summary>
    /// Only the string equal to true.ToString() turns wholesale on; any other value turns it off.
    /// </summary>
    [RelayCommand] private void UseWholesale(string value) => Wholesale = value == true.ToString();
    [RelayCommand] private void Weigh()
    {
        if (Devices.LastWeight is { } kg)
            Qty = Weighing.Qty(kg, line.Unit).ToString("0.###", CultureInfo.InvariantCulture);
        else Error = L.T("pos.scale.none");
    }

    [RelayCommand]
    private void Save()
    {
        // Serialized lines keep their quantity. For other lines zero is accepted here, unlike in
        // WeighSheet.
        double q = line.Qty;
        if (!line.HasSerial)
        {
            if (CartEngine.ParseQty(Qty) is not { } n || n < 0)
            {
                Error = L.T("pos.err.qty");
                return;
            }
            q = n;
        }
        long disc = 0;
        // The discount is parsed only when discounting is allowed and the text is not blank;
        // otherwise the saved discount is 0.
        if (CanDiscount && Discount.Trim().Length > 0)
        {
            try { disc = Settings.ParseMinor(Discount); }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                Error = L.T("pos.err.amount");
                return;
            }
        }
        // Repack receives the chosen pack, or null for the base unit, and the edited fields then
        // override its result.
        pos.Update(Packing.Repack(line, packs.FirstOrDefault(u => u.Id == unitId)) with
        {
            Qty = q,
            Discount = disc,
            Note = Note.Trim(),
            Wholesale = Wholesale
        }, line.Key);
    }

    [RelayCommand] private void ChangeSerials() => pos.EditSerials(line);
    /// <summary>
    /// Delete goes through Update with quantity 0, so whatever Update does with a zero quantity
    /// applies here.
    /// </summary>
    [RelayCommand] private void Delete() => pos.Update(line with { Qty = 0 });
}
