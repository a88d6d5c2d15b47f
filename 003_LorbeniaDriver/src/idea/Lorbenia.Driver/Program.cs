/*
 * Entry point that allows one driver instance per build flavour. A named mutex detects a running
 * instance. A second launch sets the named wake event to restore the first window and then exits.
 * The first instance migrates the store, records the --autostart flag and starts Avalonia.
 */
using System;
using System.Threading;
using Avalonia;
using Lorbenia.Driver.Services;
using Velopack;

namespace Lorbenia.Driver;

public static class Program
{
    public static EventWaitHandle Wake { get; private set; } = null!;
    public static bool Autostart { get; private set; }
    public static bool Headless { get; set; }

    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack handles its install hooks first; before uninstall it turns off launch at
        // startup.
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ => Startup.Enabled = false).Run();
        // Debug and release builds use separate names, so one of each can run side by side.
        var tag = Core.Net.Endpoint.IsDevelopment ? "debug" : "release";
        using var mutex = new Mutex(true, "Local\\LorbeniaDriver-" + tag, out var first);
        if (OperatingSystem.IsWindows())
            Wake = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\LorbeniaDriverWake-" + tag);
        if (!first)
        {
            // Wake stays null off Windows, so there the second instance simply exits.
            Wake?.Set();
            return;
        }
        Store.Migrate();
        Autostart = args.Contains("--autostart");
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
