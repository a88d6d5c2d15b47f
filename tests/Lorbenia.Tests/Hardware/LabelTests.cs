using System.Text;
using Lorbenia.Hardware;
using Xunit;

namespace Lorbenia.Tests.Hardware;

public class LabelTests
{
    static readonly LabelItem Tea = new("Teh Botol", "ABC123", "Rp5.000", 2);

    [Fact]
    public void LabelsRenderToZplAndTspl()
    {
        var zpl = Encoding.ASCII.GetString(LabelRenderer.Render(new LabelConfig("network", "p", "zpl"), [Tea]));
        // Quantity 2 becomes ^PQ2 here and the second argument of TSPL's PRINT 1,2 below.
        Assert.Equal("^XA^CI28^PW400^LL240^LH0,0^FO12,12^A0N,24,24^FB376,2,0,L^FDTeh Botol^FS^FO12,66^A0N,32,32^FDRp5.000^FS"
            + "^FO12,106^BY2^BCN,100,Y,N,N^FDABC123^FS^PQ2^XZ\n", zpl);

        var tspl = Encoding.ASCII.GetString(LabelRenderer.Render(new LabelConfig("network", "p", "tspl"), [Tea], price: false));
        Assert.Equal("SIZE 50 mm,30 mm\r\nGAP 2 mm,0 mm\r\nDIRECTION 1\r\nCLS\r\nTEXT 10,10,\"2\",0,1,1,\"Teh Botol\"\r\n"
            + "BARCODE 10,40,\"128\",170,1,0,2,2,\"ABC123\"\r\nPRINT 1,2\r\n", tspl);
    }

    [Fact]
    public void TemplatesWarnOfCodesThatAreNoEan13()
    {
        var t = LabelTemplate.Presets[0] with { Elements = [new LabelElement("barcode", 2, 16, 46, 12, Format: "ean13")] };
        // The 13-digit code ends in 0, not its EAN-13 check digit 1, so it is warned about. The
        // 12-digit code goes to ^BE, which adds the check digit itself.
        var output = LabelDesign.Render(t, [new LabelItem("Gula", "8991234567890", "Rp1"), new LabelItem("Garam", "899123456789", "Rp2")]);
        Assert.Equal(["ean13:8991234567890"], output.Warnings);
        Assert.Contains("^BEN,74,Y,N^FD899123456789^FS", Encoding.ASCII.GetString(output.Data));
    }

    [Fact]
    public void PlanWarnsWhenTheBarcodeDoesNotFit()
    {
        var fits = LabelPlan.Layout(new LabelConfig(), Tea, true, true, true);
        Assert.Empty(fits.Warnings);
        Assert.Equal((12, 106, 100), (fits.Bars!.X, fits.Bars.Y, fits.Bars.Height));
        // Code 128: six data symbols plus start, check and stop are 9 symbols of 11 modules each.
        // The stop adds a two-module bar, so 101 in all.
        Assert.Equal(11 * (6 + 3) + 2, fits.Bars.Modules.Length);
        Assert.Equal(["Teh Botol", "Rp5.000"], fits.Texts.Select(t => t.Text));

        // A 16-digit code on a 30×15 mm label is both too wide and too tall. The warnings come in
        // this order.
        var small = LabelPlan.Layout(new LabelConfig(WidthMm: 30, HeightMm: 15), Tea with { Code = "8991234567890123" }, true, true, true);
        Assert.Equal(["barcode.width", "barcode.height"], small.Warnings);
        // With the first two flags off, the six-character code fits the same small label.
        Assert.Empty(LabelPlan.Layout(new LabelConfig(WidthMm: 30, HeightMm: 15), Tea, false, false, true).Warnings);
    }
}
