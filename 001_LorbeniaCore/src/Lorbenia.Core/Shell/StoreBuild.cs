using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lorbenia.Core.Shell;

// The store-distributed build's identity. Finding no package family reads as not
// packaged instead of as an error.
public static class StoreBuild
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref int length, System.Text.StringBuilder? name);

    /// <summary>
    /// The sizing call returns this code when the buffer is too small, and sets length.
    /// </summary>
    const int Insufficient = 122;

    // "" off MSIX or off Windows, which has no such call at all.
    public static string Family { get; } = Detect();

    public static bool Packaged => Family.Length > 0;

    // The product page in the Store client. "" when there is no product to name.
    public static string PageUrl(string productId) =>
        productId.Length == 0 ? "" : "ms-windows-store://pdp/?productid=" + Uri.EscapeDataString(productId);

    // Whether the Store client took the request. False where it is not installed, rather
    // than propagating: Process.Start throws Win32Exception with nothing registered under
    // the protocol, not just InvalidOperationException.
    public static bool OpenPage(string productId)
    {
        var url = PageUrl(productId);
        // No product id means nothing is started.
        if (url.Length == 0) return false;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    // A packaged process has its files under the local application data folder kept in a
    // twin under the package's LocalCache, so that twin path is the one to show or hand out.
    public static string Visible(string path, string localApp, string family) =>
        family.Length > 0 && path.StartsWith(localApp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(localApp, "Packages", family, "LocalCache", "Local") + path[localApp.Length..]
            : path;

    /// <summary>
    /// For a local folder L and a packaged process, L\Lorbenia\x.log becomes
    /// L\Packages\&lt;family&gt;\LocalCache\Local\Lorbenia\x.log. The separator check keeps a
    /// sibling folder such as "L2" from matching. Unpackaged, the path returns unchanged.
    /// </summary>
    public static string Visible(string path) =>
        Visible(path, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Family);

    private static string Detect()
    {
        // Off Windows the library or entry point is missing, which reads as not packaged.
        try
        {
            int length = 0;
            // The first call, with no buffer, only asks for the length. Any other result means
            // there is no package family.
            if (GetCurrentPackageFamilyName(ref length, null) != Insufficient) return "";
            var name = new System.Text.StringBuilder(length);
            return GetCurrentPackageFamilyName(ref length, name) == 0 ? name.ToString() : "";
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return ""; }
    }
}
