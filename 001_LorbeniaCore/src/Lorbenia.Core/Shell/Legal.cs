using System;
using System.Text.Json;
using Lorbenia.Core.Settings;
using Microsoft.Win32;

namespace Lorbenia.Core.Shell;

/// <summary>
/// Acceptance of the documents that travel with our software. The
/// version is bumped when a document's meaning changes, so a reader
/// who agreed earlier is asked again.
/// </summary>
public static class Legal
{
    public const string Version = "2026-11-04b";
    public const string Key = @"Software\Lorbenia\Legal";

    // Off Windows the marks live in a file of the app's data folder instead of the registry.
    private static string File => Path.Combine(LocalSettings.Directory, "legal.json");

    public static void Write(string[] documents, string key = Key)
    {
        if (!OperatingSystem.IsWindows())
        {
            var marks = documents.ToDictionary(d => d, _ => Version);
            marks["accepted_at"] = DateTime.UtcNow.ToString("O");
            System.IO.Directory.CreateDirectory(LocalSettings.Directory);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(marks));
            return;
        }
        using var legal = Registry.CurrentUser.CreateSubKey(key);
        foreach (var document in documents)
            legal.SetValue(document, Version);
        legal.SetValue("accepted_at", DateTime.UtcNow.ToString("O"));
    }

    public static LegalRecord? Read(string key = Key)
    {
        if (!OperatingSystem.IsWindows())
        {
            if (!System.IO.File.Exists(File)) return null;
            var marks = JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File))!;
            return new(marks.GetValueOrDefault("eula", ""), marks.GetValueOrDefault("terms", ""),
                marks.GetValueOrDefault("privacy", ""), marks.GetValueOrDefault("accepted_at", ""));
        }
        using var legal = Registry.CurrentUser.OpenSubKey(key);
        return legal is null ? null : new(
            Value("eula"), Value("terms"),
            Value("privacy"), Value("accepted_at"));

        string Value(string name) => legal.GetValue(name) as string ?? "";
    }

    public static bool EulaAccepted(string key = Key)
        => Read(key)?.Eula == Version;
}

/// <summary>The document versions this machine accepted, and when.</summary>
public sealed record LegalRecord(string Eula, string Terms, string Privacy, string AcceptedAt);
