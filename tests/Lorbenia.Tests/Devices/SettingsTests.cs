using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Lorbenia.Tests.Chat;
using Xunit;

namespace Lorbenia.Tests.Devices;

/// <summary>The settings page as the workspace opens it, on a till signed in against the API stand-in.</summary>
[Collection("till")]
public class SettingsTests
{
    static async Task<(SettingsViewModel, List<string>)> Open()
    {
        await Till.SignedIn();
        // The names of the pages relocalized while the test runs.
        var relocalized = new List<string>();
        // The page's own listener only: a window left by an earlier test would rebuild its screens.
        typeof(Services).GetField(nameof(Services.Relocalized), BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        Services.Relocalized += relocalized.Add;
        return (new SettingsViewModel(), relocalized);
    }

    [AvaloniaFact]
    public async Task Each_option_is_saved_and_applied_at_once()
    {
        var (page, relocalized) = await Open();
        var s = Services.Settings;
        // Settings are shared across the "till" collection, so the starting values are kept and
        // restored in finally.
        var before = (page.Theme, page.Scale, page.Motion, page.Touch, page.Autostart, page.AddSound, page.Language);
        try
        {
            page.Theme = before.Theme == "dark" ? "light" : "dark";   // a change either way
            page.Scale = "125";
            page.Motion = false;
            page.Touch = true;
            page.Autostart = true;
            page.AddSound = false;
            // Flipping the language either way always makes a change, which relocalizes the page.
            page.Language = before.Language == "id" ? "en" : "id";
            // Motion off is stored as reduced_motion on, hence true in the expected tuple.
            Assert.Equal((page.Theme, "125", true, true, true, false), (s["theme"], s["ui_scale"], s.Enabled("reduced_motion"),
                s.Is("touch_mode"), Startup.Enabled, s.Enabled("scan_sound")));
            Assert.Equal(page.Theme == "dark" ? ThemeVariant.Dark : ThemeVariant.Light, Avalonia.Application.Current!.RequestedThemeVariant);
            // Relocalizing follows the language change asynchronously, so it is waited for.
            await Till.Until(() => relocalized.Contains("settings"));
            Assert.Equal((page.Language, page.Language), (L.Language, s.Flag("language", "")));
        }
        finally
        {
            (page.Theme, page.Scale, page.Motion, page.Touch, page.Autostart, page.AddSound, page.Language) = before;
        }
    }

    [AvaloniaFact]
    public async Task The_update_channel_switches_and_a_check_says_this_build_updates_through_its_installer()
    {
        var (page, _) = await Open();
        // Without this startup run the updater cannot tell that this build was not installed.
        Velopack.VelopackApp.Build().Run();   // as the program starts
        await page.SwitchChannelCommand.ExecuteAsync(null);
        Assert.Equal((true, L.T("update.channel", "beta")), (page.OnBeta, page.Channel));
        // Switching twice leaves the stable channel as the other tests expect.
        await page.SwitchChannelCommand.ExecuteAsync(null);
        Assert.False(page.OnBeta);
        await page.CheckUpdateCommand.ExecuteAsync(null);
        Assert.Equal(L.T("update.dev"), page.Updater.Status);
    }

    [AvaloniaFact]
    public async Task The_connection_is_tested_and_the_tour_starts_again()
    {
        var (page, relocalized) = await Open();
        await page.TestCommand.ExecuteAsync(null);
        await Till.Until(() => Services.Toasts.Items.Any(t => t.Title == L.T("settings.test.ok")));
        page.TourCommand.Execute(null);
        Assert.False(Services.Settings.Is("onboarded"));
        Assert.Contains("settings", relocalized);
        // The tour cleared this flag; it is set back so later tests do not start the tour.
        Services.Settings.SetFlag("onboarded", true);
    }

    [AvaloniaFact]
    public async Task Unpairing_waits_for_the_offline_queue_then_frees_the_terminal()
    {
        var (page, _) = await Open();
        var api = await Lorbenia.Tests.Driver.ApiStandIn.Start();
        var device = Services.Session.Binding!.DeviceId;
        using (var db = LocalDb.Open(Services.Session.Binding))
            db.Enqueue("unpair-refused", new JsonObject { ["client_ref"] = "unpair-refused", ["no_ref"] = "K1-UNPAIR" });
        await page.UnpairCommand.ExecuteAsync(null);
        // With the queue not empty, the terminal stays bound.
        Assert.Equal(Stage.Ready, Services.Session.Stage);
        using (var db = LocalDb.Open(Services.Session.Binding))
        {
            Assert.Contains(db.FailedSales(), f => f.ClientRef == "unpair-refused");   // sent first, and refused
            // The toast counts pending and failed sales together.
            await Till.Until(() => Services.Toasts.Items.Any(t => t.Title == L.T("settings.unpair.queue", db.Pending + db.Failed)));
            // Once the failures are discarded the queue is empty and the second unpair goes
            // through.
            foreach (var failed in db.FailedSales()) db.Discard(failed.Id);
        }
        await page.UnpairCommand.ExecuteAsync(null);
        Assert.Equal(Stage.Unbound, Services.Session.Stage);
        lock (api.Gate) Assert.DoesNotContain(api.Devices, d => d.Id == device);
    }
}
