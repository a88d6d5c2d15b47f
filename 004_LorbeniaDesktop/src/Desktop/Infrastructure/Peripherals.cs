using System.Text.Json;
using Avalonia.Threading;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.ViewModels;
using Lorbenia.Desktop.Views;
using Lorbenia.Hardware;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>One machine's devices. Every call swallows device errors in
/// its own try: a dead printer or a busy serial port must never sink a sale
/// whose bill is already saved. Failures still surface, as toasts.</summary>
public sealed partial class Peripherals : ObservableObject
{
    public event Action<string>? Scanned;
    public CustomerScreenViewModel Screen { get; } = new();
    [ObservableProperty]
    private HardwareConfig config;
    [ObservableProperty]
    private double? lastWeight;

    private SerialScanner? scanner;
    private Scale? scale;
    private PoleDisplay? pole;
    private CustomerWindow? window;

    public Peripherals()
    {
        try
        {
            // An unset flag reads as "{}", which gives all defaults. A stored "null" deserializes
            // to null, hence the fallback.
            config = JsonSerializer.Deserialize<HardwareConfig>(Services.Settings.Flag("hardware", "{}")) ?? new();
        }
        catch (JsonException)
        {
            // Malformed saved JSON falls back to defaults instead of failing at launch.
            config = new();
        }
    }

    /// <summary>The printer with its width made effective for the paper of
    /// the branch's receipt style.</summary>
    private static PrinterConfig Sized(PrinterConfig printer)
    {
        // Built only to read the paper from the branding's receipt settings; the other fields stay
        // blank.
        var style = new ReceiptStyle(Json.Obj(Branding.Settings, "receipt"), "", "", "", "", "", "", "", null, false, "", "", "");
        return printer with { Width = PrinterConfig.Effective(printer.Width, style.Paper) };
    }

    public void Start() => Apply();

    public void Save(HardwareConfig next)
    {
        // Read before Config is replaced. It is true only when this save turns the display from
        // off to on, which lets Window show even on a single screen.
        var asked = next.Display && !Config.Display;
        Config = next;
        // Saved before devices reopen, so a port that fails to open still keeps the cashier's
        // choice.
        Services.Settings.SetFlag("hardware", JsonSerializer.Serialize(next));
        Apply(asked);
    }

    /// <summary>(Re)open devices and the customer window to match the config.</summary>
    private void Apply(bool asked = false)
    {
        // Old handles are released before new ones open, since a serial port may be reopened under
        // the same name.
        scanner?.Dispose();
        scanner = null;
        scale?.Dispose();
        scale = null;
        // No reading is current until the new scale reports.
        LastWeight = null;
        pole?.Dispose();
        pole = Config.Pole.Length > 0 ? new PoleDisplay(Config.Pole, Config.Baud) : null;
        try
        {
            if (Config.ScannerPort.Length > 0)
            {
                scanner = new SerialScanner(Config.ScannerPort, Config.Baud);
                // Port events arrive off the UI thread; posting keeps Scanned handlers and the
                // bound weight on the UI thread.
                scanner.Scanned += code => Dispatcher.UIThread.Post(() => Scanned?.Invoke(code));
                scanner.Start();
            }
            if (Config.ScalePort.Length > 0)
            {
                scale = new Scale(Config.ScalePort, Config.Baud);
                // Only a settled weight reaches the field; a moving reading
                // clears it.
                scale.Changed += reading => Dispatcher.UIThread.Post(() => LastWeight = reading.Stable
                    ? reading.Kg
                    : null);
                // When the scale goes quiet, the last weight is cleared so a stale reading is
                // never used.
                scale.Silent += () => Dispatcher.UIThread.Post(() => LastWeight = null);
                scale.Start();
            }
        }
        catch (Exception e) when (e is HardwareException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A scanner that fails to open skips the scale setup below it. Other exception types
            // are not caught here.
            Services.Toasts.Error(L.T("devices.port.failed"), e.Message);
        }
        // The window is only touched on the UI thread, after the current work finishes.
        Dispatcher.UIThread.Post(() => Window(asked));
    }

    /// <summary>The second monitor, put where the cashier chose. It only
    /// opens at Save and at launch, when the display is on — never per
    /// sale.</summary>
    private void Window(bool asked)
    {
        if (!Config.Display)
        {
            window?.Close();
            window = null;
            return;
        }
        if (window is null)
        {
            window = new CustomerWindow { DataContext = Screen };
            // Clears the field only if it still holds the window that closed, so a newer window is
            // never dropped.
            window.Closed += (sender, _) =>
            {
                if (ReferenceEquals(window, sender))
                    window = null;
            };
        }
        // With fewer than two screens a hidden window waits until the
        // display is switched on again.
        if (!asked && !window.IsVisible && window.Screens.All.Count < 2)
            return;
        window.Place(Config.Screen);
        window.Show();
        Screen.Media();
    }

