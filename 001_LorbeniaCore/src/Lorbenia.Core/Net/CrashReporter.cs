using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Lorbenia.Core.Net;

// Rate limit for reports: the same key at most once per window, and no more than perHour
// reports in any hour.
public sealed class ReportGate(TimeSpan window, int perHour)
{
    readonly Dictionary<string, DateTime> seen = new();
    readonly Queue<DateTime> sent = new();

    public bool Allow(string key, DateTime now)
    {
        lock (seen)
        {
            while (sent.Count > 0 && now - sent.Peek() >= TimeSpan.FromHours(1)) sent.Dequeue();
            // A refused call records nothing, so the window runs from the last report that got
            // through.
            if (seen.TryGetValue(key, out var at) && now - at < window) return false;
            if (sent.Count >= perHour) return false;
            seen[key] = now;
            sent.Enqueue(now);
            return true;
        }
    }
}

// Reports are written to disk first and sent later; at most ten are kept queued.
public sealed partial class CrashReporter(
    string app,
    string folder,
    string version,
    Func<string> channel,
    string platform,
    string device,
    Func<JsonObject, Task<bool>> send)
{
    const int Keep = 10;
    const int Stack = 16_000;
    readonly ReportGate gate = new(TimeSpan.FromMinutes(30), 6);
    readonly SemaphoreSlim flushing = new(1);

    public static CrashReporter? Current { get; private set; }
    public CrashReporter Activate() => Current = this;

    [GeneratedRegex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+")] private static partial Regex Email();
    [GeneratedRegex(@"(?i)(bearer|token|key)[=: ]+\S+")] private static partial Regex Secret();
    /// <summary>
    /// Scrub applies this last, so digits inside an address or after a token are already masked:
    /// "token=1234567" becomes "token=&lt;x&gt;", not "token=&lt;n&gt;".
    /// </summary>
    [GeneratedRegex(@"\d{6,}")] private static partial Regex Digits();

    // Masks e-mail addresses, tokens and long runs of digits before a report is kept.
    public static string Scrub(string text)
        => Digits().Replace(Secret().Replace(Email().Replace(text, "<email>"), "$1=<x>"), "<n>");

    static string Cut(string value, int max) => value.Length <= max ? value : value[..max];

    // Called from catch blocks. A crash is kept whole and never rate limited; any other kind is
    // scrubbed and goes through the gate.
    public void Queue(string kind, Exception error)
    {
        var scrub = kind is not "crash";
        var message = error.GetType().FullName + ": " + error.Message;
        var stack = error.ToString();
        Write(kind, scrub ? Scrub(message) : message, scrub ? Scrub(stack) : stack, "");
    }

    public void Warn(string where, string what) => Write("warning", Scrub(what), "", where);

    void Write(string kind, string message, string stack, string where)
    {
        try
        {
            // The key holds only the first 120 characters of the message, so messages that differ
            // only after that count as the same report.
            if (kind is not "crash" && !gate.Allow($"{kind}|{where}|{Cut(message, 120)}", DateTime.UtcNow)) return;
            Directory.CreateDirectory(folder);
            // This leaves the newest nine before writing, so no more than ten remain once the new
            // file is added.
            foreach (var old in Directory.GetFiles(folder, "*.json").Order().SkipLast(Keep - 1)) File.Delete(old);
            var context = new JsonObject { ["channel"] = channel() };
            if (where.Length > 0) context["where"] = where;
            var line = new JsonObject
            {
                ["app"] = app, ["kind"] = kind, ["version"] = version,
                ["platform"] = platform, ["device"] = device,
                ["message"] = Cut(message, 1000), ["stack"] = Cut(stack, Stack),
                ["context"] = context,
            };
            File.WriteAllText(Path.Combine(folder, $"{DateTime.UtcNow.Ticks}.json"), line.ToJsonString());
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // Oldest first; a file that does not send is the next run's problem. Serialized so two flushes
    // in a row cannot post the same file twice.
    public async Task Flush()
    {
        // If a flush is already running, this one returns at once instead of waiting.
        if (!await flushing.WaitAsync(0)) return;
        try
        {
            if (!Directory.Exists(folder)) return;
            foreach (var path in Directory.GetFiles(folder, "*.json").Order())
            {
                var line = JsonNode.Parse(await File.ReadAllTextAsync(path)) as JsonObject;
                if (line is null) { File.Delete(path); continue; }
                // The first failed send ends the run and leaves that file and every newer one for
                // a later flush.
                if (!await send(line)) return;
                File.Delete(path);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (JsonException) { }
        finally { flushing.Release(); }
    }
}
