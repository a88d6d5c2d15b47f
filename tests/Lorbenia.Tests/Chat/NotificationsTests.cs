using Avalonia.Headless.XUnit;
using Lorbenia.Core.Notify;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Xunit;

namespace Lorbenia.Tests.Chat;

/// <summary>The notification inbox (the workspace's "notifications" page) and the bell's live feed,
/// against the API stand-in.</summary>
[Collection("till")]
public class NotificationsTests
{
    /// <summary>
    /// The inbox starts loading when it is created, so this waits until loading ends.
    /// </summary>
    static async Task<NotificationsViewModel> Inbox()
    {
        var inbox = new NotificationsViewModel();
        await Till.Until(() => !inbox.Loading);
        return inbox;
    }

    [AvaloniaFact]
    public async Task The_inbox_filters_by_tab_status_dates_and_words_and_loads_more()
    {
        var api = await Till.SignedIn();
        lock (api.Gate)
            for (var i = 0; i < 22; i++) api.Notify("", "shop_order", "business", $"Online order #{2000 + i}", "1 item");
        using var inbox = await Inbox();
        Assert.Equal(20, inbox.Rows.Count);
        Assert.True(inbox.HasMore);
        await inbox.MoreCommand.ExecuteAsync(null);
        Assert.True(inbox.Rows.Count > 20);

        inbox.PickTabCommand.Execute("system");
        // Changing the tab reloads asynchronously.
        await Till.Until(() => !inbox.Loading && inbox.Rows.Count > 0);
        Assert.All(inbox.Rows, r => Assert.DoesNotContain("Online order", r.Title));
        Assert.True(inbox.Tabs.Single(t => t.On).Value == "system");

        inbox.PickTabCommand.Execute("all");
        inbox.PickStatusCommand.Execute("read");
        await Till.Until(() => !inbox.Loading);
        Assert.All(inbox.Rows, r => Assert.True(r.Read));

        inbox.PickStatusCommand.Execute("all");
        inbox.Search = "#2005";
        await Till.Until(() => inbox.Rows.Count == 1);
        Assert.Equal("Online order #2005", inbox.Rows[0].Title);

        // A range that ends before it starts is flagged and matches nothing.
        inbox.From = new DateTime(2026, 12, 9);
        inbox.To = new DateTime(2026, 12, 1);
        Assert.True(inbox.BadRange);
        await Till.Until(() => inbox.NoMatch);
        // Clear resets the filters back to the first page of 20.
        inbox.ClearCommand.Execute(null);
        await Till.Until(() => !inbox.Loading && inbox.Rows.Count == 20);
    }

    [AvaloniaFact]
    public async Task A_notice_opened_is_read_and_follows_its_link_and_all_are_marked_read()
    {
        var api = await Till.SignedIn();
        lock (api.Gate) api.Notify("", "shop_order", "business", "Refund asked on a sale", "", "/sales/S-1");
        using var inbox = await Inbox();
        var row = inbox.Rows.First(r => r.Title == "Refund asked on a sale");
        var opened = "";
        Services.OpenRequested += tool => opened = tool;

        await inbox.OpenCommand.ExecuteAsync(row);
        Assert.True(row.Read);
        Assert.Equal("sales", opened);

        await inbox.ReadAllCommand.ExecuteAsync(null);
        Assert.All(inbox.Rows, r => Assert.True(r.Read));
        // Marking all read also brings the bell's unread count to 0.
        Assert.Equal(0, Services.Notifier.Unread);
    }

    [AvaloniaFact]
    public async Task An_actionable_notice_is_approved_or_rejected_once()
    {
        var api = await Till.SignedIn();
        lock (api.Gate)
        {
            var asked = api.Notify("", "approval_request", "business", "Sari asks for a discount", "");
            (asked.Action, asked.ActionId, asked.ActionState) = ("approve", "t-approve", "pending");
        }
        using var inbox = await Inbox();
        var row = inbox.Rows.First(r => r.ActionId == "t-approve");
        Assert.True(row.Actionable);
        Assert.False(row.Decided);

        await inbox.RejectCommand.ExecuteAsync(row);
        // The rejection is recorded on the row and on the server.
        Assert.Equal("canceled", row.State);
        Assert.Equal("canceled", api.Notifications.Single(n => n.ActionId == "t-approve").ActionState);

        // Decided on the server already: approving afterwards changes nothing there.
        await inbox.ApproveCommand.ExecuteAsync(row);
        Assert.Equal("canceled", row.State);
        Assert.Equal("canceled", api.Notifications.Single(n => n.ActionId == "t-approve").ActionState);
    }