    /// <summary>QRIS on the customer screen and, when there is one, the pole
    /// display.</summary>
    public void ShowQris(string text, long amount)
    {
        Screen.ShowQris(text, amount);
        if (pole is not null)
            _ = Safe(() => pole.Show("QRIS", L.T("receipt.total") + " " + Fmt.Money(amount)));
    }

    public void ShowCart(PosViewModel pos)
    {
        Screen.Show(pos);
        if (pole is null)
            return;
        var last = pos.Lines.LastOrDefault();
        // With an empty cart the pole shows the store name, or nothing.
        _ = Safe(() => pole.Show(last?.Name ?? Services.Session.Binding?.StoreName ?? "",
            L.T("receipt.total") + " " + Fmt.Money(pos.Total)));
    }

    public void ShowDone(Receipt receipt)
    {
        Screen.Done(receipt);
        if (pole is not null)
            _ = Safe(() => pole.Show(L.T("receipt.total") + " " + Fmt.Money(receipt.Total),
                L.T("receipt.change") + " " + Fmt.Money(receipt.Change)));
    }

    /// <summary>Whether a sale's receipt prints by itself.</summary>
    public bool AutoPrints => Config.Printer.Kind != "none" && Config.Printer.AutoPrint;

    /// <summary>A sale is saved when this runs. True when the receipt came out
    /// on paper, so the caller offers “print again” instead of printing twice.
    /// Drawers kick only with a printer attached and only for cash.</summary>
    public async Task<bool> AfterSale(Receipt receipt, bool cash)
    {
        if (Config.Printer.Kind == "none")
            return false;
        // The drawer kick here happens inside Print, as a first print.
        if (Config.Printer.AutoPrint)
            return await Print(receipt, true);
        if (cash && Config.Printer.DrawerKick)
            await Safe(() => new ReceiptPrinter(Sized(Config.Printer)).OpenDrawer());
        return false;
    }

    public async Task<bool> Print(Receipt receipt, bool firstPrint = false)
    {
        if (Config.Printer.Kind == "none")
        {
            Services.Toasts.Error(L.T("devices.printer.none"), "");
            return false;
        }
        var printer = Sized(Config.Printer);
        var style = await Branding.Receipt(printer.Width);
        // Matches any method containing "cash" in any case, e.g. "CASH". Reprints never kick, so
        // the drawer opens once per sale.
        var kick = firstPrint && printer.DrawerKick
            && receipt.Payments.Any(p => p.Method.Contains("cash", StringComparison.OrdinalIgnoreCase));
        // The drawer rides with the bitmap and only on the first print, the
        // same rule the text path keeps.
        var bitmap = await Design(receipt, style, printer.Width);
        // Null means the design could not lay out, so the text path prints instead.
        if (bitmap is not null)
            return await Safe(() => Bitmap(printer, bitmap, kick));
        return await Safe(() => new ReceiptPrinter(printer).Print(receipt, Fmt.Money, style, firstPrint));
    }

    /// <summary>The receipt as one bitmap. A design that cannot lay out falls
    /// back to the text path with the reason on the toast — never a blank page.</summary>
    private static async Task<ReceiptBitmap?> Design(Receipt receipt, ReceiptStyle style, int paper)
    {
        try
        {
            var logo = await Branding.LogoData(style, paper);
            return await ReceiptDesign.Render(ReceiptPayload.Build(
                receipt, style, paper, L.Language, Json.Obj(Branding.Settings, "system"),
                Services.Session.Context.Timezone, logo));
        }
        catch (ReceiptDesignException e)
        {
            Log.Write("raster", e.Message);
            // The exception's Reason selects the localized text, as "raster." + Reason.
            Services.Toasts.Show(L.T("raster.fallback"), L.T("raster." + e.Reason));
            return null;
        }
    }

    /// <summary>Encode the bitmap to ESC/POS and send it raw.</summary>
    private static Task Bitmap(PrinterConfig printer, ReceiptBitmap bitmap, bool kick) =>
        new ReceiptPrinter(printer).Raw(
            () => ReceiptRaster.ToEscPos(bitmap.Width, bitmap.Height, bitmap.Data, printer.Width, printer.Cut, kick));

