using System.Runtime.CompilerServices;
using Lorbenia.Core.Pos;

namespace Lorbenia.Hardware;

/// <summary>
/// Converts a BGRA image into the 1-bit raster ESC/POS printers accept. Each pixel is blended
/// over white and is ink wherever it is at or below the threshold. Nothing dithers.
/// </summary>
public static class LogoRaster
{
    const int MaxHeight = 240;
    const int MinContrast = 16;

    public static ReceiptLogo? From(byte[] bgra, int width, int height, int stride)
    {
        // Rows past 240 are dropped, not scaled.
        var total = Math.Min(height, MaxHeight);
        var pixels = new int[width * total];
        var levels = new int[256];
        var visible = 0;

        for (var y = 0; y < total; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Stride is in bytes; each pixel takes four bytes in B, G, R, A order.
                var i = y * stride + x * 4;
                var level = Light(bgra[i], bgra[i + 1], bgra[i + 2], bgra[i + 3]);
                pixels[y * width + x] = level;
                // Transparent pixels stay -1, stay out of the histogram and never ink.
                if (level < 0)
                    continue;

                levels[level]++;
                visible++;
            }
        }

        if (Threshold(levels, visible, pixels.Length) is not { } limit)
            return null;

        // One bit per pixel, with rows padded to whole bytes: 100 pixels take 13.
        var rowBytes = (width + 7) / 8;
        var dots = new byte[rowBytes * total];
        var inked = false;

        for (var index = 0; index < pixels.Length; index++)
            if (pixels[index] is >= 0 and <= int.MaxValue && pixels[index] <= limit)
            {
                var y = index / width;
                var x = index % width;
                // The leftmost pixel of each byte goes in the high bit.
                dots[y * rowBytes + x / 8] |= (byte)(0x80 >> x % 8);
                inked = true;
            }

        return inked ? new ReceiptLogo(dots, rowBytes, total) : null;
    }

    /// <summary>Perceived brightness; -1 when transparent. Transparent pixels are printer stock.</summary>
    static int Light(byte b, byte g, byte r, byte a)
    {
        if (a < 128)
            return -1;

        // Blended over white: black at alpha 128 gives 0 + 127 = 127.
        return (int)Math.Clamp(
            Math.Round((0.114 * b + 0.587 * g + 0.299 * r) * a / 255 + (255 - a)), 0, 255);
    }

    /// <summary>
    /// The blend's cut between unprinted and printed. Otsu splits a two-tone logo at its own
    /// valley; a field of one tone has no valley, so all of it is ink unless it covers more than
    /// nine tenths of the image, and nothing is printed when no pixel is visible.
    /// </summary>
    static int? Threshold(int[] histogram, int visible, int total)
    {
        if (visible == 0)
            return null;

        var low = Array.FindIndex(histogram, n => n > 0);
        var high = Array.FindLastIndex(histogram, n => n > 0);
        // A spread under 16 levels is treated as a single tone.
        if (high - low >= MinContrast)
            return Otsu(histogram, visible, low, high);

        // Total includes transparent pixels; long keeps the product from overflowing.
        return (long)visible * 10 <= (long)total * 9 ? high : null;
    }

    static int Otsu(int[] histogram, int visible, int low, int high)
    {
        var sum = 0L;
        for (var n = low; n <= high; n++)
            sum += (long)n * histogram[n];

        var limit = low;
        var best = -1.0;
        var belowCount = 0L;
        var belowSum = 0L;
        // Stopping before high leaves that level above the cut; the returned split is the
        // brightest level that inks.
        for (var split = low; split < high; split++)
        {
            belowCount += histogram[split];
            belowSum += (long)split * histogram[split];
            var above = visible - belowCount;
            if (belowCount == 0 || above == 0)
                continue;

            var mean = (double)belowSum / belowCount - (double)(sum - belowSum) / above;
            // Weighted by population: a tiny mode cannot outscore a real one.
            var weight = (double)belowCount * above * mean * mean;
            if (weight > best)
            {
                best = weight;
                limit = split;
            }
        }
        return limit;
    }
}
