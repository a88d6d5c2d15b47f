using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Settings;
using Lorbenia.Core.Shell;
using Lorbenia.Hardware;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>
/// The owner's white-label settings: logo, colours, receipt layout, business
/// profile. Stored as one JSON blob so the tenant can grow fields without a schema.
/// </summary>
public static class Branding
{
    /// <summary>
    /// Read once when the class is first touched, so the last session's branding is there before
    /// the server answers.
    /// </summary>
    public static JsonObject Settings { get; private set; } = Read();

    /// <summary>Fired after a logo/theme change so views pick it up without restart.</summary>
    public static event Action? Changed;

    /// <summary>The tray icon, kept so a new brand icon reaches it too.</summary>
    public static TrayIcon? Tray { get; set; }

    // Palette presets the owner may pick instead of typing a custom colour.
    // "custom" uses the free-form custom_color value.
    private static readonly Dictionary<string, string> presets = new()
    {
        ["red"] = "#DC2626", ["green"] = "#16A34A", ["cyan"] = "#0891B2",
        ["yellow"] = "#CA8A04", ["purple"] = "#9333EA", ["orange"] = "#EA580C",
        ["gold"] = "#B8860B",
    };

    private static JsonObject Read()
    {
        // A stored blob that is malformed, or valid JSON but not an object, gives an empty object
        // instead of failing type initialisation.
        try { return JsonNode.Parse(Lorbenia.Desktop.Infrastructure.Services.Settings.Flag("tenant_settings", "{}")) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    /// <summary>
    /// Keeps the server's value when it sends one, otherwise the copy from the
    /// last session, so an empty "{}" does not wipe the logo and accent.
    /// </summary>
    public static async Task Use(JsonObject? next)
    {
        // A null or empty object keeps the current Settings and leaves the stored copy untouched.
        // Anything with at least one key replaces both.
        if (next is { Count: > 0 })
        {
            Settings = next;
            Lorbenia.Desktop.Infrastructure.Services.Settings.SetFlag("tenant_settings", next.ToJsonString());
        }
        // This runs even when nothing new came, so the cached copy is re-applied at start-up.
        Lorbenia.Desktop.Infrastructure.Services.Settings.UseTenant(Settings.Obj("system"), Settings.Obj("branding"));
        await Apply(Settings.Obj("branding"));
        // Raised only after Apply has finished, so listeners see the new resources and icon.
        Changed?.Invoke();
    }

    private static async Task Apply(JsonObject b)
    {
        var app = Application.Current;
        if (app is null) return;

        // The brand gets its own keys so it never collides with Avalonia's
        // own resources. Three sets: light and dark for the app's own shades,
        // and one for what does not depend on the theme.
        var light = new ResourceDictionary();
        var dark = new ResourceDictionary();
        var dict = new ResourceDictionary();

        var style = b.Str("style");
        // An unknown or missing style gives "", which fails TryParse below and leaves the accent
        // null.
        var color = style == "custom" ? b.Str("custom_color") : presets.GetValueOrDefault(style, "");
        Color? accent = Color.TryParse(color, out var custom) ? custom : null;

        if (app.Styles.OfType<FluentTheme>().FirstOrDefault() is { } fluent)
        {
            // Fluent's accent moves with the brand, falling back to the stock blue.
            fluent.Palettes[ThemeVariant.Light].Accent = accent ?? Color.Parse("#0072DC");
            // Dark uses the accent 18% toward white. For red #DC2626 (220,38,38) that is
            // (226,77,77).
            fluent.Palettes[ThemeVariant.Dark].Accent = accent is { } c ? Mix(c, 255, .18) : Color.Parse("#0088FF");
        }

        // With no accent, no Bk colour keys go into the new dictionary. Because the old one is
        // removed below, the previous brand's colours do not linger.
        if (accent is { } primary)
        {
            Palette(light, primary, dark: false);
            Palette(dark, primary, dark: true);
            dict["BkGlossyPrimary"] =
                Gradient(false, (0, Mix(primary, 255, .18)), (1, primary));
            dict["BkGlossyPrimaryHover"] =
                Gradient(false, (0, Mix(primary, 255, .26)), (1, Mix(primary, 255, .06)));
            dict["BkHero"] =
                Gradient(true, (0, Mix(primary, 255, .2)), (.5, primary), (1, Mix(primary, 0, .45)));
        }
        // Each theme gets its own logo.
        var lightLogo = await Image(b.Str("logo_light"));
        // A missing or failed logo leaves BkLogo unset for that theme only.
        if (lightLogo is not null) light["BkLogo"] = new ImageBrush(lightLogo)
            { Stretch = Stretch.Uniform, AlignmentX = AlignmentX.Left };
        var darkLogo = await Image(b.Str("logo_dark"));
        if (darkLogo is not null) dark["BkLogo"] = new ImageBrush(darkLogo)
            { Stretch = Stretch.Uniform, AlignmentX = AlignmentX.Left };

        dict.ThemeDictionaries[ThemeVariant.Light] = light;
        dict.ThemeDictionaries[ThemeVariant.Dark] = dark;

        // Swapped by identity, so repeated Use calls replace the brand dictionary instead of
        // stacking copies.
        if (applied is not null) app.Resources.MergedDictionaries.Remove(applied);
        app.Resources.MergedDictionaries.Add(dict);
        applied = dict;

        // Recompute the theme so the new accent lands at once, then the icon.
        App.ApplyTheme();
        // Runs after the resources are merged, so the icon work never delays the colours.
        await Icon();
    }

    private static void Palette(ResourceDictionary r, Color c, bool dark)
    {
        // In dark the chip wants a lighter version of the same colour; in light
        // it is the colour itself.
        var solid = dark ? Mix(c, 255, .18) : c;
        r["BkAccentColor"] = solid;
        r["BkAccent"] = new SolidColorBrush(solid);
        // Text on the tinted chip: lighter in dark, darker in light.
        r["BkAccentText"] = new SolidColorBrush(dark ? Mix(c, 255, .4) : Mix(c, 0, .16));
        // Dark softs are the solid colour at alpha 38 and 64 (about 15% and 25%). Light softs are
        // opaque tints 92% and 82% toward white.
        r["BkAccentSoft"] = new SolidColorBrush(dark ? Color.FromArgb(38, solid.R, solid.G, solid.B) : Mix(c, 255, .92));
        r["BkAccentSoftStrong"] = new SolidColorBrush(dark ? Color.FromArgb(64, solid.R, solid.G, solid.B) : Mix(c, 255, .82));
    }

    /// <summary>
    /// Linear step from c toward target: amount 0 returns c and 1 returns target, and amounts in
    /// 0..1 stay in byte range. Alpha is dropped, so the result is always opaque. Example:
    /// (220,38,38) 40% toward 255 gives (234,125,125).
    /// </summary>
    private static Color Mix(Color c, byte target, double amount) => Color.FromRgb(
        (byte)Math.Round(c.R + (target - c.R) * amount),
        (byte)Math.Round(c.G + (target - c.G) * amount),
        (byte)Math.Round(c.B + (target - c.B) * amount));

    /// <summary>
    /// Runs top to bottom, or top-left to bottom-right when diagonal. Stops are relative offsets in
    /// 0..1, added in the order given.
    /// </summary>
    private static LinearGradientBrush Gradient(bool diagonal, params (double At, Color Color)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(diagonal ? 1 : 0, 1, RelativeUnit.Relative),
        };
        foreach (var (at, color) in stops)
            brush.GradientStops.Add(new GradientStop(color, at));
        return brush;
    }

    /// <summary>
    /// An empty url returns null without touching the cache.
    /// </summary>
    private static Task<Bitmap?> Image(string url) =>
        // Logos are drawn small and the asset may be a needlessly large upload;
        // decoding at display size keeps every screen from holding the original.
        url.Length == 0 ? Task.FromResult<Bitmap?>(null) : Lorbenia.Desktop.Infrastructure.ImageCache.Load(url, 640);

    /// <summary>Receipt layout with the live profile merged in, ready to print.</summary>
    public static async Task<ReceiptStyle> Receipt(int printerWidth)
    {
        var r = Settings.Obj("receipt");
        var profile = Settings.Obj("profile");
        var system = Settings.Obj("system");
        // A blank draft exists only so the layout's Paper and On can be read before the profile
        // values are filled in.
        var draft = new ReceiptStyle(r, "", "", "", "", "", "", "", null, false, "", "", "");
        // The width the printer actually prints, the receipt's paper as the fallback.
        var width = PrinterConfig.Effective(printerWidth, draft.Paper);
        var app = Settings.Obj("platform").Str("app_url");
        // The receipt addresses tenants as "<sub>.<host>", so a scheme in
        // app_url is stripped. The "://" search must not run when no scheme
        // is present.
        if (app.Contains("://", StringComparison.Ordinal)) app = app[(app.IndexOf("://", StringComparison.Ordinal) + 3)..];

        var sub = profile.Str("subdomain");
        // No subdomain means the host has no printable address at all, so the
        // link is dropped rather than printed as a bare "/r/" that leads
        // nowhere.
        var url = sub.Length > 0 && app.Length > 0 ? $"https://{sub}.{app.TrimEnd('/')}/r/" : "";

        // JsonNode.ToString gives "true" for both a JSON true and the string "true". Otherwise the
        // order is GST, then tax_name, then PPN.
        var tax = system["gst"]?.ToString() == "true"
            ? "GST" : system.Str("tax_name") is { Length: > 0 } t ? t : "PPN";

        // 203 dpi: 58mm carries 384 dots, 80mm carries 576.
        var logo = draft.On("h_logo") && EscPos.LogoDots(width) > 0
            ? await Raster(profile.Str("logo_url"), EscPos.LogoDots(width))
            : null;
        // A country missing from the table leaves both the registration label and the title empty.
        var letter = Lorbenia.Core.Pos.ReceiptStyle.Countries.TryGetValue(system.Str("tax_country"), out var t2) ? t2 : ("", "");
        // A copy of the draft, so the layout read from r carries over unchanged.
        return draft with
        {
            Address = profile.Str("address"), City = profile.Str("city"),
            Country = profile.Str("country"), Phone = profile.Str("phone"), Email = profile.Str("email"),
            TaxName = tax, Url = url, Logo = logo,
            // The watermark is platform's call, not the office's.
            Watermark = Settings.Obj("platform").Bool("receipt_watermark"),
            TaxRegLabel = letter.Item1,
            TaxRegNo = system.Str("tax_reg_no"),
            TaxTitle = letter.Item2
        };
    }

    /// <summary>The logo as "data:image/png;base64,..." for the HTML receipt.</summary>
    public static async Task<string> LogoData(ReceiptStyle style, int paper)
    {
        var url = Settings.Obj("profile").Str("logo_url");
        // The on-screen preview is PNG, not the monochrome raster.
        if (!style.On("h_logo") || url.Length == 0) return "";
        // 80mm and wider decode at 576, 76–79mm at 480, anything narrower at 384.
        var bitmap = await ImageCache.Load(url, paper >= 80 ? 576 : paper >= 76 ? 480 : 384);
        // A failed load gives "", and the HTML receipt then has no logo.
        if (bitmap is null) return "";

        using var ms = new MemoryStream();
        bitmap.Save(ms, new PngBitmapEncoderOptions());
        return $"data:image/png;base64,{Convert.ToBase64String(ms.ToArray())}";
    }

    /// <summary>
    /// Resized to the slot the print width affords, then reduced to a
    /// monochrome raster for the printer.
    /// </summary>
    private static async Task<ReceiptLogo?> Raster(string url, int dots)
    {
        // Nothing to draw, or a fetch that failed: the caller treats a null
        // logo as "print the text layout".
        if (url.Length == 0) return null;
        // Decoded at the dot width, so the raster never exceeds what the head can print.
        var bitmap = await ImageCache.Load(url, dots);
        if (bitmap is null) return null;

        var (w, h) = (bitmap.PixelSize.Width, bitmap.PixelSize.Height);
        // Copy the pixels (BGRA) out as tightly packed rows, so LogoRaster
        // works on a managed array.
        var stride = w * 4;
        // Four bytes per BGRA pixel, no padding. A 384×120 logo gives a 1536-byte stride and
        // 184,320 bytes.
        var pixels = new byte[stride * h];
        // CopyPixels writes through a pointer, so it goes through unmanaged memory. The finally
        // frees it even when the copy throws.
        var handle = System.Runtime.InteropServices.Marshal.AllocHGlobal(pixels.Length);
        try
        {
            bitmap.CopyPixels(new PixelRect(0, 0, w, h), handle, pixels.Length, stride);
            System.Runtime.InteropServices.Marshal.Copy(handle, pixels, 0, pixels.Length);
        }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(handle); }

        return LogoRaster.From(pixels, w, h, stride);
    }

