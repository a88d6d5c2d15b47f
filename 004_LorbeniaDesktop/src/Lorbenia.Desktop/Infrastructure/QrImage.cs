using System.IO;
using Avalonia.Media.Imaging;
using QRCoder;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>Print-ready QR code: clean white quiet zone, modules on a uniform
/// 12-pixel pitch.</summary>
public static class QrImage
{
    public static Bitmap From(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // At 12 pixels per module, a 25-module code with four-module quiet zones is (25 + 8) × 12
        // = 396 pixels square.
        var png = new PngByteQRCode(data).GetGraphic(pixelsPerModule: 12, drawQuietZones: true);
        return new Bitmap(new MemoryStream(png));
    }
}
