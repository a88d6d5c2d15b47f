using Microsoft.Win32;

namespace Lorbenia.Driver.Services;

/// <summary>Start with Windows: the per-user Run key, starting hidden in the tray.</summary>
public static class Startup
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "LorbeniaDriver";

    // Off Windows there is no Run key: the choice is kept in the data folder.
    private static string Flag => Path.Combine(Store.Directory, "autostart");

    public static bool Enabled
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return File.Exists(Flag);
            using var key = Registry.CurrentUser.OpenSubKey(Run);
            return key?.GetValue(Name) is string;
        }
        set
        {
            if (!OperatingSystem.IsWindows())
            {
                if (value) { Directory.CreateDirectory(Store.Directory); File.WriteAllText(Flag, "--autostart"); }
                else File.Delete(Flag);
                return;
            }
            using var key = Registry.CurrentUser.CreateSubKey(Run);
            if (value) key.SetValue(Name, $"\"{Environment.ProcessPath}\" --autostart");
            else key.DeleteValue(Name, throwOnMissingValue: false);
        }
    }
}
