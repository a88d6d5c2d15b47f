using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Lorbenia.Core.Net;
using Lorbenia.Core.Settings;
using static Lorbenia.Desktop.Infrastructure.Services;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>
/// Crashes reported to the server, since a log file on a till reaches nobody.
/// A report that cannot be sent waits on disk and goes later.
/// </summary>
public static class Crashes
{
    /// <summary>
    /// Created and activated on first use of Crashes.
    /// </summary>
    private static readonly CrashReporter Reporter = new CrashReporter(
        "desktop",
        Path.Combine(LocalSettings.Directory, "crashes"),
        Updater.Version,
        () => Updater.Channel,
        RuntimeInformation.OSDescription,
        $"{RuntimeInformation.OSArchitecture} {RuntimeInformation.FrameworkDescription}",
        async body =>
        {
            // True means the report is done with. A 4xx is counted as done so a report the server
            // rejects is not retried forever. Any other ApiException keeps it on disk for later.
            try { await Api.Post("/public/crash", body); return true; }
            catch (ApiException ex) when (ex.Status is >= 400 and < 500) { return true; }
            catch (ApiException) { return false; }
        }).Activate();

    public static void Queue(string kind, Exception error) => Reporter.Queue(kind, error);

    /// <summary>Quietly: a printer that will not answer is the till's problem.</summary>
    public static void Warn(string where, string what) => Reporter.Warn(where, what);

    /// <summary>
    /// Sends whatever is waiting on disk.
    /// </summary>
    public static Task Flush() => Reporter.Flush();
}
