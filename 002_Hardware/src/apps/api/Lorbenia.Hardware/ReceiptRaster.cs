namespace Lorbenia.Hardware;

using Lorbenia.Core.Pos;

/// <summary>Prints a ready 1-bit image (rows packed MSB first, 1 = ink) centered on the receipt, sent in bands of
/// <see cref="BandRows"/> rows, with an optional drawer kick and a cut or feed at the end.</summary>
public static class ReceiptRaster
{
    /// <summary>Rows per printing band.</summary>
    public const int BandRows = 128;

    /// <summary>Print-head width in dots for the paper.</summary>
    public static int Dots(int paper) => PwgRaster.Papers.First(p => p.Paper == PrinterConfig.PaperOf(paper)).Dots;

    /// <summary>Base64 → 1-bit rows; invalid input is reported as "raster_invalid".</summary>
    public static byte[] Decode(string data)
    {
        try { return Convert.FromBase64String(data); }
        catch (FormatException) { throw new RasterException("raster_invalid"); }
    }

    /// <summary>Paints the image centered on the print head, the rest white, in bands of BandRows rows.</summary>
    public static byte[] ToEscPos(int width, int height, byte[] bits, int paper, bool cut, bool kick)
    {
        // First throws when the paper's width is not in PwgRaster.Papers.
        int dots = Dots(paper);
        int rowBytes = (width + 7) / 8;
        // Rows are padded to whole bytes, e.g. width 100 needs 13 bytes per row, and the data must
        // hold exactly height such rows.
        if (width <= 0 || height <= 0 || bits.Length != rowBytes * height)
            throw new RasterException("raster_invalid");
        if (width > dots)
            throw new RasterException("raster_too_wide");
        if (height > PwgRaster.MaxRows)
            throw new RasterException("too_long");

        int outRowBytes = dots / 8;
        // On 576 dots a width of 500 gives left 38. That is not a byte boundary, so each row is
        // shifted bit by bit.
        int left = (dots - width) / 2;
        var output = new EscPos(paper).Init();
        // The last band takes whatever remains; height 300 goes out as 128, 128 and 44 rows.
        for (int top = 0; top < height; top += BandRows)
        {
            int rows = Math.Min(BandRows, height - top);
            var band = new byte[outRowBytes * rows];
            for (int n = 0; n < rows; n++)
            {
                int source = (top + n) * rowBytes, target = n * outRowBytes;
                if (left % 8 == 0)
                    Array.Copy(bits, source, band, target + left / 8, rowBytes);   // aligned: a whole row copies
                else
                    for (int x = 0; x < width; x++)
                        if ((bits[source + (x >> 3)] & (128 >> (x & 7))) != 0)
                        {
                            int dot = x + left;
                            band[target + (dot >> 3)] |= (byte)(128 >> (dot & 7));
                        }
            }

            output.Raster(new ReceiptLogo(band, outRowBytes, rows));
        }

        // The drawer kick is sent before the final cut or feed.
        if (kick) output.Kick();
        return (cut ? output.Cut() : output.Feed(4)).Build();
    }
}
