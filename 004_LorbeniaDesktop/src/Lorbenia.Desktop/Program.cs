/*
 * Keeps one shell per build: a named mutex tells the first launch from later ones, and a later
 * launch hands its parsed link to the running shell over a per-user pipe, or sets the wake event,
 * then ends; only the first launch starts Avalonia.
 */
using Avalonia;
using Avalonia.Threading;
using Lorbenia.Core.Net;
using Lorbenia.Core.Shell;
using Velopack;
using System.Threading;

namespace Lorbenia.Desktop;

public static class Program
{
    /// One shell, one device token, one store. A second launch hands its
    /// link to the running shell and ends instead of doubling the terminal.
    public static EventWaitHandle? Wake { get; private set; } = null;
    public static string Pipe { get; private set; } = "";
    public static string? Link { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ => AppLink.Remove("lorbenia")).Run();

        var build = Endpoint.IsDevelopment ? "debug" : "release";
        // Naming the mutex by build lets a debug and a release shell run side by side; the using
        // keeps it held until Main returns.
        using var instance = new Mutex(true, @"Local\LorbeniaDesktop-" + build, out bool first);
        if (OperatingSystem.IsWindows())
            Wake = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\LorbeniaDesktopWake-" + build);
        Pipe = "LorbeniaDesktopLink-" + build + "-" + Environment.UserName;
        Link = AppLink.Parse(args);
        if (!first)
        {
            // With no link, or when forwarding fails, the wake event still restores the running
            // window; Wake is null off Windows, so nothing is signalled there.
            if (Link is null || !AppLink.Forward(Pipe, Link, 2000)) Wake?.Set();
            return;
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
