using Lorbenia.Driver.Services;
using Lorbenia.Driver.ViewModels;
using Lorbenia.Hardware;
using Xunit;

namespace Lorbenia.Tests.Driver;

[Collection("driver")]
public sealed class SettingsTests(DriverFixture f)
{
    [Fact]
    public void PrintersAndTemplatesAreSavedCleanAtOnce() => DriverFixture.Aside(dir =>
    {
        var settings = new Settings();
        settings.SetPrinter("kitchen", new PrinterConfig("network", "printer.local:9100", 58));
        // Each value here is out of range and is cleaned on save. "my shelf!" becomes "myshelf"
        // and the name is trimmed. Width 500 becomes 200 and height 2 becomes 8. Columns 9 become
        // 3, dpi 250 becomes 203, and "epl" becomes "zpl". The bogus element is dropped and
        // element width 900 becomes 200.
        settings.SaveTemplate(new LabelTemplate("my shelf!", "  Shelf  ", 500, 2, Columns: 9, Dpi: 250, Language: "epl",
            Elements: [new LabelElement("bogus", 0, 0, 5, 5), new LabelElement("name", 1, 1, 900, 3)]));
        // The default is set by the cleaned id.
        settings.Update(c => c.DefaultTemplate = "myshelf");

        // A new Settings reads from disk, which proves the values were saved.
        var again = new Settings();
        Assert.Equal("printer.local:9100", again.Printer("kitchen").Target);
        var shelf = again.Template(null);
        Assert.Equal(("myshelf", "Shelf", 200d, 8d, 3, 203, "zpl"), (shelf.Id, shelf.Name, shelf.WidthMm, shelf.HeightMm, shelf.Columns, shelf.Dpi, shelf.Language));
        Assert.Equal(200, Assert.Single(shelf.Items).W);

        again.DeleteTemplate("myshelf");
        // Deleting the default makes the first remaining template the default.
        Assert.Equal(again.Templates[0].Id, new Settings().Config.DefaultTemplate);
        foreach (var t in again.Templates) again.DeleteTemplate(t.Id);
        // Deleting every template still leaves one.
        Assert.Single(new Settings().Templates);
    });

    [Fact]
    public void UnreadableSettingsAreSetAside() => DriverFixture.Aside(folder =>
    {
        Directory.CreateDirectory(folder);
        // Truncated JSON that cannot be read.
        File.WriteAllText(Path.Combine(folder, "settings.json"), "{\"printers\": [");
        var settings = new Settings();
        Assert.NotNull(settings.LoadError);
        Assert.Equal("none", settings.Printer("receipt").Kind);
        // The unreadable file is set aside under a .bad name instead of being overwritten.
        Assert.Single(Directory.GetFiles(folder, "settings.json.*.bad"));
    });

    [Fact]
    public async Task SettingsScreenSavesChoices()
    {
        // Each property is saved or applied as it is set.
        var screen = new SettingsViewModel(null!) { Channel = "beta", ScalePort = "/dev/ttyS7", ScaleBaud = 4800, Autostart = true };
        Assert.Equal("beta", Hub.Updater.Channel);
        Assert.Equal(new DevicePort("/dev/ttyS7", 4800), new Settings().Config.Scale);
        Assert.True(Startup.Enabled);
        screen.Autostart = false;
        Assert.False(Startup.Enabled);
        await screen.CheckCommand.ExecuteAsync(null);
        // This build was not installed, so a check reports dev.
        Assert.Equal("dev", Hub.Updater.Status);
        Assert.Equal($"http://127.0.0.1:{Hub.Server.Port}", screen.AgentUrl);
        // Puts the scale back so other tests start without one.
        Hub.Settings.Update(c => c.Scale = new DevicePort());
    }
}
