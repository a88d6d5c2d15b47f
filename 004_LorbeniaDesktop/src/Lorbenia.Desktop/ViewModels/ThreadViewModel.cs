using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lorbenia.Core.Chat;
using Lorbenia.Core.Net;
using Lorbenia.Core.Settings;
using Lorbenia.Core.Shell;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// One conversation, open in place of the threads list.  Its history and its
/// typing indicator live here and die with the panel: opening the chat again
/// starts over.
/// </summary>
public sealed partial class ThreadViewModel : ViewModelBase, IDisposable
{
    private readonly ChatViewModel host;
    private readonly ChatClient client;
    private readonly ChatSocket socket;
    /// <summary>
    /// Rows mirrors this list index for index: Rows[i] always shows log[i]. Every insert, removal
    /// and clear is done to both, because Apply and Reflow use a log index straight into Rows.
    /// </summary>
    private readonly List<ChatMessage> log = [];
    private readonly TypingReceiver heard = new();
    private readonly TypingSender typer;
    private readonly DispatcherTimer clock = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };
    private int beats;
    private bool gone;

    /// <summary>
    /// The chat's own voice speaker, opened on the first playback and closed
    /// with the screen.
    /// </summary>
    private VoiceDeck? deck;
    private MessageRow? current;
    private string played = "";

    /// <summary>
    /// Records one voice note.
    /// </summary>
    private readonly VoiceRecorder recorder = new();

    public ObservableCollection<MessageRow> Rows { get; } = [];

    /// <summary>
    /// The topics offered on the empty screen, in the shop's own order.
    /// </summary>
    public ObservableCollection<Suggestion> Starters { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Draft), nameof(Title), nameof(StatusText), nameof(ShowHuman), nameof(ShowRating), nameof(Rated), nameof(Stars), nameof(StarRows), nameof(Resolved), nameof(Held))]
    public partial Conversation? Conversation { get; set; }

    // `writable` answers "may they talk", and the composer is disabled exactly
    // when it is false: a shop that switched its sales agent off gets no text
    // box and no voice button, not a box full of words nothing will answer.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Agents), nameof(Writable), nameof(VoiceAvailable), nameof(ShowMic))]
    public partial ChatConfig Config { get; set; }

    partial void OnConfigChanged(ChatConfig value) => Reflow();

    /// <summary>
    /// No conversation exists yet; the first message or topic creates one.
    /// </summary>
    public bool Draft => Conversation == null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Ready))]
    public partial bool Loading { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Ready))]
    public partial bool Failed { get; set; }

    public bool Ready => !Loading && !Failed;

    [ObservableProperty]
    public partial bool HasMore { get; set; }

    [ObservableProperty]
    public partial bool Busy { get; set; }

    [ObservableProperty]
    public partial string Text { get; set; } = "";

    /// <summary>
    /// Whitespace-only text counts as empty, so spaces alone do not report typing.
    /// </summary>
    partial void OnTextChanged(string value) =>
        typer.Keystroke(DateTime.UtcNow, value.Trim().Length == 0);

    /// <summary>
    /// What happened to the last thing the person tried, said kindly.
    /// </summary>
    [ObservableProperty]
    public partial string Notice { get; set; } = "";

    partial void OnNoticeChanged(string value) => OnPropertyChanged(nameof(HasNotice));

    /// <summary>
    /// Who is typing right now, said kindly, or the empty string when nobody
    /// is.  A string and not a flag, because saying a name is the point.
    /// </summary>
    [ObservableProperty]
    public partial string Typing { get; set; } = "";

    partial void OnTypingChanged(string value) => OnPropertyChanged(nameof(HasTyping));

    public bool HasNotice => Notice.Length > 0;

    public bool HasTyping => Typing.Length > 0;

    public bool Writable => Config.Enabled;

    public string Agents =>
        L.T(Config.AgentsOnline ? "chat.agents.online" : "chat.agents.offline");

    public string Title => Conversation is { } c
        ? Rules.Title(c, Config.Topics.FirstOrDefault(t => t.Id == c.Topic)?.Label ?? "", L.T("chat.untitled"))
        : L.T("chat.untitled");

    public string StatusText => Conversation is { } c
        ? L.T("chat.status." + c.Status)
        : L.T("chat.status.draft");

    public string Limits => L.T("chat.limits");

    /// <summary>
    /// Voice notes are offered where the recorder works and the chat can be
    /// written to.
    /// </summary>
    public bool VoiceAvailable => Voice.Supported && Writable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMic))]
    public partial bool Recording { get; set; }

    /// <summary>
    /// Whether the voice button is what the composer shows: only while no
    /// recording is running, because a recording replaces it.
    /// </summary>
    public bool ShowMic => VoiceAvailable && !Recording;

    [ObservableProperty]
    public partial string RecordClock { get; set; } = "0:00";

    public bool Resolved => Conversation?.Resolved ?? false;
    public bool Held => Conversation is { Resolved: false, Status: "waiting" or "open" };
    public bool ShowHuman => Conversation?.CanAskHuman ?? false;
    public bool ShowRating => Conversation?.Rateable ?? false;
    public bool Rated => Conversation is { Resolved: true, Rating: not null };
    public int Stars => Conversation?.Rating ?? 0;

    /// <summary>
    /// How many stars the person is picking before the rating is sent.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StarRows))]
    public partial int Score { get; set; }

    [ObservableProperty]
    public partial string Comment { get; set; } = "";

    /// <summary>
    /// Once a rating is stored, the stars show it. Until then they show the pick in progress.
    /// </summary>
    public IReadOnlyList<StarRow> StarRows =>
        [.. Enumerable.Range(1, 5).Select(n => new StarRow(n.ToString(CultureInfo.InvariantCulture), n <= (Rated ? Stars : Score)))];

    [RelayCommand]
    private void SetStars(string value) =>
        Score = int.Parse(value, CultureInfo.InvariantCulture);

    [RelayCommand]
    private async Task Rate()
    {
        // A score below 1 means no star has been picked yet.
        if (Conversation is not { Rateable: true } conversation || Score < 1 || Busy)
            return;
        Busy = true;
        try
        {
            Conversation = Keep(await client.Rate(
                conversation.Id,
                Score,
                Comment.Trim()));
        }
        catch (ApiException error)
        {
            Notice = error.Friendly;
        }
        Busy = false;
        Reflow();
    }

    [RelayCommand]
    private async Task Transcript()
    {
        if (Conversation is not { } conversation || Busy)
            return;
        Busy = true;
        try
        {
            var address = await client.Transcript(conversation.Id);
            Services.Toasts.Success(L.T("chat.transcript.sent", address), "");
        }
        catch (ApiException error)
        {
            Notice = error.Friendly;
        }
        Busy = false;
    }

    public ThreadViewModel(ChatViewModel host, ChatClient client,
        ChatSocket socket, Conversation? conversation, ChatConfig config)
    {
        this.host = host;
        this.client = client;
        this.socket = socket;
        Config = config;
        Conversation = conversation;
        typer = new TypingSender(state =>
        {
            if (Conversation is { } c)
                socket.Send(SocketUrl.Typing(c.Id, state));
        });
        clock.Tick += (_, _) => Tick();
        clock.Start();
        // Filled once from the config given here. A later config from Load does not change the
        // starters.
        foreach (var topic in config.Topics)
            Starters.Add(new Suggestion(topic.Id, topic.Label));
    }

    /// <summary>
    /// Stopped typing is said at once instead of waiting for it to time out.
    /// </summary>
    public void Blur() => typer.Stop();

    private void Tick()
    {
        typer.Tick(DateTime.UtcNow);
        ShowTyping();
        if (Recording)
        {
            RecordClock = Voice.Clock(recorder.Elapsed);
            if (Voice.Elapsed(recorder.Elapsed))
                SendVoice();
        }
        // While the socket is down the history is fetched again every ten
        // ticks, so nothing said in the meantime is missed.
        if (!socket.Live && host.IsOpen && ++beats % 10 == 0
            && Conversation is not null)
        {
            _ = Refresh();
        }
    }

    public async Task Load()
    {
        if (Conversation is not { } conversation)
            return;
        Loading = true;
        Failed = false;
        try
        {
            var opened = await client.Open(conversation.Id);
            // The server's config replaces the one the panel was opened with.
            Config = opened.Config;
            Reset(opened.Conversation, opened.Messages);
            HasMore = opened.HasMore;
        }
        catch (ApiException)
        {
            Failed = true;
        }
        Loading = false;
        // Runs even after a failed load. MarkRead returns early unless there is a conversation and
        // the panel is open.
        await MarkRead();
    }

    public async Task Refresh()
    {
        if (Conversation is not { } conversation || gone)
            return;
        try
        {
            var opened = await client.Open(conversation.Id);
            // Through the same path a line over the socket takes, so a message
            // that arrives both ways lands once and in the right place.
            foreach (var message in opened.Messages)
                Apply(message);
            Conversation = Keep(opened.Conversation);
            Reflow();
            await MarkRead();
        }
        catch (ApiException)
        {
        }
    }

    /// <summary>
    /// The open conversation has nothing unread, and a user name already known
    /// is kept over the one in the server's record.
    /// </summary>
    private Conversation Keep(Conversation next) =>
        next with { Unread = 0, UserName = Conversation?.UserName ?? next.UserName };

    private void Reset(Conversation next, IEnumerable<ChatMessage> messages)
    {
        log.Clear();
        Rows.Clear();
        Conversation = Keep(next);
        foreach (var message in messages)
            Apply(message);
        Reflow();
    }

    private void ShowTyping()
    {
        var names = heard.Names(DateTime.UtcNow);
        Typing = names is { Count: > 0 } ? L.T("chat.typing", string.Join(", ", names)) : "";
    }

    /// <summary>
    /// Fed by the sales-agent socket while this thread is the one open.
    /// </summary>
    public void Hear(Frame frame)
    {
        // Keyed on side and name together, so a staff member and a customer with the same name are
        // tracked as two typists.
        heard.Hear(frame.Side + frame.Name, frame.Name, frame.State, DateTime.UtcNow);
        ShowTyping();
    }

    public void Receive(ChatMessage message)
    {
        // A staff message ends whatever staff typing was shown, and only staff messages are worth
        // reporting as read.
        if (message.Staff)
            heard.Clear();
        Apply(message);
        Reflow();
        if (message.Staff)
            _ = MarkRead();
    }

    public void Updated(Conversation next)
    {
        Conversation = Keep(next);
        Reflow();
    }

    public void ReadBy(string side, DateTimeOffset at)
    {
        // Only staff reading our messages changes the receipts drawn under them.
        if (side != "staff" || Conversation is not { } conversation)
            return;
        Conversation = conversation with { StaffReadAt = at };
        Reflow();
    }

    public void Agent(bool online) =>
        Config = Config with { AgentsOnline = online };

    private void Apply(ChatMessage message)
    {
        var placed = Merge.Add(log, message);
        if (!placed.Changed)
            return;
        if (placed.Replaced)
        {
            // The echo of our own send replaces its row in place rather than
            // inserting a second copy below it.
            var row = Rows[placed.Index];
            row.Settle(message);
            row.LoadThumb(client);
            return;
        }
        // A message without an id is this machine speaking: pending until the
        // server's copy or an error settles it.
        var item = new MessageRow(message, pending: message.Id.Length == 0);
        Rows.Insert(placed.Index, item);
        item.LoadThumb(client);
    }

    /// <summary>
    /// What is drawn under a message is chosen by position rather than stored
    /// anywhere, so it can never be shown twice: replies under the message
    /// that offers them, choices under the newest menu after our last message,
    /// and a receipt under our own messages.
    /// </summary>
    private void Reflow()
    {
        var menu = log.FindLastIndex(m => m.Kind == "buttons");
        var mine = Bubbles.LastMine(log);
        var offered = Bubbles.Chips(log);
        var slots = Bubbles.Slots(log);
        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            // Only the newest "buttons" message gets live choices, and only if it comes after our
            // last message. A "human" choice stays live only while a person can still be asked. A
            // "topic" choice stays live only until a topic is set.
            row.ChoicesActive = i == menu && i > mine && Conversation is { } again
                && (row.Message.Action == "human" ? again.CanAskHuman
                    : row.Message.Action != "topic" || again.Topic.Length == 0);
            row.Slot = slots[i];
            // Quick replies are only live while the chat can be written to.
            row.RepliesActive = i == offered && Writable;
            row.LastMine = i == mine;
            // Only our own messages carry a receipt.
            if (row.Mine && Conversation is { } conversation)
                row.Receipt = Rules.Mark(row.Message, conversation, row.Pending, row.Failed);
        }
    }

    private async Task MarkRead()
    {
        if (Conversation is not { } conversation || gone || !host.IsOpen)
            return;
        try
        {
            host.Seen(await client.Read(conversation.Id));
        }
        catch (ApiException)
        {
        }
    }

    [RelayCommand]
    private async Task LoadOlder()
    {
        if (Conversation is not { } conversation || log.Count == 0)
            return;
        if (log.FirstOrDefault(m => m.Id.Length > 0) is not { } oldest)
            return;
        try
        {
            // Older messages go in at the top, in order, skipping any already
            // on screen.
            var (page, more) = await client.Before(conversation.Id, oldest.Id);
            HasMore = more;
            var at = 0;
            foreach (var message in page)
            {
                // A message already held is skipped without advancing `at`, so the new page keeps
                // its own order above what was there.
                if (log.Any(m => m.Id == message.Id))
                    continue;
                log.Insert(at, message);
                var row = new MessageRow(message, pending: false);
                Rows.Insert(at++, row);
                row.LoadThumb(client);
            }
            Reflow();
        }
        catch (ApiException error)
        {
            Notice = error.Friendly;
        }
    }

    private JsonObject Context() => Rules.Context(host.Screen(),
        typeof(ThreadViewModel).Assembly.GetName().Version?.ToString(3) ?? "",
        Machine.Name, "", L.Language);

    /// <summary>
    /// 8 random bytes as 16 lower-case hex characters, e.g. "3fa09c1e7b2d4e60".
    /// </summary>
    private static string NewRef() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    /// <summary>
    /// The conversation began while a screen was looking at nothing.  The list
    /// takes it from here rather than waiting for the next refresh to find it.
    /// </summary>
    private void Adopt(Conversation made, IEnumerable<ChatMessage> messages)
    {
        Reset(made, messages);
        host.Adopted(made);
    }

    [RelayCommand]
    private async Task Send()
    {
        var body = Text.Trim();
        if (body.Length == 0 || Busy || !Writable)
            return;
        if (body.Length > 4000)
        {
            Notice = L.T("chat.refuse.long", 4000);
            return;
        }
        Text = "";
        typer.Stop();
        await Post(body, NewRef());
    }

    private async Task Post(string body, string clientRef, MessageRow? retry = null)
    {
        Notice = "";
        // Shown before the answer comes back: on a slow line "sent" would
        // otherwise arrive, and the reply with it, before the person's own
        // words had appeared.
        var row = retry;
        if (row is null)
        {
            Apply(new ChatMessage(
                "",
                Conversation?.Id ?? "",
                "tenant",
                Services.Session.Current?.Name ?? "",
                "text",
                body,
                null,
                [],
                clientRef,
                DateTimeOffset.UtcNow));
            // The row is found by its clientRef rather than by position, since Apply decides where
            // it goes.
            row = Rows.First(r => r.ClientRef == clientRef);
        }
        row.Failed = false;
        row.Pending = true;
        Reflow();
        try
        {
            // Read once, so a conversation adopted while this awaits does not change which branch
            // runs.
            var conversation = Conversation;
            if (conversation is null)
            {
                // The first message takes the welcome with it; nobody needed to
                // press anything to start.
                Busy = true;
                try
                {
                    // The server's reply replaces the placeholder. Adopt rebuilds the rows from
                    // the messages it returns.
                    var (made, messages) = await client.Create("", body, Context());
                    Adopt(made, messages);
                }
                finally
                {
                    Busy = false;
                }
                return;
            }
            // Sent with the clientRef of the pending row, so the reply lands on that row.
            Accept(await client.Send(conversation.Id, body, attachment: null, clientRef: clientRef, topic: ""));
        }
        catch (ApiException error)
        {
            row.Failed = true;
            row.Pending = false;
            Notice = error.Friendly;
        }
        Reflow();
    }

    /// <summary>
    /// What a send answers with, after our own copy is already on screen: the
    /// same id the socket echo carries later, so whichever lands second
    /// settles the row instead of adding one.
    /// </summary>
    private void Accept(Sent sent)
    {
        if (sent.Message is { } message)
            Apply(message);
        foreach (var extra in sent.Extra)
            Apply(extra);
        if (sent.Conversation is { } changed)
            Conversation = Keep(changed);
    }

    [RelayCommand]
    private async Task Retry(MessageRow row)
    {
        if (!row.Failed)
            return;
        // The failed row and its clientRef are reused, so the retry settles that row instead of
        // adding a second copy.
        await Post(row.Message.Body, row.ClientRef, row);
    }

    /// <summary>
    /// On the empty screen a choice opens a conversation on that topic; after
    /// that a request for a person asks for one and anything else is said as
    /// itself.
    /// </summary>
    [RelayCommand]
    private async Task Choose(Suggestion choice)
    {
        if (Busy || !Writable)
            return;
        Busy = true;
        Notice = "";
        try
        {
            if (Conversation is null)
            {
                var (made, messages) = await client.Create(
                    choice.Id, "", Context());
                Adopt(made, messages);
            }
            else if (choice.Id == "human")
            {
                await Human();
            }
            else
            {
                // The label is sent as the message text and the id as the topic.
                Accept(await client.Send(
                    Conversation.Id, choice.Label, attachment: null, clientRef: NewRef(), topic: choice.Id));
                Reflow();
            }
        }
        catch (ApiException error)
        {
            Notice = error.Friendly;
        }
        Busy = false;
    }

    [RelayCommand]
    private async Task Quick(string reply)
    {
        if (Busy || !Writable || string.IsNullOrWhiteSpace(reply))
            return;
        await Post(reply, NewRef());
    }

    [RelayCommand]
    private async Task AskHuman()
    {
        if (Busy || Conversation is null)
            return;
        Busy = true;
        Notice = "";
        try
        {
            await Human();
        }
        catch (ApiException error)
        {
            Notice = error.Friendly;
        }
        Busy = false;
    }

    private async Task Human()
    {
        // Both callers check that a conversation exists before calling this.
        var changed = await client.Human(Conversation!.Id);
        Conversation = Keep(changed);
        await Refresh();
    }

    /// <summary>
    /// Pasted or dropped on the open screen.  Each file is sent as it stands,
    /// with nothing typed beside it.
    /// </summary>
    public async Task Attach(IEnumerable<string> paths)
    {
        if (!Writable)
            return;
        foreach (var path in paths)
        {
            // While a conversation is being created, wait for it so every file
            // lands in the same one.
            while (Busy && Conversation is null)
                await Task.Delay(100);
            FileInfo info;
            long size;
            try
            {
                info = new FileInfo(path);
                if (!info.Exists)
                    continue;
                size = info.Length;
            }
            catch (Exception error) when (error
                is ArgumentException or NotSupportedException
                or IOException or UnauthorizedAccessException)
            {
                Notice = L.T("chat.file.failed");
                continue;
            }
            var verdict = Rules.Check(info.Name, size);
            if (verdict.Kind == Picked.Refused)
            {
                Notice = L.T(verdict.Refusal, verdict.Detail);
                continue;
            }
            await Upload(info, verdict.Kind);
        }
    }

    private async Task Upload(FileInfo info, Picked picked, int duration = 0)
    {
        Notice = "";
        var kind = picked switch
        {
            Picked.Image => "image",
            Picked.Video => "video",
            Picked.Audio => "audio",
            _ => "file",
        };
        var clientRef = NewRef();
        // Our own pending copy first, so the placeholder is on screen while the
        // file is still going up.
        var draft = new ChatMessage(
            "",
            Conversation?.Id ?? "",
            "tenant",
            Services.Session.Current?.Name ?? "",
            kind,
            "",
            new Attachment(
                "", info.Name, "", info.Length, duration, 0, 0, []),
            [],
            clientRef,
            DateTimeOffset.UtcNow);
        Apply(draft);
        var row = Rows.First(r => r.ClientRef == clientRef);
        row.Pending = true;
        try
        {
            // The first message takes the welcome with it, and there is then
            // nothing to send as text.
            var conversation = Conversation;
            if (conversation is null)
            {
                Busy = true;
                try
                {
                    var (made, messages) = await client.Create("", "", Context());
                    Adopt(made, messages);
                }
                finally
                {
                    Busy = false;
                }
                // Adopt rebuilt the rows, so the pending copy is found again
                // rather than the one thrown away.
                Apply(draft);
                row = Rows.First(r => r.ClientRef == clientRef);
                row.Pending = true;
            }
            JsonObject uploaded;
            await using (var stream = info.OpenRead())
                uploaded = await client.Upload(info.Name, stream, picked, duration);
            Accept(await client.Send(
                Conversation!.Id,
                "",
                attachment: uploaded,
                clientRef: clientRef,
                topic: ""));
        }
        catch (Exception error) when (error is ApiException or IOException or UnauthorizedAccessException)
        {
            // The placeholder appears before the upload starts and is removed here if it fails.
            Rows.Remove(row);
            // Both lists lose the placeholder together to keep them aligned. A failed upload is
            // removed outright rather than marked failed, because Retry resends only a text body.
            log.RemoveAll(m => m.ClientRef == clientRef);
            Notice = error is ApiException api ? api.Friendly : L.T("chat.file.failed");
        }
        Reflow();
    }

    private async Task<string> Cache(Attachment file)
    {
        var root = Path.Combine(LocalSettings.Directory, "chat");
        var name = Safe(file.Name, file.Key);
        // An empty path tells both callers the file will not be opened. OpenFile and PlayVoice
        // each show their own notice for it.
        if (!Rules.Opens(name))
            return "";
        // A year-old copy is gone; the machine keeps what it has looked at
        // rather than every chat picture since the app was installed.
        Prune(root);
        // The folder is the first 16 hex characters (8 bytes) of the key's SHA-256. The same key
        // always maps to the same folder, so a file fetched once is reused. The folder's write
        // time is what Prune ages.
        var directory = Path.Combine(root, Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(file.Key)))[..16]);
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, name);
        // An existing copy is returned as it is, without asking the server again.
        if (File.Exists(target))
            return target;
        // Into a file beside the target first, so a download that dies part
        // way leaves nothing behind under the real name.
        var part = target + ".part";
        try
        {
            // File.Create truncates a leftover part file from an earlier attempt.
            await using (var stream = File.Create(part))
                await client.Fetch(file.Key, stream);
            // Overwrite is on, so a copy that appeared meanwhile under the real name is replaced
            // rather than failing the move.
            File.Move(part, target, true);
        }
        catch
        {
            try
            {
                File.Delete(part);
            }
            catch (Exception delete) when (delete is IOException or UnauthorizedAccessException)
            {
            }
            // The error is rethrown after cleanup, so the caller still shows its notice.
            throw;
        }
        return target;
    }

    [RelayCommand]
    private async Task OpenFile(MessageRow? row)
    {
        if (row?.Message.File is not { Key.Length: > 0 } file || row.Opening)
            return;
        row.Opening = true;
        try
        {
            var path = await Cache(file);
            if (path.Length == 0)
            {
                Notice = L.T("chat.file.failed");
            }
            else
            {
                // Through the shell, so a file is opened by whatever this
                // machine already opens it with.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
                {
                    UseShellExecute = true,
                });
            }
        }
        catch (Exception error) when (error is ApiException or IOException
            or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Notice = error is ApiException api ? api.Friendly : L.T("chat.file.failed");
        }
        row.Opening = false;
    }

    [RelayCommand]
    private async Task Record()
    {
        if (Recording || Busy || !VoiceAvailable)
            return;
        Notice = "";
        try
        {
            await recorder.Start();
        }
        catch (VoiceException error)
        {
            Notice = L.T("chat.voice.err." + error.Code);
            return;
        }
        RecordClock = Voice.Clock(0);
        Recording = true;
    }

    [RelayCommand]
    private async Task CancelVoice()
    {
        if (!Recording)
            return;
        // Cleared before the stop is awaited, so Tick stops updating the clock at once.
        Recording = false;
        await recorder.Stop(keep: false);
    }

    [RelayCommand]
    private async Task SendVoice()
    {
        if (!Recording)
            return;
        // Cleared before the await, so Tick, which calls SendVoice when the time limit is reached,
        // cannot send the same take a second time while the recorder is stopping.
        Recording = false;
        var take = await recorder.Stop(keep: true);
        if (take is null)
        {
            Notice = L.T("chat.voice.err.failed");
            return;
        }
        // The recorded file is discarded once it has been sent or refused.
        try
        {
            var info = new FileInfo(take.Path);
            // Capped at 300000 ms (five minutes), which also keeps the int cast below in range. A
            // take reported as 312000 ms is sent as 300000.
            var ms = Math.Min(take.Ms, 300000L);
            switch (Voice.Judge(ms, info.Exists ? info.Length : 0))
            {
                case VoiceVerdict.Ok:
                    await Upload(info, Picked.Audio, (int)ms);
                    break;
                case var verdict:
                    Notice = L.T(Voice.Refusal(verdict)!);
                    break;
            }
        }
        finally
        {
            // Runs even when the upload throws, so the recording never outlives this call.
            VoiceRecorder.Discard(take.Path);
        }
    }

    /// <summary>
    /// Plays a voice note through the chat's own deck.  A second press on the
    /// row that is already open pauses or resumes it instead; running out puts
    /// the row back at the start, so the same press plays it all over again.
    /// </summary>
    [RelayCommand]
    private async Task PlayVoice(MessageRow? row)
    {
        if (row?.Message.File is not { Key.Length: > 0 } file || row.Opening
            || !Voice.Supported)
        {
            return;
        }
        // A press on the row already playing only toggles pause and resume. It does not fetch or
        // restart the note.
        if (current == row)
        {
            if (row.Playing)
                deck!.Pause();
            else
                deck!.Resume();
            row.Playing = !row.Playing;
            return;
        }
        row.Opening = true;
        try
        {
            var local = await Cache(file);
            // An empty path is turned into an exception so that the catch below resets the row and
            // shows the playback notice.
            if (local.Length == 0)
                throw new IOException();
            // The row that was audible is put back to rest before this one
            // takes its place, so only one ever shows progress.
            Rest();
            // Made once on the first playback and reused for every later one. Dispose closes it.
            deck ??= Deck();
            current = row;
            // Kept for the deck's Failed handler, which hands this file to the shell.
            played = local;
            row.Playing = true;
            deck.Play(local);
        }
        catch (Exception error)
        {
            Rest();
            Notice = error is ApiException api ? api.Friendly : L.T("chat.voice.err.play");
        }
        finally
        {
            row.Opening = false;
        }
    }

    private VoiceDeck Deck()
    {
        var made = new VoiceDeck();
        // Progress is only drawn on the row that is currently audible.
        made.Moved += (at, total) =>
        {
            if (current is not { } row)
                return;
            row.Position = at;
            row.VoiceProgress = Voice.Progress(at, total);
        };
        made.Ended += Rest;
        made.Failed += () =>
        {
            Rest();
            // When the deck cannot play it, the file is handed to the shell so
            // whatever plays it on this machine can try.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(played)
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception)
            {
                Notice = L.T("chat.voice.err.play");
            }
        };
        return made;
    }

    /// <summary>
    /// The row that was audible is back at the beginning, ready to play all
    /// over again, and nothing is audible at all.
    /// </summary>
    private void Rest()
    {
        if (current is not { } row)
            return;
        row.Playing = false;
        row.Position = 0;
        row.VoiceProgress = 0;
        current = null;
    }

    /// <summary>
    /// The file name kept on this machine: the sent name without characters a
    /// file name may not hold, and the lower-cased extension of the stored
    /// key, which the system picks the program to open it with from.
    /// </summary>
    private static string Safe(string name, string key)
    {
        // Directories are stripped from the sent name, characters invalid here are dropped, then
        // the extension is discarded in favour of the key's. For example, on Windows
        // "report?.docx" with key "k/abc.PDF" becomes "report.pdf", and a name like ".png" with no
        // stem becomes "file" plus the key's extension.
        var stem = Path.GetFileNameWithoutExtension(new string(Path.GetFileName(name).Where(
            c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()));
        return (stem.Length > 0 ? stem : "file") + Path.GetExtension(key).ToLowerInvariant();
    }

    private static void Prune(string root)
    {
        try
        {
            if (!Directory.Exists(root))
                return;
            // Folders are judged by their own write time. A folder older than 365 days is deleted
            // with everything in it.
            var cutoff = DateTime.UtcNow.AddDays(-365);
            foreach (var directory in Directory.EnumerateDirectories(root)
                .Where(d => Directory.GetLastWriteTimeUtc(d) < cutoff))
            {
                Directory.Delete(directory, true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Housekeeping is not worth a dialog or a notice.
        }
    }

    /// <summary>
    /// An article is read in the panel, in a reader that closes itself by
    /// clearing <see cref="Reader"/>.
    /// </summary>
    [RelayCommand]
    private void OpenArticle(Article article)
    {
        // The reader clears Reader itself when it closes.
        var reading = new ReaderViewModel(client, article.Url, article.Title, () => Reader = null);
        Reader = reading;
        reading.Load();
    }

    [ObservableProperty]
    public partial ReaderViewModel? Reader { get; set; }

    [ObservableProperty]
    public partial bool Dropping { get; set; }

    [RelayCommand]
    private void Back() => host.CloseThread();

    [RelayCommand]
    private void Close() => host.Close();

    public void Dispose()
    {
        // Set first, so that a Refresh or MarkRead still awaiting the server when the panel closes
        // returns without touching a screen that is gone.
        gone = true;
        typer.Stop();
        clock.Stop();
        recorder.Dispose();
        deck?.Dispose();
    }
}
