using System.Text.Json.Nodes;
using Lorbenia.Core.Settings;
using Xunit;

namespace Lorbenia.Tests.Core;

public class SettingsTests
{
    static LocalSettings Fresh() => new(Directory.CreateTempSubdirectory().FullName);

    [Fact]
    public void Saved_values_are_validated_kept_and_read_back()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var settings = new LocalSettings(dir);
        // An unset theme reads as system.
        Assert.Equal("system", settings["theme"]);
        settings.Save("theme", "dark");
        settings.Save("ui_scale", "125");
        Assert.Throws<ArgumentException>(() => settings.Save("theme", "purple"));
        Assert.Throws<ArgumentException>(() => settings.Save("scan_sound", "yes"));

        // A new instance on the same folder reads back what was saved to disk.
        var again = new LocalSettings(dir);
        Assert.Equal("dark", again["theme"]);
        Assert.Equal(1.25, again.Scale);
        // scan_sound counts as on even though it was never saved, since the save of "yes" was
        // refused.
        Assert.True(again.Enabled("scan_sound"));
    }

    [Fact]
    public void Tenant_formats_win_and_shape_money_numbers_and_dates()
    {
        var settings = Fresh();
        // Amounts are in hundredths: 123450000 is Rp1.234.500 with dots for thousands.
        Assert.Equal("Rp1.234.500", settings.Money(123450000));
        Assert.Equal("-Rp500", settings.Money(-50000));
        // USD keeps the default comma for decimals.
        Assert.Equal("$12,30", settings.Money(1230, "USD"));

        // The unknown key is ignored.
        settings.UseTenant(new JsonObject { ["currency_format"] = "before_space", ["number_format"] = "en_plain", ["date_format"] = "yyyy-MM-dd", ["number_format_bad"] = "x" });
        Assert.Equal("Rp 1,234,500", settings.Money(123450000));
        Assert.Equal("2026-12-10", settings.Date(new DateTime(2026, 12, 10)));

        // This tenant object names no number format, so money falls back to the dotted default.
        settings.UseTenant(new JsonObject { ["date_format"] = "dd/MM/yyyy", ["rounding_mode"] = "top" });
        Assert.Equal("Rp1.235", settings.Money(123450));   // rounded up to whole rupiah
        Assert.Equal("10/12/2026", settings.Date(new DateTime(2026, 12, 10)));
    }
}
