using System;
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

    public static void Write(string[] documents, string key = Key)
    {
        using var legal = Registry.CurrentUser.CreateSubKey(key);
        foreach (var document in documents)
            legal.SetValue(document, Version);
        legal.SetValue("accepted_at", DateTime.UtcNow.ToString("O"));
    }

    public static LegalRecord? Read(string key = Key)
    {
        using var legal = Registry.CurrentUser.OpenSubKey(key);
        return legal is null ? null : new(
            Value("eula"), Value("terms"),
            Value("privacy"), Value("accepted_at"));

        string Value(string name) => legal.GetValue(name) as string ?? "";
    }

    public static bool EulaAccepted(string key = Key)
        => Read(key)?.Eula == Version;
}
