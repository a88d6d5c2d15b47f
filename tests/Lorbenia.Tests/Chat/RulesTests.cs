using System.Text.Json.Nodes;
using Lorbenia.Core.Chat;
using Lorbenia.Core.Notify;
using Xunit;

namespace Lorbenia.Tests.Chat;

/// <summary>The rules the chat and the inbox rest on: merging messages and conversations, typing,
/// read marks, reconnecting, the inbox filter and the preference bodies.</summary>
public class RulesTests
{
    static readonly DateTimeOffset T0 = new(2026, 12, 10, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The id doubles as the text. An empty id stands for our own pending copy, which carries only
    /// its client reference.
    /// </summary>
    static ChatMessage Msg(string id, string clientRef, int minute, string author = "tenant") =>
        new(id, "c1", author, "", "text", id, null, [], clientRef, T0.AddMinutes(minute));

    /// <summary>
    /// Only the desk's read mark varies between calls; the rest is fixed filler.
    /// </summary>
    static Conversation Conv(string id, int minute, DateTimeOffset? staffRead = null) =>
        new(id, "open", "", "", "", T0.AddMinutes(minute), null, staffRead, 0, "", null, false);

    [Fact]
    public void Merge_places_by_time_replaces_our_pending_copy_and_ignores_a_repeat()
    {
        var log = new List<ChatMessage> { Msg("a", "", 0), Msg("c", "", 2) };
        Assert.Equal(new Placed(true, 1, false), Merge.Add(log, Msg("b", "", 1)));
        // A second copy of an id already in the log is not placed, and the index comes back as -1.
        Assert.Equal(new Placed(false, -1, false), Merge.Add(log, Msg("b", "", 1)));

        Assert.Equal(3, Merge.Add(log, Msg("", "r1", 5)).Index); // pending copies go last
        // The server's copy with the same client reference takes the pending copy's slot. The
        // third field turns true, and the copy lands by its time, after c at minute 2.
        Assert.Equal(new Placed(true, 3, true), Merge.Add(log, Msg("d", "r1", 3)));
        Assert.Equal(["a", "b", "c", "d"], log.Select(m => m.Id));

        // Upsert replaces x where it stands. A newer time does not move it ahead of y, and no
        // duplicate is added.
        var list = Merge.Upsert([Conv("x", 1), Conv("y", 2)], Conv("x", 3));
        Assert.Equal(["x", "y"], list.Select(c => c.Id));
        Assert.Equal(2, list.Count);
    }

    [Fact]
    public void Typing_starts_once_beats_every_three_seconds_and_stops_when_idle_or_emptied()
    {
        var sent = new List<string>();
        var typer = new TypingSender(sent.Add);
        var t = DateTime.UtcNow;
        // The first keystroke sends start. The second, a second later, sends nothing.
        typer.Keystroke(t, false);
        typer.Keystroke(t.AddSeconds(1), false);
        // At 2 s less than three seconds have passed since start, so no beat goes out yet.
        typer.Tick(t.AddSeconds(2));
        // At 4 s the beat goes out, but the last keystroke is only 3 s old, so no stop.
        typer.Tick(t.AddSeconds(4));
        // At 6.5 s the last keystroke is 5.5 s old, which counts as idle, and stop is sent.
        typer.Tick(t.AddSeconds(6.5));
        Assert.Equal(["start", "beat", "stop"], sent);
        typer.Keystroke(t.AddSeconds(7), false);
        // True means the box was emptied, and stop goes out at once without waiting for idle.
        typer.Keystroke(t.AddSeconds(8), true);
        Assert.Equal(["start", "beat", "stop", "start", "stop"], sent);

        var heard = new TypingReceiver();
        heard.Hear("staffRina", "Rina", "start", t);
        heard.Hear("botLori", "Lori", "beat", t);
        // Lori's stop removes Lori, even though Lori's earlier frame was a beat and not a start.
        heard.Hear("botLori", "Lori", "stop", t);
        // Rina's start is still heard 5 s later but gone at 6 s, so a name without a fresh frame
        // lapses between those two.
        Assert.Equal(["Rina"], heard.Names(t.AddSeconds(5)));
        Assert.Empty(heard.Names(t.AddSeconds(6)));
    }

    [Fact]
    public void A_message_is_read_once_the_desk_has_read_past_it()
    {
        var message = Msg("m", "", 5);
        Assert.Equal(Receipt.Sent, Rules.Mark(message, Conv("c", 5), false, false));
        Assert.Equal(Receipt.Sent, Rules.Mark(message, Conv("c", 5, T0.AddMinutes(4)), false, false));
        // A read mark equal to the message time counts as read.
        Assert.Equal(Receipt.Read, Rules.Mark(message, Conv("c", 5, T0.AddMinutes(5)), false, false));
        // A message still sending shows Sending even when the desk has read past its time.
        Assert.Equal(Receipt.Sending, Rules.Mark(message, Conv("c", 5, T0.AddMinutes(9)), true, false));
        Assert.Equal(Receipt.Failed, Rules.Mark(message, Conv("c", 5), true, true));
        Assert.Equal(0, Conv("c", 5).Read().Unread);
    }

    [Fact]
    public void Sockets_reconnect_with_growing_pauses_on_the_api_address()
    {
        // The pause doubles from one second and stays at 30 from the sixth attempt on.
        Assert.Equal([1, 2, 4, 8, 16, 30, 30], Enumerable.Range(1, 7).Select(a => Reconnect.Delay(a).TotalSeconds));
        // https turns into wss, and the ticket is escaped so the plus is not read as a space.
        Assert.Equal("wss://api.example/notifications/ws?ticket=a%2Bb", Reconnect.Url("https://api.example/", "a+b").AbsoluteUri);
        // Plain http turns into ws.
        Assert.Equal("ws://localhost:3110/support/chat/ws?ticket=t", SocketUrl.Chat("http://localhost:3110/", "t").AbsoluteUri);
        // Pings carry nothing for the view and parse to null.
        Assert.Null(Frame.Parse("""{"type":"ping"}"""));
        Assert.Equal("staff", Frame.Parse("""{"type":"read","conversation_id":"c","payload":{"side":"staff"}}""")!.Side);
    }

    [Fact]
    public void The_inbox_filter_asks_for_what_is_chosen_and_knows_a_reversed_range()
    {
        var plain = new NoticeFilter();
        Assert.False(plain.Active);
        Assert.StartsWith("limit=20&locale=", plain.Query(""));

        var chosen = new NoticeFilter("business", "unread", new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 9), " kopi susu ");
        Assert.True(chosen.Active);
        Assert.False(chosen.BadRange);
        Assert.StartsWith("limit=20&cursor=40&category=business&status=unread&from=2026-12-01&to=2026-12-09&q=kopi%20susu&locale=", chosen.Query("40"));
        Assert.True((chosen with { From = new DateOnly(2026, 12, 10) }).BadRange);
        Assert.False(new NoticeFilter("system").Active); // a tab alone is no filter: the plain inbox of that tab
    }

