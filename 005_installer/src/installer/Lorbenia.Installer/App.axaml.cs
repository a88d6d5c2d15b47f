/*
 * Loads the XAML and sets up localization, then, under a desktop lifetime, makes an
 * InstallerWindow the main window. A background thread waits on Program.Wake and, for each signal,
 * restores and activates that window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Lorbenia.Installer.Infrastructure;
using Lorbenia.Installer.Views;

namespace Lorbenia.Installer;

public sealed class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Localization.Use(null);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new InstallerWindow();
            desktop.MainWindow = window;

            // A second launch signals a kernel object; this thread
            // brings the window forward. No file, no sleep, no I/O.
            var waker = new System.Threading.Thread(() =>
            {
                // Wake is auto-reset, so each Set from a second launch releases exactly one wait
                // and one raise of the window.
                while (Program.Wake.WaitOne())
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (window.WindowState
                            == Avalonia.Controls.WindowState.Minimized)
                            window.WindowState
                                = Avalonia.Controls.WindowState.Normal;
                        window.Activate();
                    });
            })
            { IsBackground = true };
            waker.Start();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
