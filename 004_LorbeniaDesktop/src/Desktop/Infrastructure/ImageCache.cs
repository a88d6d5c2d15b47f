namespace Lorbenia.Desktop.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Lorbenia.Core.Settings;

/// <summary>
/// Product art: fetched once, kept on disk and decoded to the width asked for. Relative references
/// resolve against the server — `/seed/…` under its public directory — and every empty answer or
/// network failure is a `null` the caller paints instead, because a catalog without a picture is a
/// supported state here rather than an error.
/// </summary>
public static class ImageCache
{
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly Dictionary<string, Task<Bitmap?>> loaded = new();
    private static readonly string folder = Path.Combine(LocalSettings.Directory, "img");

    public static Task<Bitmap?> Load(string? url, int width = 360)
    {
        if (string.IsNullOrWhiteSpace(url)) return Task.FromResult<Bitmap?>(null);
        // The same url and width share one task, so concurrent callers make one fetch. A null
        // result stays cached for the life of the process.
        lock (loaded)
            return loaded.TryGetValue($"{url}@{width}", out var job)
                ? job
                : loaded[$"{url}@{width}"] = Fetch(url, width);
    }

    private static async Task<Bitmap?> Fetch(string url, int width)
    {
        // The first 24 hex characters, 96 bits of the SHA-256, name the file. Width is not part of
        // the name, so one download serves every width.
        var file = Path.Combine(folder,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).Substring(0, 24) + ".img");
        try
        {
            if (!File.Exists(file))
            {
                // The "http" prefix also matches https.
                var bytes = await http.GetByteArrayAsync(url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? new Uri(url)
                    : new Uri(new Uri(Lorbenia.Core.Net.Endpoint.Base), (url.StartsWith("/seed/") ? "public" + url : url).TrimStart('/')));
                Directory.CreateDirectory(folder);
                await File.WriteAllBytesAsync(file, bytes);
            }
            await using var stream = File.OpenRead(file);
            // Decoding happens on every call that isn't cached in memory; the disk copy holds the
            // original bytes.
            return Bitmap.DecodeToWidth(stream, width);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException or UriFormatException or ArgumentException or InvalidOperationException) { return null; }
    }
}
