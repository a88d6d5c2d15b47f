using Avalonia.Headless.XUnit;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Lorbenia.Hardware;
using Lorbenia.Tests.Chat;
using Xunit;

namespace Lorbenia.Tests.Devices;

/// <summary>The labels page as the workspace opens it, on a till signed in against the API stand-in, printing to
/// the printer stand-in.</summary>
[Collection("till")]
public class LabelsTests(PrinterStand printer) : IClassFixture<PrinterStand>
{
    /// <summary>
    /// Rows load after the page opens, so callers wait for the first rows before they read or
    /// search them.
    /// </summary>
    static async Task<LabelsViewModel> Open()
    {
        await Till.SignedIn();
        var page = new LabelsViewModel();
        await Till.Until(() => page.Rows.Count > 0);
        return page;
    }

    [AvaloniaFact]
    public async Task Items_are_searched_and_their_copies_counted()
    {
        var page = await Open();
        page.Query = "kaos";
        await Till.Until(() => page.Rows.Count == 3);
        Assert.Equal(["Kaos Polos · S", "Kaos Polos · M", "Kaos Polos · XL"], page.Rows.Select(r => r.Name));
        // Row 0 steps up twice to 2 copies. Row 1 steps up once, then down twice, and stops at 0
        // rather than -1.
        page.Rows[0].StepCommand.Execute("1");
        page.Rows[0].StepCommand.Execute("1");
        page.Rows[1].StepCommand.Execute("1");
        page.Rows[1].StepCommand.Execute("-1");
        page.Rows[1].StepCommand.Execute("-1");
        // The total counts copies across rows: 2 + 0 gives 2.
        Assert.Equal((2, 0, L.T("labels.total", 2)), (page.Rows[0].Copies, page.Rows[1].Copies, page.TotalText));
    }

    [AvaloniaFact]
    public async Task The_preview_plans_the_label_with_its_warnings_or_shows_the_list()
    {
        var page = await Open();
        // With these label settings a barcode draws both the width and height warnings, joined by
        // a newline. Turning the barcode off clears them.
        await PrinterStand.With(new HardwareConfig { Label = new LabelConfig("network", "x", "zpl", 30, 15) }, async () =>
        {
            page.Query = "8991234567895";
            await Till.Until(() => page.Rows.Count == 1);
            page.Rows[0].Copies = 2;
            var shown = Assert.Single(page.Previews);
            Assert.Equal((true, "x2"), (shown.HasPlan, shown.Copies));
            Assert.Equal(L.T("labels.warn.barcode.width") + "\n" + L.T("labels.warn.barcode.height"), shown.Warning);
            page.Barcode = false;
            Assert.False(page.Previews[0].HasWarning);
            // Saving no devices leaves no label printer, so the preview falls back to the plain
            // list.
            Services.Devices.Save(new HardwareConfig());
            page.Price = false;
            Assert.Equal((true, L.T("labels.preview.plain")), (page.Previews[0].HasPlain, page.PreviewInfo));
        });
    }

    [AvaloniaFact]
    public async Task Labels_print_in_zpl_or_tspl_and_as_a_list_without_a_label_printer()
    {
        var page = await Open();
        page.Rows.First(r => r.Code == "AIR600").Copies = 3;
        // Jobs are read by index from this count, and it moves on by one per language.
        var before = printer.Jobs();
        foreach (var (language, start) in new[] { ("zpl", "^XA"), ("tspl", "SIZE 50 mm,30 mm") })
            await PrinterStand.With(new HardwareConfig { Label = new LabelConfig("network", $"127.0.0.1:{printer.Port}", language) }, async () =>
            {
                await page.PrintCommand.ExecuteAsync(null);
                Assert.StartsWith(start, await printer.Job(before++));
            });
        // With a receipt printer but no label printer, the labels go out as a list carrying the
        // title and each code.
        await PrinterStand.With(new HardwareConfig { Printer = printer.Network }, async () =>
        {
            await page.PrintCommand.ExecuteAsync(null);
            var list = await printer.Job(before);
            Assert.Contains(L.T("labels.title"), list);
            Assert.Contains("AIR600", list);
        });
    }
}
