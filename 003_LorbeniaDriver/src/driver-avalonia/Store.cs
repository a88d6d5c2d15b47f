using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lorbenia.Hardware;
using Lorbenia.Core.Shell;

namespace Lorbenia.Driver.Services;

/// <summary>
/// Where the driver keeps its files, and the JSON shape they are written in
/// (snake_case keys).
/// </summary>
public static class Store
{
    /// <summary>Moves data from the legacy folder to <see cref="Directory"/>.</summary>
    public static void Migrate()
    {
        foreach (var line in DriverData.Move(DriverData.LegacyDir, Directory)) Log.Write("migrate", line);
    }

    /// <summary>
    /// Every JsonFile builds its path from this on each access. Set it before the first Load to
    /// redirect all files.
    /// </summary>
    public static string Directory { get; set; } = DriverData.Dir;
    public static string Logs => Path.Combine(Directory, "logs");

    /// <summary>
    /// On reading, key case is ignored. On writing, nulls are left out, and enums are written as
    /// snake_case strings.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };
}

/// <summary>
/// Small JSON files kept between restarts (<see cref="Settings"/> and the job
/// queue). Each file has its own lock and is written through an atomic rename.
/// A missing file means "empty yet" and is not an error; an unreadable one is
/// set aside rather than silently thrown away.
/// </summary>
public sealed class JsonFile<T>(string name) where T : new()
{
    private readonly object gate = new();
    private string FullPath => Path.Combine(Store.Directory, name);

    /// <summary>
    /// Why the last <see cref="Load"/> did not deliver the file's value: null
    /// when the file was absent (a first run) or loaded cleanly.
    /// </summary>
    public string? Error { get; private set; }

    public T Load()
    {
        lock (gate)
        {
            Error = null;
            if (!File.Exists(FullPath)) return new T();
            try
            {
                // A file holding JSON null also yields a new T.
                return JsonSerializer.Deserialize<T>(File.ReadAllBytes(FullPath), Store.Json) ?? new T();
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // A file the parser rejects is not retried on every launch and
                // not honoured as zero either.
                Error = $"{name}: {ex.Message}";
                Log.Write("store", Error);
                try
                {
                    // The suffix is the local time. After the move, the next launch starts fresh
                    // instead of failing on the same file again.
                    File.Move(FullPath, $"{FullPath}.{DateTime.Now:yyyyMMddHHmmss}.bad", overwrite: true);
                }
                catch (Exception mv) when (mv is IOException or UnauthorizedAccessException)
                {
                    Log.Write("store", $"cannot set aside {name}: {mv.Message}");
                }
                // An empty value is returned even when the move failed, in which case the bad file
                // is met again next launch.
                return new T();
            }
        }
    }

    public void Save(T value)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Store.Directory);
            var tmp = FullPath + ".tmp";
            // FileMode.Create truncates any .tmp left by an earlier crash. Write errors are not
            // caught and reach the caller.
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, value, Store.Json);
                stream.Flush(flushToDisk: true);
            }
            // The rename comes only after the flush to disk, so a crash leaves either the old file
            // or the new one, never a partial write.
            File.Move(tmp, FullPath, overwrite: true);
        }
    }
}

/// <summary>
/// Diagnostics the driver keeps for support, as daily files under
/// <see cref="Store.Logs"/>.
/// </summary>
public static class Log
{
    private static readonly object gate = new();

    /// <summary>Appends one line to today's file. A log that cannot be written is not a failure.</summary>
    public static void Write(string area, string message)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Store.Logs);
                // Files are named by local date, one per day.
                File.AppendAllText(Path.Combine(Store.Logs, $"driver-{DateTime.Now:yyyyMMdd}.log"),
                    $"{DateTime.Now:HH:mm:ss} [{area}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deletes log files older than <paramref name="days"/>. A failure is traced
    /// and whatever is left waits for the next start.
    /// </summary>
    public static void Prune(int days = 14)
    {
        try
        {
            if (!Directory.Exists(Store.Logs)) return;
            // Age is measured by last write time against local now. With 14 days, a file untouched
            // for longer than that is deleted.
            foreach (var file in Directory.EnumerateFiles(Store.Logs, "driver-*.log")
                         .Where(f => File.GetLastWriteTime(f) < DateTime.Now.AddDays(-days)))
                File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceError("log prune failed: " + ex.Message);
        }
    }
}
