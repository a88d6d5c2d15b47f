/*
 * Enabled reads and writes the autostart choice in one of three places: the settings flag off
 * Windows, the packaged StartupTask, or the per-user Run key. Both accessors block on the WinRT
 * async calls, and the getter treats a task enabled by policy as on. A refused enable request
 * surfaces to the caller as an exception.
 */
using Lorbenia.Core.Shell;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace Lorbenia.Desktop.Infrastructure;

// "Launch at login" has two real mechanisms: the packaged install's StartupTask declared in
// the manifest, and the per-user Run key otherwise.
public static class Startup
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "Lorbenia";
    private const string Task = "LorbeniaStartup";

    public static bool Enabled
    {
        get
        {
            // Off Windows there is no Run key: the choice is kept with the machine's flags.
            if (!OperatingSystem.IsWindows()) return Services.Settings.Is("autostart");
            if (StoreBuild.Packaged)
            {
                // This blocks the calling thread until the task lookup completes.
                var state = StartupTask.GetAsync(Task).AsTask().GetAwaiter().GetResult().State;
                return state is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
            }
            using var key = Registry.CurrentUser.OpenSubKey(Run);
            // The choice counts as on only when a string value under this name exists.
            return key?.GetValue(Name) is string;
        }
        set
        {
            if (!OperatingSystem.IsWindows())
            {
                Services.Settings.SetFlag("autostart", value);
                return;
            }
            if (StoreBuild.Packaged)
            {
                var task = StartupTask.GetAsync(Task).AsTask().GetAwaiter().GetResult();
                if (!value)
                {
                    task.Disable();
                    return;
                }
                // The request can come back in a state other than enabled, and any such state is
                // raised as UnauthorizedAccessException.
                var state = task.RequestEnableAsync().AsTask().GetAwaiter().GetResult();
                if (state is not (StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy))
                {
                    throw new UnauthorizedAccessException();
                }
                return;
            }
            using var key = Registry.CurrentUser.CreateSubKey(Run);
            if (value)
            {
                // The path is quoted so that spaces survive, and --autostart marks a launch at
                // login.
                key.SetValue(Name, $"\"{Environment.ProcessPath}\" --autostart");
            }
            else
            {
                // Passing false means a missing value is not an error.
                key.DeleteValue(Name, false);
            }
        }
    }
}
