using Avalonia;
using Avalonia.Media;
using Lorbenia.Core.Text;

namespace Lorbenia.Driver.ViewModels;

public static class Ui
{
    /// <summary>Device failure code to localized driver text, or the code itself when no text exists.</summary>
    public static string Reason(string code)
    {
        // An empty code gives empty text.
        if (code.Length == 0) return "";
        var key = "driver.reason." + code;
        var text = L.T(key);
        // A lookup that returns the key itself means no text exists.
        return text == key ? code : text;
    }

    /// <summary>
    /// A missing resource falls back to an empty path, never null.
    /// </summary>
    public static Geometry Icon(string name)
        => Application.Current!.TryGetResource("Icon." + name, null, out var o) && o is Geometry g
            ? g
            : Geometry.Parse("M0,0");
}