    /// <summary>
    /// True when the tenant chose an icon. Without one the office logo is
    /// drawn at toast size, and a wide wordmark or one on a plain background
    /// lands on the icon as a small solid blob in the corner.
    /// </summary>
    public static bool OwnIcon => Lorbenia.Desktop.Infrastructure.Services.Settings.Flag("brand_icon", "") == "true";

    public static async Task Icon()
    {
        var icon = Settings.Obj("branding").Str("icon");
        string? file = null;
        WindowIcon? win;
        // Without OwnIcon the load is skipped. A load that fails also falls back to the app's
        // icon.
        if (OwnIcon && await Lorbenia.Desktop.Infrastructure.ImageCache.Load(icon, 256) is { } bitmap)
        {
            // Convert the cached bitmap into a single-layer .ico on a writable path.
            Directory.CreateDirectory(folder);
            // Always the same path, overwritten on every brand change.
            file = Path.Combine(folder, "icon.ico");
            using (var png = new MemoryStream())
            {
                bitmap.Save(png, new PngBitmapEncoderOptions());
                await File.WriteAllBytesAsync(file, Ico(png.ToArray(),
                    bitmap.PixelSize.Width, bitmap.PixelSize.Height));
            }
            win = new WindowIcon(file);
        }
        else
        {
            // No tenant icon: the app's own.
            win = new WindowIcon(AssetLoader.Open(new Uri("avares://Lorbenia.Desktop/Assets/icon.ico")));
        }
        // Only set when a classic desktop lifetime already has a main window. Otherwise the window
        // keeps its icon.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life
            && life.MainWindow is { } window)
            window.Icon = win;
        if (Tray is { } tray) tray.Icon = win;

