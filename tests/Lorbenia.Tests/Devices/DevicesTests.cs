using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Shell;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Lorbenia.Hardware;
using Lorbenia.Tests.Chat;
using Xunit;

namespace Lorbenia.Tests.Devices;

/// <summary>The devices page as the workspace opens it, on a till signed in against the API stand-in, with the
/// printer stand-in and the serial stand-ins on socat pseudo-terminals.</summary>
[Collection("till")]
public class DevicesTests(PrinterStand printer) : IClassFixture<PrinterStand>
{
    [AvaloniaFact]
    public async Task Printers_paper_and_options_are_saved_and_shown_again()
    {
        await Till.SignedIn();
        using var page = new DevicesViewModel();
        page.Kind = "network";
        // Surrounding spaces in the host are trimmed on save.
        page.Host = $" 127.0.0.1:{printer.Port} ";
        page.Width = "58";
        page.Cut = false;
        page.LabelLanguage = "TSPL";
        page.LabelWidth = "40";
        await PrinterStand.With(new HardwareConfig(), () =>
        {
            page.SaveCommand.Execute(null);
            // A second view model shows what the first one saved.
            using var again = new DevicesViewModel();
            Assert.Equal(("network", $"127.0.0.1:{printer.Port}", "58", false, "TSPL", "40"),
                (again.Kind, again.Host, again.Width, again.Cut, again.LabelLanguage, again.LabelWidth));
            // The width is stored in the hardware setting as a number, not as text.
            Assert.Contains("\"Width\":58", Services.Settings.Flag("hardware", ""));
            // Printers the page did not set stay none.
            Assert.Equal(("none", "none"), (Services.Devices.Config.Kitchen.Kind, Services.Devices.Config.Label.Kind));
            return Task.CompletedTask;
        });
    }

    [AvaloniaFact]
    public async Task A_test_page_and_the_drawer_kick_reach_the_receipt_printer()
    {
        await Till.SignedIn();
        using var page = new DevicesViewModel { Kind = "network" };
        page.Host = $"127.0.0.1:{printer.Port}";
        await PrinterStand.With(new HardwareConfig(), async () =>
        {
            // Jobs already printed are counted first, so the test reads only its own.
            var before = printer.Jobs();
            await page.TestCommand.ExecuteAsync(null);
            Assert.Contains(L.T("receipt.test.title"), await printer.Job(before));
            await page.DrawerCommand.ExecuteAsync(null);
            // ESC p is the ESC/POS drawer-kick command, sent as the next job.
            Assert.Contains("\x1Bp", await printer.Job(before + 1));
        });
    }

    [AvaloniaFact]
    public async Task Scale_serial_scanner_and_pole_display_answer_on_their_ports()
    {
        await Till.SignedIn();
        using var scale = new SerialStand("scale", "1.250");
        using var scanner = new SerialStand("scanner", "8991234567895");
        var shown = Path.GetTempFileName();
        using var pole = new SerialStand("pole", shown);
        using var page = new DevicesViewModel { Scale = scale.Port, Scanner = scanner.Port, Pole = pole.Port, Display = true };
        await PrinterStand.With(new HardwareConfig(), async () =>
        {
            page.SaveCommand.Execute(null);
            // The scale's 1.250 is shown to three decimals in the app's culture.
            await Till.Until(() => page.Weight == L.T("devices.scale.reading", 1.25.ToString("0.000", Fmt.Culture)));
            await Till.Until(() => page.LastScan == "8991234567895" && page.ProbeSource == L.T("devices.probe.serial"));
            Services.Devices.ShowQris("qris", 1500000);
            await Till.Until(() => File.ReadAllText(shown).StartsWith("QRIS\n"));
        });
    }

    [AvaloniaFact]
    public async Task The_probe_tells_a_keyboard_wedge_scan_and_clears()
    {
        await Till.SignedIn();
        using var page = new DevicesViewModel();
        Assert.Equal(L.T("devices.probe.idle"), page.ProbeVerdict);
        // Characters typed one by one and then Enter, as a keyboard-wedge scanner sends them.
        foreach (var c in "4006381333931") page.ProbeText(c.ToString());
        page.ProbeEnter();
        Assert.Equal(("4006381333931", L.T("devices.probe.verdict.scanner"), L.T("devices.probe.keyboard")),
            (page.ProbeCode, page.ProbeVerdict, page.ProbeSource));
        page.ProbeResetCommand.Execute(null);
        Assert.Equal("", page.ProbeCode);
    }

    [AvaloniaFact]
    public async Task Diagnostics_reach_the_server_count_the_queue_and_name_the_log_folder()
    {
        await Till.SignedIn();
        using var page = new DevicesViewModel();
        await page.DiagnoseCommand.ExecuteAsync(null);
        // Only the text before the parenthesis is fixed, so only that part is compared.
        Assert.StartsWith(L.T("devices.diag.ok", "").Split('(')[0], page.Ping);
        using var db = LocalDb.Open(Services.Session.Binding!);
        Assert.Equal(L.T("devices.diag.queued", db.Pending, db.Failed), page.Queue);
        page.LogsCommand.Execute(null);
        await Till.Until(() => Services.Toasts.Items.Any(t => t.Body == Log.Folder));
    }

    [AvaloniaFact]
    public async Task A_refused_sale_is_listed_retried_and_discarded()
    {
        await Till.SignedIn();
        using (var db = LocalDb.Open(Services.Session.Binding!))
        {
            db.Enqueue("devices-refused", new JsonObject { ["client_ref"] = "devices-refused", ["no_ref"] = "K1-REFUSED", ["paid"] = 1000 });
            // The drain leaves this sale among the failed ones for the page to list.
            await new Outbox(Services.Api, db).Drain();
        }
        using var page = new DevicesViewModel();
        var row = Assert.Single(page.Failed!.Rows, r => r.Ref == "K1-REFUSED");
        await page.Failed.RetryCommand.ExecuteAsync(row);
        // The retry is refused again, so the row stays.
        row = Assert.Single(page.Failed.Rows, r => r.Ref == "K1-REFUSED");   // refused again
        page.Failed.DiscardCommand.Execute(row);
        Assert.DoesNotContain(page.Failed.Rows, r => r.Ref == "K1-REFUSED");
    }

    [AvaloniaFact]
    public async Task Typed_numbers_that_are_no_numbers_save_as_the_defaults_and_a_broken_setting_reads_as_no_devices()
    {
        await Till.SignedIn();
        using var page = new DevicesViewModel { Kind = "serial", Port = "/dev/ttyS9", Baud = "fast", Width = "wide" };
        page.LabelWidth = "x";
        page.LabelHeight = "";
        await PrinterStand.With(new HardwareConfig(), () =>
        {
            page.SaveCommand.Execute(null);
            var saved = Services.Devices.Config;
            // Text that is no number saves as 9600 baud and a width of 0.
            Assert.Equal((9600, 9600, 0, "/dev/ttyS9"), (saved.Baud, saved.Printer.Baud, saved.Printer.Width, saved.Printer.Target));
            // The label size falls back to 50 × 30 when the typed values are not numbers.
            Assert.Equal((50, 30), (saved.Label.WidthMm, saved.Label.HeightMm));
            Services.Settings.SetFlag("hardware", "{not json");
            // A hardware setting that is not valid JSON reads as the default configuration.
            Assert.Equal(new HardwareConfig().Printer, new Peripherals().Config.Printer);
            return Task.CompletedTask;
        });
    }
}