    [AvaloniaFact]
    public async Task Preferences_per_event_and_channel_and_quiet_hours_are_saved()
    {
        var api = await Till.SignedIn();
        using var inbox = await Inbox();
        await inbox.TogglePrefsCommand.ExecuteAsync(null);
        Assert.True(inbox.ShowPrefs);
        Assert.True(inbox.WhatsappMissing);
        // The label is matched in either language the UI may show.
        var low = inbox.Groups.SelectMany(g => g.Rows).Single(r => r.Label is "Low stock" or "Stok menipis");
        var billing = inbox.Groups.SelectMany(g => g.Rows).Single(r => r.Mandatory);
        // A mandatory event's channels cannot be edited.
        Assert.False(billing.Email.Editable);
        Assert.False(low.WhatsApp.Available);

        low.Email.On = true;
        low.Push.On = false;
        // Toggles save without a command, so the stored preferences are polled.
        await Till.Until(() => Prefs(api)["stock_low"]!["email"]!.GetValue<bool>() && !Prefs(api)["stock_low"]!["push"]!.GetValue<bool>());

        // The start is set before quiet hours are switched on, so the saved start is 21:30.
        inbox.QuietStart = new TimeSpan(21, 30, 0);
        inbox.QuietOn = true;
        await Till.Until(() => api.Prefs("u3")["quiet"]!["enabled"]!.GetValue<bool>());
        Assert.Equal("21:30", api.Prefs("u3")["quiet"]!["start"]!.GetValue<string>());
        inbox.QuietOn = false;
        await Till.Until(() => !api.Prefs("u3")["quiet"]!["enabled"]!.GetValue<bool>());
    }

    static System.Text.Json.Nodes.JsonObject Prefs(Lorbenia.Api.State api)
    {
        // Read under the lock, like every other access to the shared state.
        lock (api.Gate) return (System.Text.Json.Nodes.JsonObject)api.Prefs("u3")["events"]!;
    }

    [AvaloniaFact]
    public async Task A_new_notice_raises_the_bell_and_a_toast_and_a_stock_move_signals_a_change()
    {
        var api = await Till.SignedIn();
        var bell = Services.Notifier;
        var heard = new List<NoticeFrame>();
        var changed = new List<ChangeFrame>();
        // Only shop_order frames are counted, so other traffic does not shift the counts.
        bell.Received += frame => { if (frame.Kind == "shop_order") heard.Add(frame); };
        bell.Changed += changed.Add;
        bell.Start();
        try
        {
            await Till.Until(() => bell.Live);
            await Task.Delay(300);
            var before = bell.Unread;
            lock (api.Gate) api.Notify("", "shop_order", "business", "New online order #77", "3 items", "/shop/orders");

            await Till.Until(() => heard.Count == 1);
            Assert.Equal(before + 1, bell.Unread);
            Assert.Equal("/shop/orders", heard[0].Href);
            await Till.Until(() => Services.Toasts.Items.Any(t => t.Title == "New online order #77" && t.Tool == "orders"));

            // In the user's quiet hours a notice still counts, without a toast.
            await Services.Api.Put("/notifications/preferences", NoticePrefs.QuietPatch(true, "00:00", "23:59"));
            lock (api.Gate) api.Notify("u3", "shop_order", "business", "New online order #78", "", "/shop/orders");
            await Till.Until(() => heard.Count == 2);
            Assert.True(heard[1].Quiet);
            Assert.Equal(before + 2, bell.Unread);
            // The pause gives a toast time to appear before asserting there is none.
            await Task.Delay(300);
            Assert.DoesNotContain(Services.Toasts.Items, t => t.Title == "New online order #78");
            // Quiet hours are switched off again so later notices raise toasts.
            await Services.Api.Put("/notifications/preferences", NoticePrefs.QuietPatch(false, "00:00", "23:59"));

            // A sale move of -1 on the first store must signal a Sales change for that store.
            lock (api.Gate) api.Move(api.Stores[0].Id, api.Products[0].Id, "", -1, "sale", "test");
            await Till.Until(() => changed.Any(c => c.Has(ChangeFrame.Sales) && c.Applies(api.Stores[0].Id)));
        }
        finally
        {
            // Stopped in finally so the live feed does not run on into other tests.
            bell.Stop();
        }
    }
}
