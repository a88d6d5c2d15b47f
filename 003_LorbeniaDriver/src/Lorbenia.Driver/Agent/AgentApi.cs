/*
 * Routes each local HTTP request from the counter's page to settings, the print service, the
 * server link or the peripherals, and returns an AgentResponse for AgentServer to write. Handle
 * checks Host and Origin first, answers preflight, then matches method and path in order, falling
 * through to 404. The CORS headers are worked out up front and go on every reply, rejections
 * included. The scanner route returns a stream callback instead of a body.
 */
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Lorbenia.Driver.Services;
using Lorbenia.Hardware;

namespace Lorbenia.Driver.Agent;

/// <summary>What the web app is allowed to ask of the things on the counter.</summary>
public sealed class AgentApi(Settings settings, ServerLink link, PrintService print, Peripherals peripherals)
{
    public const int Port = 37410;
    public const int Version = 1;

    public async Task<AgentResponse> Handle(AgentRequest request, CancellationToken ct)
    {
        var (method, path) = (request.Method, request.Path);
        // Only a present, permitted Origin is echoed back, together with Vary. A missing or
        // unlisted Origin gets no CORS headers.
        var headers = Header(request, "Origin") is { } allowed && Origins.Permits(allowed)
            ? new Dictionary<string, string> { ["Access-Control-Allow-Origin"] = allowed, ["Vary"] = "Origin" } : [];
        if (!Origins.Loopback(Header(request, "Host") ?? "")) return Reply(403, new { error = "forbidden" }, headers);
        // A request without an Origin header passes this check, so non-browser clients on the
        // machine reach the routes.
        if (Header(request, "Origin") is { } origin && !Origins.Permits(origin)) return Reply(403, new { error = "forbidden" }, headers);
        if (method == "OPTIONS") return new AgentResponse(204, null, new Dictionary<string, string>(headers)
            { ["Access-Control-Allow-Methods"] = "GET, POST, DELETE, OPTIONS", ["Access-Control-Allow-Headers"] = string.Join(", ", AllowedHeaders) });
        if (path is "/v1/health" && method == "GET") return Reply(200, Status(), headers);
        // Body throws JsonException on malformed JSON or a literal null. Nothing here catches it,
        // so AgentServer answers 500.
        if (path == "/v1/print" && method == "POST") return Result(await print.Submit(Body<WirePrintRequest>(request), link.Origin, ct), headers);
        if (path == "/v1/jobs" && method == "GET") return Reply(200, new { jobs = await print.Jobs(ct) }, headers);
        if (path == "/v1/templates" && method == "GET") return Reply(200, new { templates = settings.Templates.Select(t => new { id = t.Id, name = t.Name }) }, headers);
        if (path == "/v1/templates" && method == "POST")
        {
            settings.SaveTemplate(Body<LabelTemplate>(request));
            return Reply(200, new { ok = true }, headers);
        }
        if (path.StartsWith("/v1/templates/", StringComparison.Ordinal) && method == "DELETE")
        {
            // Everything after the prefix is taken as the template id, so "/v1/templates/abc"
            // deletes "abc".
            settings.DeleteTemplate(path["/v1/templates/".Length..]);
            return Reply(200, new { deleted = true }, headers);
        }
        if (path == "/v1/printers" && method == "GET") return Reply(200, await Printers(), headers);
        // For "/v1/printers/kitchen/test" the split gives "", "v1", "printers", "kitchen", "test",
        // so index 3 picks "kitchen" as the function to test.
        if (path.StartsWith("/v1/printers/", StringComparison.Ordinal) && method == "POST" && path.EndsWith("/test", StringComparison.Ordinal))
            return Result(await print.Submit(new WirePrintRequest(null, Kind: "test", Function: path.Split('/')[3]), link.Origin, ct), headers);
        if (path == "/v1/scale" && method == "GET") return Reply(200, await Weigh(ct), headers);
        if (path == "/v1/scanner" && method == "GET") return Scanner(headers);
        return Reply(404, new { error = "not_found" }, headers);
    }

    private static readonly string[] AllowedHeaders = ["content-type", "x-lorbenia-client"];