    [Fact]
    public void Change_signals_merge_and_reach_the_stores_they_name()
    {
        var sale = ChangeFrame.Parse("""{"type":"change","payload":{"areas":["sales"],"stores":["s1"]}}""")!;
        var stock = ChangeFrame.Parse("""{"type":"change","payload":{"areas":["stock"],"stores":[]}}""")!;
        Assert.True(sale.Applies("s1"));
        Assert.False(sale.Applies("s2"));
        var both = sale.Merge(stock);
        Assert.True(both.Has("sales") && both.Has("stock") && both.Applies("s2"));
        Assert.True(ChangeFrame.Everything.Has("catalog"));
        Assert.Null(ChangeFrame.Parse("""{"type":"notification.new","payload":{}}"""));
        Assert.True(NoticeFrame.Parse("""{"type":"notification.new","payload":{"id":"n","quiet":true}}""")!.Quiet);
    }

    [Fact]
    public void Preference_changes_travel_as_the_one_cell_or_the_quiet_hours()
    {
        Assert.Equal("""{"events":{"stock_low":{"email":false}}}""", NoticePrefs.Patch("stock_low", "email", false).ToJsonString());
        Assert.Equal("""{"quiet":{"enabled":true,"start":"22:00","end":"07:00"}}""", NoticePrefs.QuietPatch(true, "22:00", "07:00").ToJsonString());
        Assert.True(NoticePrefs.ValidTime("07:05"));
        Assert.False(NoticePrefs.ValidTime("7:05"));
        Assert.False(NoticePrefs.ValidTime("24:00"));
        var prefs = JsonNode.Parse("""{"events":{"stock_low":{"push":true}}}""")!.AsObject();
        Assert.True(NoticePrefs.On(prefs, "stock_low", "push"));
        Assert.False(NoticePrefs.On(prefs, "stock_low", "email"));
    }
}
