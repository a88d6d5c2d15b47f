using System;
using System.Threading;
using Avalonia;
using Avalonia.Win32;

namespace Lorbenia.Installer;

public static class Program
{
    /// <summary>
    /// A single-instance installer, without a window search (which is
    /// slow and can find another program's window). A second launch
    /// signals this event; the first instance raises its own window.
    /// </summary>
    public static EventWaitHandle Wake { get; private set; } = null!;

    [STAThread]
    public static void Main(string[] args)
    {
        // With "Local\\" the name is scoped to this session. `first` is false when another
        // instance already holds it.
        var mutex = new Mutex(true, "Local\\LorbeniaInstaller", out var first);
        try
        {
            // Both instances open the same named event, so a Set here wakes the first instance's
            // waiter.
            Wake = new EventWaitHandle(false, EventResetMode.AutoReset,
                "Local\\LorbeniaInstallerWake");
            if (!first) { Wake.Set(); return; }

            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Held for the whole run of the app loop, so a later launch still sees it as taken.
            mutex.Dispose();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UseWin32()
            .UseSkia()
            .UseHarfBuzz()
    ;
}
