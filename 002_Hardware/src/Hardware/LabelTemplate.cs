namespace Lorbenia.Hardware;

/// <summary>
/// A label stock definition plus the artwork to print on it. <c>Language</c> is the wire format:
/// "zpl", "tspl" or "driver".
/// </summary>
public sealed record LabelTemplate(
    string Id,
    string Name,
    double WidthMm,
    double HeightMm,
    double GapMm = 2,
    int Columns = 1,
    int Dpi = 203,
    string Language = "zpl",
    IReadOnlyList<LabelElement>? Elements = null)
{
    public static readonly string[] Types = ["name", "price", "barcode", "qr", "text"];
    public static readonly string[] Languages = ["zpl", "tspl", "driver"];

    public static IReadOnlyList<LabelTemplate> Presets { get; } =
    [
        Preset("50x30", 50, 30, 1), Preset("33x15", 33, 15, 3),
        Preset("58x40", 58, 40, 1), Preset("40x30", 40, 30, 1),
    ];

    public IReadOnlyList<LabelElement> Items => Elements ?? [];

    /// <summary>Width of one printed row, columns and their gaps included.</summary>
    public double RowWidthMm => WidthMm * Columns + GapMm * (Columns - 1);

    /// <summary>The classic retail layout scaled to the stock: name, price, then the barcode under them.</summary>
    public static LabelTemplate Preset(string id, double w, double h, int columns)
    {
        var m = Math.Round(Math.Max(1, w * 0.04), 1);
        var iw = Math.Round(w - 2 * m, 1);
        return new LabelTemplate(id, id.Replace("x", " x ") + " mm", w, h, 2, columns, 203, "zpl",
        [
            new("name", m, Math.Round(h * 0.05, 1), iw, Math.Round(h * 0.30, 1), Size: Math.Round(Math.Max(1.6, h * 0.10), 1)),
            new("price", m, Math.Round(h * 0.37, 1), iw, Math.Round(h * 0.17, 1), Size: Math.Round(Math.Max(2, h * 0.12), 1)),
            new("barcode", m, Math.Round(h * 0.56, 1), iw, Math.Round(h * 0.38, 1), Size: 3),
        ]);
    }

    /// <summary>Clamp everything to a printable range and known tokens.</summary>
    public LabelTemplate Normalize()
    {
        // Round to the designer's 0.1mm grid.
        double mm(double v, double lo, double hi) =>
            double.IsFinite(v) ? Math.Clamp(Math.Round(v, 1), lo, hi) : lo;
        static string str(string? s, int n) => (s ?? "").Trim().Length <= n ? (s ?? "").Trim() : (s ?? "").Trim()[..n];
        var w = mm(WidthMm, 10, 200);
        var h = mm(HeightMm, 8, 300);
        return this with
        {
            Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N")[..8] : new(Id.Where(char.IsLetterOrDigit).Take(32).ToArray()),
            Name = str(Name, 40),
            WidthMm = w,
            HeightMm = h,
            GapMm = mm(GapMm, 0, 20),
            Columns = Math.Clamp(Columns, 1, 3),
            Dpi = Dpi is 300 or 600 ? Dpi : 203,
            Language = Languages.Contains(Language) ? Language : "zpl",
            Elements = Items.Where(e => Types.Contains(e.Type)).Take(24).Select(e => e with
            {
                X = mm(e.X, 0, w), Y = mm(e.Y, 0, h),
                W = mm(e.W, 1, w), H = mm(e.H, 1, h),
                Size = mm(e.Size, 1, 20),
                Text = str(e.Text, 80), Align = e.Align is "center" or "right" ? e.Align : "left",
                Format = e.Format == "ean13" ? "ean13" : "code128",
            }).ToList(),
        };
    }
}

/// <summary>One piece of a label template, in millimetres from the label's top left. <c>Type</c> is one of
/// <see cref="LabelTemplate.Types"/>; <c>Size</c> is the text height, <c>Format</c> the barcode symbology.</summary>
public sealed record LabelElement(
    string Type,
    double X,
    double Y,
    double W,
    double H,
    double Size = 3,
    string Text = "",
    string Align = "left",
    string Format = "code128");
