using Lorbenia.Hardware;
using Xunit;

namespace Lorbenia.Tests.Hardware;

public class RasterTests
{
    /// <summary>A CUPS RaS2 job with one page per entry: 1 bpp black, 203 dpi, each row given whole.</summary>
    static byte[] Pwg(int width, params byte[][][] pages)
    {
        var d = new List<byte>("RaS2"u8.ToArray());
        foreach (var rows in pages)
        {
            // A fixed 1796-byte header per page. Fields are written big-endian at their offsets.
            var header = new byte[1796];
            void Word(int at, int v) { header[at] = (byte)(v >> 24); header[at + 1] = (byte)(v >> 16); header[at + 2] = (byte)(v >> 8); header[at + 3] = (byte)v; }
            // Resolution, width, height, bits per pixel, bytes per row (384 dots gives 48) and
            // colour space 3.
            Word(276, 203); Word(372, width); Word(376, rows.Length); Word(388, 1); Word(392, width / 8); Word(400, 3);
            d.AddRange(header);
            // Line-repeat byte 0 means the row is used once. 257 - n marks n literal bytes, e.g.
            // 48 bytes gives 209.
            foreach (var row in rows) { d.Add(0); d.Add((byte)(257 - row.Length)); d.AddRange(row); }
        }
        return [.. d];
    }

    [Fact]
    public void PwgRasterBecomesEscPosRaster()
    {
        var blank = new byte[48];
        var ink = Enumerable.Repeat((byte)0xF0, 48).ToArray();
        var page = new[] { blank, ink, ink, blank };
        var job = PwgRaster.ToEscPos(Pwg(384, page, page), 58, cut: true);

        // Blank rows are trimmed, the copy is found and cut off on its own.
        byte[] image = [0x1D, 0x76, 0x30, 0x00, 48, 0, 2, 0, .. ink, .. ink];
        byte[] cut = [0x1D, 0x56, 0x42, 0x00];
        // ESC @ comes once at the start. Each copy is then its own image followed by a cut.
        Assert.Equal([0x1B, 0x40, .. image, .. cut, .. image, .. cut], job);

        // 76 mm printers get no raster at all, so the job is refused.
        Assert.Equal("no_raster", Assert.Throws<RasterException>(() => PwgRaster.ToEscPos(Pwg(384, page), 76, true)).Message);
        // A page with no ink is refused rather than printed empty.
        Assert.Equal("blank", Assert.Throws<RasterException>(() => PwgRaster.ToEscPos(Pwg(384, [blank]), 58, true)).Message);
        Assert.Equal("not_raster", Assert.Throws<RasterException>(() => PwgRaster.ToEscPos("%PDF"u8.ToArray(), 58, true)).Message);
    }

    [Fact]
    public void DesignedBitmapIsCenteredOnTheHead()
    {
        var job = ReceiptRaster.ToEscPos(8, 1, [0xFF], 58, cut: false, kick: true);
        var band = new byte[48];
        band[23] = 0x0F; band[24] = 0xF0;   // 8 dots centered on 384 start at dot 188
        // With kick set, ESC p 0 follows the image. Without a cut, ESC d 4 feeds four lines.
        Assert.Equal([0x1B, 0x40, 0x1D, 0x76, 0x30, 0x00, 48, 0, 1, 0, .. band, 0x1B, 0x70, 0x00, 0x19, 0xFA, 0x1B, 0x64, 4], job);
        // 400 dots is wider than the 384-dot head of a 58 mm printer.
        Assert.Equal("raster_too_wide", Assert.Throws<RasterException>(() => ReceiptRaster.ToEscPos(400, 1, new byte[50], 58, false, false)).Message);
    }
}
