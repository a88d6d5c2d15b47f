using Avalonia;
using Avalonia.Media.Imaging;
using Lorbenia.Core.Pos;
using Lorbenia.Hardware;

namespace Lorbenia.Driver.Services;

/// <summary>Receipt header logos: fetched once from the tenant's https address and turned into printer dots.</summary>
public static class Logos
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>The logo scaled to <paramref name="dots"/> wide; null when it cannot be fetched or read.</summary>
    public static async Task<ReceiptLogo> Load(string url, int dots)
    {
        try
        {
            using var stream = new MemoryStream(await Http.GetByteArrayAsync(url));
            using var source = new Bitmap(stream);
            var width = Math.Min(dots, source.PixelSize.Width);
            var height = Math.Max(1, (int)Math.Round(source.PixelSize.Height * (double)width / source.PixelSize.Width));
            using var scaled = source.CreateScaledBitmap(new PixelSize(width, height), BitmapInterpolationMode.HighQuality);
            var stride = width * 4;
            var bgra = new byte[stride * height];
            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bgra.Length);
            try
            {
                scaled.CopyPixels(new PixelRect(0, 0, width, height), buffer, bgra.Length, stride);
                System.Runtime.InteropServices.Marshal.Copy(buffer, bgra, 0, bgra.Length);
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
            return LogoRaster.From(bgra, width, height, stride);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or ArgumentException or InvalidOperationException)
        {
            Log.Write("logo", $"{url}: {e.Message}");
            return null;
        }
    }
}