    private static string? Header(AgentRequest request, string name) =>
        request.Headers.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    private static T Body<T>(AgentRequest request) where T : class =>
        JsonSerializer.Deserialize<T>(request.Body, Store.Json) ?? throw new JsonException();

    private static AgentResponse Reply(int status, object body, IReadOnlyDictionary<string, string> headers) =>
        new(status, body, headers);

    /// <summary>
    /// "failed" maps to 409, "queued" to 202, and any other status to 200.
    /// </summary>
    private static AgentResponse Result(PrintResult result, IReadOnlyDictionary<string, string> headers) => new(
        result.Status == "failed" ? 409 : result.Status == "queued" ? 202 : 200, result, headers);

    /// <summary>
    /// ToString(3) yields major.minor.build. The printers entry has one item per function in
    /// Settings.Functions, marked configured when its settings yield a transport, and each device
    /// flag is true when a port name is set.
    /// </summary>
    private object Status() => new
    {
        name = "lorbenia-driver",
        version = typeof(AgentApi).Assembly.GetName().Version?.ToString(3),
        apiVersion = Version,
        paired = link.Paired,
        state = link.State,
        tenant = link.Tenant,
        printers = Settings.Functions.ToDictionary(f => f, f => new
        {
            configured = settings.Printer(f).Transport() is not null,
            kind = settings.Printer(f).Kind,
            target = settings.Printer(f).Target,
            state = print.States.GetValueOrDefault(f, PrinterState.Unknown),
        }),
        queue = new { pending = print.Queue.Pending, failed = print.Queue.Failed },
        devices = new { scale = settings.Config.Scale.Port.Length > 0, scanner = settings.Config.Scanner.Port.Length > 0, display = settings.Config.Display.Port.Length > 0 },
        templates = settings.Templates.Select(t => new { id = t.Id, name = t.Name }),
    };

    /// <summary>
    /// Spooler probes run in parallel on the thread pool, and Task.WhenAll keeps the order
    /// Devices.Printers returned.
    /// </summary>
    private async Task<object> Printers() => new
    {
        printers = (await Task.WhenAll(Devices.Printers().Select(n =>
            Task.Run(() => new { name = n, state = PrinterProbe.Spooler(n) })))),
        ports = Devices.SerialPorts(),
    };

    private async Task<object> Weigh(CancellationToken ct)
    {
        var reading = await peripherals.Weigh(ct);
        // A missing reading still answers 200, with kg null and stable false.
        return reading is null ? new { kg = (double?)null, stable = false } : new { kg = (double?)reading.Kg, stable = reading.Stable };
    }

    /// <summary>The live barcode feed.</summary>
    private AgentResponse Scanner(IReadOnlyDictionary<string, string> headers)
    {
        // The subscription is made before the response goes out and feeds an unbounded channel, so
        // codes scanned before Feed starts are held until it reads them.
        var channel = Channel.CreateUnbounded<string>();
        var subscription = peripherals.Subscribe(code => { channel.Writer.TryWrite(code); });

        async Task Feed(Stream stream, CancellationToken ct)
        {
            using (subscription)
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(": ready\n\n"), ct);
                await stream.FlushAsync(ct);
                while (!ct.IsCancellationRequested)
                {
                    // Each wait gets a fresh 15-second timer linked to the outer token. When only
                    // the timer fires, the filter below turns that into a keepalive comment, while
                    // a real cancellation ends the loop.
                    using var tick = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    tick.CancelAfter(TimeSpan.FromSeconds(15));
                    string frame;
                    try { frame = "data: " + JsonSerializer.Serialize(new { code = await channel.Reader.ReadAsync(tick.Token) }, Store.Json) + "\n\n"; }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { frame = ": keepalive\n\n"; }
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(frame), ct);
                    await stream.FlushAsync(ct);
                }
            }
        }

        // A closed tab ends the write and Feed releases the subscription.
        var reply = new Dictionary<string, string>(headers) { ["Content-Type"] = "text/event-stream", ["Cache-Control"] = "no-store" };
        return new AgentResponse(200, null, reply, Feed);
    }
}
