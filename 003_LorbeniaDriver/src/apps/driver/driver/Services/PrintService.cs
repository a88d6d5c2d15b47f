using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorbenia.Driver.Agent;
using Lorbenia.Hardware;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;

namespace Lorbenia.Driver.Services;

/// <summary>Routes each print job through the driver's queue to the printer configured for its
/// function, and keeps the last known printer state per function (ready, offline, paper out)
/// for the panel.</summary>
public sealed class PrintService : IJobSink
{
    /// <summary>
    /// Applies to receipt lines and to kitchen ticket items alike.
    /// </summary>
    public const int MaxLines = 500;
    public const int MaxLabels = 500;

    private readonly Settings settings;
    private readonly ServerLink link;
    private readonly Func<GdiJob, string, Task> gdi;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> gates = [];
    private readonly ConcurrentDictionary<string, PrinterState> states = [];
    /// <summary>Decoded logos by URL and paper width — shared by every printer of that width, so a
    /// terminal with three printers fetches once instead of three times. Absent until fetched.</summary>
    private readonly ConcurrentDictionary<string, ReceiptLogo> logos = [];

    public PrintService(Settings settings, ServerLink link, Func<GdiJob, string, Task> gdi,
        Func<DateTime>? clock = null)
    {
        this.settings = settings;
        this.link = link;
        this.gdi = gdi;
        // The queue calls back into Send for each job it delivers.
        Queue = new JobQueue(this, clock);
    }

    public JobQueue Queue { get; }
    public event Action? StatesChanged;
    /// <summary>Fetches a receipt's header logo from its URL for a given dot width. Results are
    /// cached per URL and paper width.</summary>
    public Func<string, int, Task<ReceiptLogo>>? Logo { get; set; }

    /// <summary>Last checked state per function, for the UI and link check-in.</summary>
    public IReadOnlyDictionary<string, PrinterState> States => states;

    /// <summary>Why every job is blocked while the driver is unpaired/rejected/inactive.</summary>
    public string? Blocked() => link.State switch
    {
        LinkState.Unpaired => "not_paired",
        LinkState.Rejected => "rejected",
        LinkState.Inactive => "plugin_inactive",
        _ => null,
    };

    /// <summary>Refresh per-function printer states. Never goes through the job queue, so it
    /// cannot stall printing.</summary>
    public async Task Refresh(CancellationToken ct = default)
    {
        var changed = false;
        foreach (var function in Settings.Functions)
        {
            var state = await PrinterProbe.Check(settings.Printer(function),
                otherJobProgressed: function != "label", ct);
            if (!states.TryGetValue(function, out var previous) || previous != state)
            {
                states[function] = state;
                changed = true;
            }
        }
        // Raised once after all functions are probed, not once per changed function.
        if (changed)
        {
            StatesChanged?.Invoke();
        }
    }

    public async Task Send(Job job, CancellationToken ct)
    {
        var config = settings.Printer(job.Function);
        if (PrinterConfig.Transport(config) is null)
        {
            // A permanent failure is never retried, so an unconfigured function fails the job
            // outright.
            throw new PermanentFailure("not_configured");
        }
        // GDI jobs skip the state probe below and go straight to the Windows printer. That is only
        // possible for a spooler config.
        if (job.Kind == "gdi")
        {
            if (config.Kind != "spooler")
            {
                throw new PermanentFailure("driver_needs_windows_printer");
            }
            // Label serializes this payload with the same Store.Json options, so the round trip
            // depends on both sides keeping those options.
            await gdi(JsonSerializer.Deserialize<GdiJob>(job.Data, Store.Json)!, config.Target);
            return;
        }
        // Byte jobs watch printer state: a print that hits offline/paper-out fails with a hardware
        // error instead of a permanent one, so it can complete once that state clears.
        var state = await PrinterProbe.Check(config, otherJobProgressed: job.Function != "label", ct);
        // The state is stored and StatesChanged raised only when it differs from the last one, so
        // an unchanged probe does not redraw the panel.
        if (states.TryGetValue(job.Function, out var previous) == false || previous != state)
        {
            states[job.Function] = state;
            StatesChanged?.Invoke();
        }
        if (state == PrinterState.Offline)
        {
            throw new HardwareException("printer_offline");
        }
        if (state == PrinterState.PaperOut)
        {
            throw new HardwareException("paper_out");
        }
        await Transmit(config, job.Data, ct);
    }

