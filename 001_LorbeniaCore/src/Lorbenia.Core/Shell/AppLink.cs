/*
 * Turns a lorbenia: deep link into one of a fixed set of app targets and carries it to the running
 * instance. Parse vets the command-line link, Decide chooses whether the shell follows it, and
 * Register and Remove manage the per-user Windows registration that launches the exe with the
 * link. A second launch calls Forward to write the target down a named pipe, which Listen serves
 * one connection at a time until stopped.
 */
using System.IO.Pipes;
using System.Text;
using Lorbenia.Core.Insight;
using Microsoft.Win32;

namespace Lorbenia.Core.Shell;

public static class AppLink
{
    public const string Scheme = "lorbenia";
    /// <summary>
    /// Allow-list shared by Parse and Listen, so a name outside it is dropped on both paths.
    /// </summary>
    static readonly string[] Targets = ["pos"];

    public static string? Parse(IEnumerable<string> args)
    {
        var links = args.Where(a => a.StartsWith($"{Scheme}:", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Exactly one link must be present; none or several yields null.
        if (links.Length != 1) return null;
        var raw = links[0];
        if (raw.Length > 64) return null;
        var path = raw[(Scheme.Length + 1)..];
        if (!path.StartsWith("//", StringComparison.Ordinal)) return null;
        var name = path[2..].TrimEnd('/').ToLowerInvariant();
        if (!Targets.Contains(name) || path.Length - 2 - name.Length > 1) return null;
        return name;
    }

    // Which way a deep link moves the shell: it goes only into an app this session may
    // use right now. The kitchen terminal, an in-flight exit or a surface already showing
    // ignore the link; a lock holds the move until the unlock step.
    public static LinkMove Decide(string target, string role, string terminal,
        bool ownerOnly, bool locked, bool exiting, bool onTarget)
    {
        if (terminal == "kitchen" || exiting || onTarget) return LinkMove.Ignore;
        if (!Access.Allows(role, ownerOnly, target)) return LinkMove.Ignore;
        return locked ? LinkMove.Hold : LinkMove.Go;
    }

    public static bool Register(string exe, string scheme = Scheme)
    {
        if (!OperatingSystem.IsWindows()) return false; // the scheme lives in the Windows registry
        try
        {
            var command = $"\"{exe}\" \"%1\"";
            using var link = Registry.CurrentUser.CreateSubKey($"Software\\Classes\\{scheme}")!;
            // Values are written only when they differ, so a repeated call leaves matching keys
            // untouched.
            if (link.GetValue("URL Protocol") is null) link.SetValue("URL Protocol", "");
            if (link.GetValue("") as string != "URL:Lorbenia") link.SetValue("", "URL:Lorbenia");
            using var open = link.CreateSubKey(@"shell\open\command")!;
            if (open.GetValue("") as string != command) open.SetValue("", command);
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException) { return false; }
    }

    public static void Remove(string scheme = Scheme)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Passing false makes an absent key a no-op instead of an exception.
        try { Registry.CurrentUser.DeleteSubKeyTree($"Software\\Classes\\{scheme}", false); }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
    }

    // Hands the target to the instance already running over a named pipe.
    public static bool Forward(string pipe, string target, int timeoutMs = 2000)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(timeoutMs);
            client.Write(Encoding.UTF8.GetBytes(target));
            client.Flush();
            return true;
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException) { return false; }
    }

    public static async Task Listen(string pipe, Action<string> received,
        CancellationToken stop = default, Action<Exception>? failed = null, TimeSpan? retry = null)
    {
        // A single read of at most 32 bytes; a longer message arrives cut short and fails the
        // Targets check.
        var buffer = new byte[32];
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // A fresh single-instance server is created on each pass, so callers are served
                // one after another.
                await using var server = new NamedPipeServerStream(pipe, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(stop);
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop);
                // A client that connects but sends nothing is cut off after two seconds.
                limit.CancelAfter(TimeSpan.FromSeconds(2));
                var n = await server.ReadAsync(buffer, limit.Token);
                var name = Encoding.UTF8.GetString(buffer, 0, n);
                if (Targets.Contains(name)) received(name);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                // A read timeout lands here, not in the cancel catch, because stop is not set; the
                // loop reports it, waits and listens again.
                failed?.Invoke(e);
                try { await Task.Delay(retry ?? TimeSpan.FromSeconds(1), stop); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
