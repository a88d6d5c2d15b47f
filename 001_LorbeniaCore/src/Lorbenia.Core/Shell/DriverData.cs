/*
 * Moves recognised driver data files from one folder into another, then deletes the emptied source
 * folders. Owned decides what counts: a listed file name, that name with a dot suffix, either one
 * ending in ".tmp", or a "logs" directory. Move carries matching top-level files and every file in
 * "logs" through Take, which collects IO and permission errors instead of throwing. OnlyData tells
 * whether a folder holds nothing beyond such entries and a ".dead" marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lorbenia.Core.Shell;

/// <summary>
/// Driver files moved out of the legacy LocalAppData directory
/// into the folder used by current installs.
/// </summary>
public static class DriverData
{
    static readonly string LocalApp =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string Dir { get; set; } =
        Path.Combine(LocalApp, "LorbeniaDriverData");

    public static string LegacyDir { get; set; } =
        Path.Combine(LocalApp, "LorbeniaDriver");

    static readonly string[] Files =
    [
        "settings.json", "labels.json", "queue.json",
        "pairing.bin", "i18n-desktop.json",
    ];

    const string Logs = "logs";
    const string Dead = ".dead";

    /// <summary>
    /// True for an empty folder; the ".dead" name is compared case-sensitively, unlike Owned.
    /// </summary>
    public static bool OnlyData(string dir) => Directory
        .EnumerateFileSystemEntries(dir)
        .All(e => Owned(e) || Path.GetFileName(e) == Dead);

    public static List<string> Move(string from, string to)
    {
        var failed = new List<string>();
        if (!Directory.Exists(from))
            return failed;

        // The listing is copied with ToList before any file is moved out of the folder being
        // enumerated.
        foreach (var file in Directory.EnumerateFiles(from)
            .Where(Owned).ToList())
            Take(file, Path.Combine(to, Path.GetFileName(file)), failed);

        var logs = Path.Combine(from, Logs);
        if (Directory.Exists(logs))
        {
            foreach (var file in Directory.EnumerateFiles(logs).ToList())
                Take(file, Path.Combine(
                    to, Logs, Path.GetFileName(file)), failed);
            // Pruning "logs" first lets Prune(from) find the source folder empty; neither deletes
            // a folder that still has entries.
            Prune(logs);
        }
        Prune(from);
        return failed;
    }

    static bool Owned(string path)
    {
        var name = Path.GetFileName(path);
        if (Directory.Exists(path))
            return name.Equals(Logs, StringComparison.OrdinalIgnoreCase);
        // Example: "queue.json.tmp" loses its four-character ".tmp" suffix to "queue.json" and
        // matches, and "settings.json.1" matches through the "settings.json." prefix.
        var file = name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
            ? name[..^4] : name;
        return Files.Any(f => file.Equals(f, StringComparison.OrdinalIgnoreCase)
            || file.StartsWith(f + ".", StringComparison.OrdinalIgnoreCase));
    }

    static void Take(string source, string target, List<string> failed)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // An existing target is kept; the incoming file lands beside it as ".legacy",
            // replacing any earlier ".legacy" copy.
            File.Move(source, File.Exists(target)
                ? target + ".legacy" : target, true);
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException)
        {
            failed.Add(source + ": " + e.Message);
        }
    }

    static void Prune(string dir)
    {
        try
        {
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException) { }
    }
}