    /// <summary>One job per printer path at a time, driver-wide: a spooler printer is the same
    /// physical printer whichever function configured it, so the gate is keyed by destination,
    /// not function. Jobs for separate printers still print in parallel.</summary>
    public async Task Transmit(PrinterConfig config, byte[] data, CancellationToken ct)
    {
        var transport = PrinterConfig.Transport(config) ?? throw new PermanentFailure("not_configured");
        // Keyed by kind and target, e.g. "spooler|X". The same target under two kinds gets two
        // gates. Gates are never removed, so there is one per destination ever used.
        var gate = gates.GetOrAdd($"{config.Kind}|{config.Target}", _ => new SemaphoreSlim(1));
        // The wait stays outside the try, so a cancelled wait never releases a slot it does not
        // hold. Releasing it anyway would let two jobs reach the same printer at once.
        await gate.WaitAsync(ct);
        try
        {
            await transport.Send(data, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<PrintResult> Receipt(ReceiptRequest request, CancellationToken ct = default)
    {
        if (Gate("receipt") is { } blocked)
        {
            return blocked;
        }
        var wire = request.Receipt;
        // Null Lines passes this check and prints a receipt with no item lines, since Map treats
        // null as empty.
        if (wire is null || wire.Lines?.Count > MaxLines)
        {
            return Fail("invalid");
        }
        var config = settings.Printer("receipt");
        // Out-of-range counts are pulled in: 0 or -3 prints one copy, 9 prints five.
        var copies = Math.Clamp(request.Copies, 1, 5);
        var style = await Style(request.Style, config.Width);
        var width = PaperFor(config);
        var receipt = Map(wire);
        var money = settings.Config.Money;
        // Every copy is rendered and cut, but only the first kicks the drawer.
        var bytes = L.In<byte[]>(request.Locale, () => [.. Enumerable.Range(0, copies)
            .SelectMany(i => ReceiptRenderer.Render(receipt, style,
                width, money.Format, config.Cut, i == 0 && request.Drawer && config.DrawerKick))]);
        return await Submit(request.Id, "receipt", "raw", bytes);
    }

    public async Task<PrintResult> Kitchen(KitchenRequest request, CancellationToken ct = default)
    {
        // Any station other than "bar", including null, prints on the kitchen printer.
        var function = request.Station == "bar" ? "bar" : "kitchen";
        if (Gate(function) is { } blocked)
        {
            return blocked;
        }
        var wire = request.Ticket;
        // Null Items passes and maps to an empty ticket.
        if (wire is null || wire.Items?.Count > MaxLines)
        {
            return Fail("invalid");
        }
        var config = settings.Printer(function);
        var mapped = new KitchenTicket(wire.Table, wire.At, wire.By,
            [.. (wire.Items ?? []).Select(i => new KitchenItem(i.Qty, i.Name, i.Detail, i.Mods))],
            wire.Note);
        var data = L.In(request.Locale, () => ReceiptRenderer.Kitchen(mapped, PaperFor(config), config.Cut));
        return await Submit(request.Id, function, "raw", data);
    }

    public async Task<PrintResult> Label(LabelRequest request, CancellationToken ct = default)
    {
        if (Gate("label") is { } blocked)
        {
            return blocked;
        }
        var wire = request.Items;
        // Unlike receipts, a label request must carry at least one item.
        if (wire is null || wire.Count == 0 || wire.Count > MaxLabels)
        {
            return Fail("invalid");
        }
        var money = settings.Config.Money;
        var template = settings.Template(request.Template).Normalize();
        var items = wire.Select(i => new LabelItem(i.Name, i.Code, money.Format(i.Price),
            Math.Clamp(i.Copies, 0, 999))).ToList();
        if (template.Language != "driver")
        {
            var output = LabelDesign.Render(template, items);
            return await Submit(request.Id, "label", "raw", output.Data, output.Warnings);
        }
        // GDI path: every barcode value is validated for the template's symbology BEFORE the job is
        // accepted, so malformed data is reported now rather than surfacing mid-print.
        var warnings = new List<string>();
        // Runs once per barcode element per item. Two barcodes and 500 items make 1000 checks.
        // Problems are collected as warnings and do not stop the job.
        foreach (var barcode in template.Items.Where(e => e.Type == "barcode"))
        {
            foreach (var item in items)
            {
                LabelDesign.BarcodeValue(barcode, item.Code, warnings);
            }
        }
        var job = new GdiJob(template, items);
        return await Submit(request.Id, "label", "gdi", JsonSerializer.SerializeToUtf8Bytes(job, Store.Json), warnings);
    }

    /// <summary>Kick the cash drawer through the receipt printer.</summary>
    public async Task<PrintResult> Drawer(CancellationToken ct = default)
    {
        if (Gate("receipt") is { } blocked)
        {
            return blocked;
        }
        // The kick goes directly to the printer, not through the queue. It returns a result at
        // once instead of waiting up to 4 seconds.
        return await Direct(settings.Printer("receipt"), ReceiptRenderer.Kick(), ct);
    }

    /// <summary>Print a test receipt or a sample label straight to the printer, bypassing the queue.</summary>
    public async Task<PrintResult> Test(string function, CancellationToken ct = default)
    {
        var config = settings.Printer(function);
        if (PrinterConfig.Transport(config) is null)
        {
            return Fail("not_configured");
        }
        if (function == "label")
        {
            // The built-in default design, not the saved one, but through the same pipeline real
            // labels take, so a driver-language template tests the GDI path too.
            var template = settings.Template(null).Normalize();
            var sample = new[] { new LabelItem("Lorbenia", "899999900001",
                settings.Config.Money.Format(1_500_000), 1) };
            if (template.Language != "driver")
            {
                var output = LabelDesign.Render(template, sample);
                // A test result carries no job id because nothing is queued.
                return await Direct(config, output.Data, ct);
            }
            try
            {
                await gdi(new GdiJob(template, sample), config.Target);
                return new PrintResult("", "printed", "");
            }
            catch (Exception ex) when (ex is HardwareException or InvalidOperationException
                or System.ComponentModel.Win32Exception or PermanentFailure)
            {
                Log.Write("print", $"label test: {ex.Message}");
                return Fail(ex.Message);
            }
        }
        return await Direct(config, ReceiptRenderer.Test(PaperFor(config), config.Target), ct);
    }

    /// <summary>The agent's one print route, handed to the typed request of its kind.</summary>
    public Task<PrintResult> Submit(WirePrintRequest request, string origin, CancellationToken ct = default)
    {
        Log.Write("print", $"{request.Kind} {request.Id} for {origin}");
        return request.Kind switch
        {
            "receipt" when request.Receipt is { } r => Receipt(r with { Id = r.Id ?? request.Id }, ct),
            "kitchen" when request.Kitchen is { } k => Kitchen(k with { Id = k.Id ?? request.Id }, ct),
            "label" when request.Label is { } l => Label(l with { Id = l.Id ?? request.Id }, ct),
            "drawer" => Drawer(ct),
            "test" => Test(request.Function, ct),
            _ => Task.FromResult(Fail("invalid")),
        };
    }

    /// <summary>The queue as the agent lists it, without the documents.</summary>
    public Task<IReadOnlyList<object>> Jobs(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<object>>(
        [.. Queue.All.Select(j => new { j.Id, j.Function, j.Kind, j.State, j.Reason, j.Attempts, j.Created, j.Done, j.Warnings })]);

    /// <summary>Maps a wire receipt onto the renderer's receipt model.</summary>
    public static Receipt Map(WireReceipt w)
    {
        // With no payment list, a single payment is built from Method and Paid.
        var payments = (w.Payments is { Count: > 0 }
                ? w.Payments
                : new[] { new WirePayment(w.Method, w.Paid) })
            .Select(p => new ReceiptPayment(p.Method, p.Amount)).ToList();
        var lines = (w.Lines ?? []).Select(l => new ReceiptLine(l.Name, l.Qty, l.Unit, l.Price,
            l.Total, l.Discount, l.Note, l.Modifiers?.Select(m => new ReceiptMod(m.Name, m.Price)).ToList(),
            l.Packed)).ToList();
        // A pre-branch sender leaves Business empty: its store stays the main line.
        var hasMain = w.Business.Length > 0;
        return new Receipt(hasMain ? w.Business : w.Store,
            hasMain ? w.Store : "", w.Address, w.Phone, w.Footer, w.NoRef, w.At, w.Cashier,
            w.Customer, w.Table, lines, w.Subtotal, w.Discount, w.Tax, w.Shipping, w.Total,
            w.Paid, w.Change, payments, "", w.Offline,
            "", w.OrderType, w.SaleId, w.Service, w.Rounding, w.ServiceLabel);
    }

    // The paper width for a printer: its own configured width, or the tenant's paper.
    private int PaperFor(PrinterConfig config) => PrinterConfig.Effective(config.Width, settings.Config.TenantPaper);

    /// <summary>The receipt style built from the tenant's fields with the shop details and logo
    /// overlaid. The logo is fetched only for https URLs and is cached.</summary>
    private async Task<ReceiptStyle> Style(WireStyle? style, int width)
    {
        if (style is null)
        {
            return ReceiptStyle.Default;
        }
        var fields = style.Fields ?? new JsonObject();
        var draft = new ReceiptStyle(fields, "", "", "", "", "", "", "");
        // Remember the tenant's paper so later jobs use it.
        if (draft.Paper > 0 && draft.Paper != settings.Config.TenantPaper)
        {
            settings.Update(config => config.TenantPaper = draft.Paper);
        }
        // The printer's own width, otherwise the paper named by this style.
        var paper = PrinterConfig.Effective(width, draft.Paper);
        ReceiptLogo? logo = null;
        // A logo is fetched only when the paper has room for one, the URL is https, and a fetcher
        // is set. Otherwise the receipt prints without one.
        if (draft.On("h_logo") && EscPos.LogoDots(paper) > 0
            && style.LogoUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && Logo is { } fetch)
        {
            var key = $"{style.LogoUrl}|{paper}";
            if (!logos.TryGetValue(key, out logo))
            {
                logo = await fetch(style.LogoUrl, EscPos.LogoDots(paper));
                // One tenant holds a handful of logos; a bound keeps the cache small anyway.
                if (logos.Count > 8)
                {
                    logos.Clear();
                }
                // A null logo is not cached, so the next receipt tries the fetch again.
                if (logo is not null)
                {
                    logos[key] = logo;
                }
            }
        }
        return draft with
        {
            Address = style.Address, City = style.City, Country = style.Country,
            Phone = style.Phone, Email = style.Email, TaxName = style.TaxName, Url = style.Url,
            Logo = logo, Watermark = style.Watermark,
        };
    }

    private PrintResult? Gate(string function)
    {
        // A blocked link takes precedence over a missing printer configuration.
        if (Blocked() is { } reason)
        {
            return Fail(reason);
        }
        return PrinterConfig.Transport(settings.Printer(function)) is null ? Fail("not_configured") : null;
    }

    private async Task<PrintResult> Submit(string id, string function, string kind, byte[] data,
        IReadOnlyList<string>? warnings = null)
    {
        var job = Queue.Enqueue(id, function, kind, data, warnings);
        // Waits at most 4 seconds. A job that is still pending then, or a null result, is reported
        // as "queued" with its id, so the caller can follow it through Jobs.
        var settled = await Queue.Settled(job.Id, TimeSpan.FromSeconds(4)) ?? job;
        return settled.State switch
        {
            "printed" => new PrintResult(settled.Id, "printed", "", settled.Warnings),
            "failed" => new PrintResult(settled.Id, "failed", settled.Reason, settled.Warnings),
            _ => new PrintResult(settled.Id, "queued", settled.Reason, settled.Warnings),
        };
    }

    private async Task<PrintResult> Direct(PrinterConfig config, byte[] data, CancellationToken ct)
    {
        try
        {
            await Transmit(config, data, ct);
            return new PrintResult("", "printed", "");
        }
        catch (Exception ex) when (ex is HardwareException or PermanentFailure
            or IOException or UnauthorizedAccessException)
        {
            Log.Write("print", $"direct: {ex.Message}");
            // A PermanentFailure reports its code. Other listed errors report their message. Any
            // other exception type propagates to the caller.
            return Fail(ex is PermanentFailure p ? p.Code : ex.Message);
        }
    }

    /// <summary>
    /// Results that were never queued carry an empty id.
    /// </summary>
    private static PrintResult Fail(string reason) => new("", "failed", reason);
}

/// <summary>A terminal failure that must not be retried (rejected, unsupported driver/job).</summary>
public sealed class PermanentFailure(string code) : Exception(code)
{
    public string Code { get; } = code;
}

/// <summary>A print job held by the driver's queue, with its delivery state.</summary>
public sealed record Job(string Id, string Function, string Kind, byte[] Data, DateTime Created,
    int Attempts = 0, string State = "queued", string Reason = "", DateTime? Next = null,
    DateTime? Done = null, IReadOnlyList<string>? Warnings = null);