    /// <summary>A sample sale for the test print.</summary>
    private static Receipt Sample()
    {
        var binding = Services.Session.Binding;
        // One item at 15000 paid with 20000 cash; the figures agree, 20000 − 15000 = 5000 change.
        return new Receipt(
            binding?.TenantName ?? "Lorbenia",
            binding?.StoreName ?? "",
            "", "",
            L.T("raster.sample.note"),
            L.T("raster.sample.title"),
            Fmt.Full(Fmt.Now),
            Services.Session.Current?.Name ?? "",
            "", "",
            new[] { new ReceiptLine(L.T("raster.sample.item"), 1, "", 15000, 15000, 0, "", null, false, null) },
            15000, 0, 0, 0, 15000, 20000, 5000,
            new[] { new ReceiptPayment("cash", 20000) },
            Services.Session.Context.Currency,
            false,
            "", "", "",
            0, 0, "",
            DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture), "");
    }

    /// <summary>A kitchen ticket and a bar ticket, on the kitchen printer or,
    /// without one, on the receipt printer. No printer at all returns false
    /// quietly — “no” is a normal answer here, not a failure to toast.</summary>
    public async Task<bool> Kitchen(IReadOnlyList<CartLine> lines, string table, string by, string note)
    {
        // With no kitchen printer, tickets go to the receipt printer.
        var printer = Config.Kitchen.Kind != "none" ? Config.Kitchen : Config.Printer;
        if (printer.Kind == "none")
            return false;
        // One time stamp shared by both tickets.
        var at = Fmt.Now.ToString("HH:mm", Fmt.Culture);
        var all = true;
        // Kitchen first (false), then bar. Only a station of exactly "bar" goes to the bar;
        // anything else, empty included, goes to the kitchen.
        foreach (var bar in new[] { false, true })
        {
            var part = lines.Where(l => (l.Station == "bar") == bar).ToList();
            if (part.Count == 0)
                continue;
            var ticket = new KitchenTicket(table, at, by,
                part.Select(l => new KitchenItem(l.Qty, l.Name, l.Note,
                    l.Chosen.Select(p => p.Name).ToList())).ToList(), note, bar);
            // A failed ticket does not stop the other one. The result is false if either fails,
            // and true when there are no lines at all.
            all &= await Safe(() => new ReceiptPrinter(Sized(printer)).Kitchen(ticket));
        }
        return all;
    }

    /// <summary>A plain report on the receipt printer.</summary>
    public async Task<bool> Report(string title, string subtitle, IReadOnlyList<ReportRow> rows)
    {
        if (Config.Printer.Kind == "none")
        {
            Services.Toasts.Error(L.T("devices.printer.none"), "");
            return false;
        }
        return await Safe(() => new ReceiptPrinter(Sized(Config.Printer)).Report(title, subtitle, rows));
    }

    /// <summary>Labels on the label printer. Without one, or with an ESC/POS
    /// one, the items print as a plain list on the receipt printer.</summary>
    public async Task<bool> Labels(IEnumerable<LabelItem> items, bool name, bool price, bool barcode)
    {
        var label = Config.Label;
        // ESC/POS label printers cannot take the rendered labels, so they fall back like no label
        // printer.
        if (label.Kind == "none" || label.Language == "escpos")
        {
            if (Config.Printer.Kind == "none")
            {
                Services.Toasts.Error(L.T("labels.printer.none"), "");
                return false;
            }
            var rows = LabelRenderer.Plain(items);
            return await Safe(() => new ReceiptPrinter(Sized(Config.Printer))
                .Report(L.T("labels.title"), "", rows));
        }
        return await Safe(() => LabelRenderer.Print(label,
            LabelRenderer.Render(label, items, name, price, barcode)));
    }

    /// <summary>A test print uses the exact code path a sale's print takes, so
    /// it proves the cable works and not just the button.</summary>
    public async Task<bool> TestPrint()
    {
        // Designed with the layout, or it proves nothing about what a sale
        // prints.
        var printer = Sized(Config.Printer);
        var bitmap = printer.Kind != "none"
            ? await Design(Sample(), await Branding.Receipt(printer.Width), printer.Width)
            : null;
        if (bitmap is not null)
            return await Safe(() => Bitmap(printer, bitmap, false));
        return await Safe(() => new ReceiptPrinter(printer).TestPrint());
    }

    public Task<bool> Drawer() => Safe(() => new ReceiptPrinter(Sized(Config.Printer)).OpenDrawer());

    /// <summary>
    /// Device work on the threadpool, off the Avalonia UI thread, so a device
    /// that stops responding cannot block it. A failure is logged and shown
    /// as a toast.
    /// </summary>
    public async Task<bool> Safe(Func<Task> work)
    {
        try
        {
            // Task.Run unwraps the returned task, so async failures are caught here too. This
            // method never throws to its caller.
            await Task.Run(work);
            return true;
        }
        catch (Exception e)
        {
            Log.Write("hardware", e.ToString());
            // Only the exception type goes to the crash report; the full text stays in the local
            // log.
            Crashes.Warn("hardware", "hardware action failed " + e.GetType().Name);
            Services.Toasts.Error(L.T("devices.failed"), e.Message);
            return false;
        }
    }
}
