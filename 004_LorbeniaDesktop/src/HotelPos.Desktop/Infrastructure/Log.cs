/*
 * Callers never see a failure: the lock serialises every append, and disk or permission errors
 * drop the line instead of throwing.
 */
using Lorbenia.Core.Settings;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>Append-only diagnostic log, one file per day, in the local
/// settings folder.</summary>
public static class Log
{
    private static readonly object gate = new();
    public static string Folder { get; } = Path.Combine(LocalSettings.Directory, "logs");

    public static void Write(string area, string message)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Folder);
                // The local date picks the file name, so writes after midnight start a new day's
                // file.
                File.AppendAllText(Path.Combine(Folder, "desktop-" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    $"{DateTime.Now:HH:mm:ss} [{area}] {message}{Environment.NewLine}");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