        // The shortcuts carry the tenant icon too.
        Shortcuts(file);
    }

    /// <summary>
    /// A single-image ICO holding a PNG: a 6-byte header (reserved 0, type 1 for icon, one image),
    /// then one 16-byte directory entry, then the PNG bytes.
    /// </summary>
    static byte[] Ico(byte[] png, int width, int height)
    {
        using var output = new MemoryStream();
        using (var writer = new BinaryWriter(output))
        {
            writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
            // A byte cannot hold 256, and the ICO format writes 0 to mean 256.
            writer.Write((byte)(width >= 256 ? 0 : width));
            writer.Write((byte)(height >= 256 ? 0 : height));
            // No colour table and a reserved zero, then one plane at 32 bits per pixel.
            writer.Write((byte)0); writer.Write((byte)0);
            writer.Write((short)1); writer.Write((short)32);
            writer.Write(png.Length);
            // The image starts right after the 6-byte header and the 16-byte entry.
            writer.Write(22);
            writer.Write(png);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Fixes the desktop and Start Menu shortcuts: their app id and icon.
    /// </summary>
    static void Shortcuts(string? iconFile)
    {
        // Only the installed app touches the shortcuts.
        var exe = Environment.ProcessPath ?? "";
        // A case-insensitive substring test on the process path. An unknown path ("") never
        // matches, so nothing is touched.
        if (!exe.Contains("LorbeniaDesktop", StringComparison.OrdinalIgnoreCase)) return;
        // Both locations: the desktop one is what the office staff actually see.
        Lorbenia.Core.Shell.Shortcuts.Fix(new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        }.Where(Directory.Exists).Select(r => Path.Combine(r, "Lorbenia.lnk")).Where(File.Exists),
         "velopack.LorbeniaDesktop", iconFile is not null && File.Exists(iconFile) ? iconFile : exe);
    }

    /// <summary>
    /// Where the tenant-chosen icon is cached. A writable directory: the install
    /// folder may be read-only.
    /// </summary>
    private static readonly string folder = Path.Combine(LocalSettings.Directory, "brand");

    // The brand dictionary last merged into Application.Resources, kept by
    // identity so a change swaps this one dictionary and leaves the rest alone.
    private static ResourceDictionary? applied;
}
