/*
 * Encodes an element's content as a ZXing bit matrix with no margin: QR when the element type is
 * "qr", else EAN-13 when its format is "ean13", else Code 128. It logs and returns null when the
 * writer throws WriterException or ArgumentException.
 */
using Lorbenia.Hardware;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace Lorbenia.Driver.Services;

// バーコード・QR のビットマップ化。余白は付けず、1 マスを 1 点で返す。
public static class Bars
{
    // 値はレイアウト側で検証済み。
    // ここに来る値が符号化できないときは、描けないのではなく描かないだけにする。
    public static BitMatrix Matrix(LabelElement element, string content)
    {
        var options = new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 };
        var format = element.Type == "qr" ? BarcodeFormat.QR_CODE
            : element.Format == "ean13" ? BarcodeFormat.EAN_13 : BarcodeFormat.CODE_128;
        try
        {
            // Asking for a 1×1 size lets the writer use its minimum size, so each module comes
            // back as one cell.
            return new MultiFormatWriter().encode(content, format, 1, 1, options);
        }
        catch (Exception e) when (e is WriterException or ArgumentException)
        {
            Log.Write("label", "barcode rejected: " + e.Message);
            return null;
        }
    }
}
