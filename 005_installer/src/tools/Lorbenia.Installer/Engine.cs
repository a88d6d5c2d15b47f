using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Lorbenia.Core.Shell;

namespace Lorbenia.Installer.Infrastructure;

/// <summary>User choices taken on the options page.</summary>
public sealed record Choices(string Dir, bool Shortcut, bool Startup);

/// <summary>An install already present for this user.</summary>
public sealed record Existing(string Version, string Location);

/// <summary>One step done, with the wizard's percentage for it.</summary>
public sealed record Tick(double Percent, string Text);

/// <summary>
/// Everything the wizard does that is not drawing. It reads the payload the
/// build embedded, runs it silently, and reports progress from the log the
/// setup writes as it works — so the wizard does not guess how far along it
/// is, it reads the same line the setup reports each file on.
/// </summary>
public static partial class Engine
{
    const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    static readonly Assembly Self = Assembly.GetExecutingAssembly();
    /// <summary>
    /// GetInvalidPathChars does not include wildcards, so they are added here.
    /// </summary>
    static readonly char[] Forbidden = Path.GetInvalidPathChars().Concat(['*', '?']).ToArray();

    [GeneratedRegex(@"Extracting (\d+) app files")]
    private static partial Regex Total();

    /// <summary>The setup writes a line as each file is dealt with: "bundle: N Extracting: path" or "bundle: N Skipped: path". N is where it is up to.</summary>
    [GeneratedRegex(@"bundle:\s+(\d+) (?:Extracting|Skipped)")]
    private static partial Regex Entry();

    static string Exe => Meta("MainExe", "Lorbenia.Desktop.exe");
    public static string PackageId { get; } = Meta("PackageId", "Lorbenia");

    /// <summary>Install into the shared driver folder instead of the per-user one.</summary>
    public static bool Driver { get; set; }

    public static string Title { get; } = Meta("Title", "Lorbenia");
    public static string Version { get; } = Meta("Version", "2.0.0");

    public static string DefaultDir =>
        Driver ? DriverData.LegacyDir
               : Path.Combine(LocalApp, PackageId);

    /// <summary>The folder the user's data lives in. Never the folder the app runs from.</summary>
    public static string DataDir =>
        Driver ? DriverData.Dir
               : Path.Combine(LocalApp, "Lorbenia");

    /// <summary>A small file outside the folder being installed into, so a failed install can be looked into afterwards.</summary>
    public static string LogPath =>
        Path.Combine(Path.GetTempPath(), "LorbeniaSetup.log");

    public static bool HasPayload => Self.GetManifestResourceInfo("payload") is not null;
    private static string LocalApp => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>Where the app lives inside the install.</summary>
    public static string AppExe(string dir) =>
        Path.Combine(dir, "current", Exe);

    /// <summary>The install already present for this user, if any. The setup writes its uninstall record under the package id, so an update finds it instead of treating us as first install.</summary>
    public static Existing? Find()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Uninstall + PackageId);
        // A record whose folder no longer holds the app counts as no install at all.
        if (key?.GetValue("InstallLocation") is not string dir || !File.Exists(AppExe(dir)))
            return null;

        // A missing DisplayVersion becomes empty. Verb cannot parse it and so reports a repair.
        return new Existing(key.GetValue("DisplayVersion") as string ?? "", dir);
    }

    /// <summary>Update when an older build is present, repair when this very version is, install otherwise.</summary>
    public static string Verb(Existing? existing) => existing is null
        ? "install"
        : System.Version.TryParse(existing.Version, out var was)
          && System.Version.TryParse(Version, out var now) && was < now
              ? "update" : "repair";

    static string ShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Title + ".lnk");

    public static bool DesktopShortcut => File.Exists(ShortcutPath);

    public static bool StartsWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Run);
            return key?.GetValue(Title) is string;
        }
    }

    /// <summary>Whether anything is running out of this install — a running app keeps its files locked and the install then fails part way.</summary>
    public static bool IsRunning(string dir) =>
        Running(dir).Count > 0;

    /// <summary>Why a folder cannot be used, as a message key, or null when it can. Fully qualified, on an existing drive — and never a folder with something else in it, which installing into would overwrite or delete on uninstall — unless it is this install, which an update must be able to accept.</summary>
    public static string? Validate(string input, Existing? existing)
    {
        var value = input.Trim();
        // A colon is allowed only as the drive letter's, at index 1. Anything later rejects the
        // path.
        if (value.IndexOfAny(Forbidden) >= 0 || value.LastIndexOf(':') > 1)
            return "options.error.invalid";

        string full, drive;
        try
        {
            full = Path.GetFullPath(value);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "options.error.invalid";
        }

        drive = Path.GetPathRoot(full) ?? "";
        // The raw input is checked, not the full path. GetFullPath would resolve a relative entry
        // against the current directory and make it look qualified. A root shorter than "C:\" or
        // without a drive letter rules out UNC shares. The drive root itself and an existing file
        // are refused.
        if (!Path.IsPathFullyQualified(value)
            || drive.Length < 3 || !char.IsLetter(drive[0]) || drive[1] != ':'
            || !Directory.Exists(drive) || Same(full, drive) || File.Exists(full))
            return "options.error.invalid";

        // Never the data folder — inside it, or so large that it holds it.
        if (Inside(full, DataDir) || Inside(DataDir, full))
            return "options.error.data";

        // The current install is accepted even though it holds files, so an update can go over
        // itself.
        if (existing is not null && Same(full, existing.Location))
            return null;

        // Driver re-install over its own folder — only data in it, which a fresh install keeps.
        if (Driver && Same(full, DefaultDir) && Directory.Exists(full) && DriverData.OnlyData(full))
            return null;

        // Only a missing or empty folder passes from here on.
        return !Directory.Exists(full) || !Directory.EnumerateFileSystemEntries(full).Any()
            ? null
            : "options.error.full";
    }

    /// <summary>Move whatever data still lives in the folder being installed into over to the data folder. A file that cannot be moved stays put and is reported.</summary>
    public static string? Rescue()
    {
        if (!Driver)
            return null;

        var stuck = DriverData.Move(DefaultDir, DataDir);
        // Only the first file that could not be moved is shown.
        return stuck.Count == 0 ? null : Localization.Translate("install.error.data") + "\n" + stuck[0];
    }

    /// <summary>The folder a path actually installs into — inside the picked one, under its own name, when the picked one already holds something, so a re-install can never overwrite or delete what was there. An empty folder is taken as the answer to "where?".</summary>
    public static string Suggest(string picked) =>
        Directory.EnumerateFileSystemEntries(picked).Any() && !Same(picked, DefaultDir)
            ? Path.Combine(picked, PackageId)
            : picked;

    /// <summary>Run the embedded setup silently into the chosen folder and report as it goes. The returned string is null on success, otherwise what went wrong — kept rather than thrown so the page can show it in place instead of leaving the user on a spinner.</summary>
    public static async Task<string?> Install(Choices choices, IProgress<Tick> report)
    {
        if (!HasPayload)
            return Localization.Translate("install.error.payload");

        // Eight hex digits of a fresh Guid give each run its own work folder.
        var work = Path.Combine(Path.GetTempPath(), "LorbeniaSetup-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(work);
            var setup = Path.Combine(work, "Setup.exe");
            report.Report(new Tick(2, Localization.Translate("install.prepare")));

            // First, or the copy stops on the first .exe it cannot replace.
            if (IsRunning(choices.Dir))
            {
                report.Report(new Tick(3, Localization.Translate("install.close")));
                // Off the UI thread — waiting for the process to be gone blocks.
                await Task.Run(() => Release(choices.Dir));
            }

            // Move data still in the install folder out to the data folder first,
            // so the install does not take it with it.
            var rescued = Rescue();
            if (rescued is not null)
                return rescued;

            // The null-forgiving operator relies on the HasPayload check at the top.
            await using (var payload = Self.GetManifestResourceStream("payload")!)
            await using (var file = File.Create(setup))
                await payload.CopyToAsync(file);

            // The setup logs each file it writes, once, and states the total — so
            // progress is read from that output.
            File.Delete(LogPath);
            // The old log was deleted just above. Follow starts reading at offset 0, so a previous
            // run's lines must not be replayed as progress.
            using var process = Process.Start(new ProcessStartInfo(setup)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "--silent", "--verbose", "--log", LogPath, "--installto", choices.Dir },
            })!;

            // Following starts before the wait so progress streams while the setup runs. It is
            // awaited after exit so the last lines land before the 98 tick.
            var follow = Follow(process, report);
            await process.WaitForExitAsync();
            await follow;

            // Failure appends the last [ERROR] line from the log, when there is one.
            if (process.ExitCode != 0)
                return Failure(process.ExitCode);

            report.Report(new Tick(98, Localization.Translate("install.finish")));
            // This runs after the setup has exited, because it rewrites the shortcuts the setup
            // created.
            Apply(choices);
            Legal.Write(new[] { "eula", "terms", "privacy" }, @"Software\Lorbenia\Legal");
            report.Report(new Tick(100, Localization.Translate("install.finish")));
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
        {
            return e.Message;
        }
        finally
        {
            // A cleanup failure is swallowed. A leftover temp folder never turns a finished
            // install into an error.
            try { Directory.Delete(work, recursive: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Bring the app back up from the folder it was just installed into.</summary>
    public static void Launch(string dir)
    {
        try
        {
            Process.Start(new ProcessStartInfo(AppExe(dir))
            {
                WorkingDirectory = Path.Combine(dir, "current"),
                UseShellExecute = true,
            });
        }
        catch (Win32Exception) { }
    }

    public static void ShowLog()
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + LogPath + "\"") { UseShellExecute = true });
        }
        catch (Win32Exception) { }
    }

    /// <summary>Map one line of the setup's own log to a step on the wizard's own scale: a percentage and what is being done — files N of T, then the shortcuts and the registration. One wizard, not one for the payload and another for this.</summary>
    public static Tick? Read(string line, ref int total)
    {
        var found = Total().Match(line);
        if (found.Success)
            total = int.Parse(found.Groups[1].Value);

        var entry = Entry().Match(line);
        // Entry lines seen before the total is known are dropped. This also keeps the division
        // away from zero.
        if (entry.Success && total > 0)
        {
            // N is zero-based, so adding 1 gives a count, capped at the total. With T = 200 and N
            // = 49, index is 50 and the bar reads 6 + 78 × 50 / 200 = 25.5.
            var index = Math.Min(total, int.Parse(entry.Groups[1].Value) + 1);
            // Files fill the band from 6 to 84. The fixed steps that follow (88, 92, 96, 98, 100)
            // sit above it, so the bar never moves backwards.
            return new Tick(6 + 78.0 * index / total, Localization.Translate("install.files", index, total));
        }

        if (line.Contains("shortcut", StringComparison.OrdinalIgnoreCase))
            return new Tick(88, Localization.Translate("install.shortcuts"));
        if (line.Contains("--veloapp-install", StringComparison.Ordinal))
            return new Tick(92, Localization.Translate("install.register"));
        // The setup announces the uninstall record before writing it, so it moves
        // the bar instead of waiting on the registry.
        if (line.Contains("Writing uninstall registry key", StringComparison.Ordinal))
            return new Tick(96, Localization.Translate("install.register"));
        return null;
    }

    /// <summary>The running copies whose executable came from this install folder — the image name alone would also catch another install.</summary>
    private static List<Process> Running(string dir) =>
        [.. Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)).Where(p => Owns(p, dir))];

    private static bool Owns(Process process, string dir)
    {
        try
        {
            // Any executable under the folder, including the current subfolder, belongs to this
            // install.
            return process.MainModule?.FileName is { } path && Inside(path, dir);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            // Without a handle there is no path to compare.
            return false;
        }
    }

    private static void Release(string dir)
    {
        foreach (var process in Running(dir))
        {
            try
            {
                // The whole tree is killed, so child processes also release their files.
                process.Kill(entireProcessTree: true);
                // The wait is bounded at 8 seconds. A process that outlives it is left, and the
                // copy may then stop on its locked files.
                process.WaitForExit(8000);
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
        }
    }

    /// <summary>Poll the installer's log, from the offset already read, until the child exits, then catch up on what was written after the last poll.</summary>
    private static async Task Follow(Process process, IProgress<Tick> report)
    {
        var position = 0L;
        var total = 0;
        var tail = "";
        while (!process.HasExited)
        {
            tail = Drain(ref position, ref total, tail, report);
            // The log is polled every 120 ms.
            await Task.Delay(120);
        }
        // One last read catches lines written between the final poll and exit.
        Drain(ref position, ref total, tail, report);
    }

    private static string Failure(int code)
    {
        var message = Localization.Translate("install.error.exit", code);
        var reason = File.Exists(LogPath)
            ? File.ReadLines(LogPath).LastOrDefault(l => l.Contains("[ERROR]", StringComparison.Ordinal))
            : null;
        // The 7 skips the length of "[ERROR]" itself, leaving only the message after it.
        return reason is null ? message : message + "\n" + reason[(reason.IndexOf("[ERROR]", StringComparison.Ordinal) + 7)..].Trim();
    }

    private static string Drain(ref long position, ref int total, string tail, IProgress<Tick> report)
    {
        if (!File.Exists(LogPath))
            return tail;

        // The setup still holds the log open for writing. Without ReadWrite sharing this open
        // would fail while it runs.
        using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            stream.Seek(position, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            var text = tail + reader.ReadToEnd();
            // The next poll resumes from this byte offset, so no line is reported twice.
            position = stream.Position;

            var lines = text.Split('\n');
            // The last piece has no newline yet. It may be half a line, so it is carried into the
            // next poll and parsed only once it is whole. When the text ends in a newline, the
            // carried piece is empty.
            tail = lines[^1];
            foreach (var line in lines[..^1])
            {
                var tick = Read(line, ref total);
                if (tick is not null) report.Report(tick);
            }
        }
        return tail;
    }

    /// <summary>Everything the setup does not do by itself: the shortcuts' app id and target, and the start-with-Windows entry.</summary>
    static void Apply(Choices choices)
    {
        // The shortcut is only removed here when the user opted out. Creating it is left to the
        // setup.
        if (!choices.Shortcut && File.Exists(ShortcutPath))
            File.Delete(ShortcutPath);

        Shortcuts.Fix(
            new[] { ShortcutPath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Title + ".lnk") }
                .Where(File.Exists),
            Shortcuts.Aumid(PackageId), AppExe(choices.Dir));

        // CreateSubKey also opens an existing Run key. DeleteValue is told not to throw when the
        // entry is absent.
        using var run = Registry.CurrentUser.CreateSubKey(Run)!;
        if (choices.Startup)
            run.SetValue(Title, "\"" + AppExe(choices.Dir) + "\" --autostart");
        else
            run.DeleteValue(Title, throwOnMissingValue: false);
    }

    /// <summary>A value the build stamped into the assembly metadata under the given key, or the fallback.</summary>
    static string Meta(string key, string fallback) =>
        Self.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value ?? fallback;

    /// <summary>
    /// The trailing backslash keeps a sibling with a longer name from matching, so C:\Lorbenia2 is
    /// never Inside C:\Lorbenia. A path also counts as Inside itself.
    /// </summary>
    static string Norm(string path) => Path.GetFullPath(path).TrimEnd('\\', '/') + '\\';
    static bool Same(string a, string b) => string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
    static bool Inside(string path, string parent) => Norm(path).StartsWith(Norm(parent), StringComparison.OrdinalIgnoreCase);
}
