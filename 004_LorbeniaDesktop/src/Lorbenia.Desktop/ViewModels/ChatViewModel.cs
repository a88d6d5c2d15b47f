using System.Collections.ObjectModel;
using Lorbenia.Core.Chat;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>One conversation in the list: its title, last words and whether it waits to be read.</summary>
public sealed class ConversationRow(Conversation conversation, string topic)
{
    public Conversation Conversation { get; } = conversation;
    public string Title => Rules.Title(Conversation, topic, L.T("chat.untitled"));
    public string When => Fmt.Stamp(Conversation.LastAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
    public string Preview => Conversation.Preview;
    public bool HasPreview => Preview.Length > 0;
    public string Status => L.T("chat.status." + Conversation.Status);
    public string Assignee => Conversation.UserName;
    public bool HasAssignee => Assignee.Length > 0;
    public bool Unread => Conversation.Unread > 0;
    public string UnreadText => Conversation.Unread > 9 ? "9+" : Conversation.Unread.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// The support chat beside the workspace: a home, the shop's conversations and help articles,
/// and one open thread at a time. Socket frames go to the list and to the thread they are about.
/// </summary>
public sealed partial class ChatViewModel : ViewModelBase, IDisposable
{
    private const int PageSize = 20;
    private readonly ChatClient client = new(Services.Api);
    private readonly ChatSocket socket;
    private List<Conversation> list = [];
    private ChatConfig config = ChatConfig.None;
    private int total;
    private bool loaded;
    private bool reopen;

    /// <summary>The screen the operator is on, sent with a new conversation.</summary>
    public Func<string> Screen { get; }

    public ObservableCollection<ConversationRow> Conversations { get; } = [];
    public IEnumerable<ConversationRow> RecentConversations => Conversations.Take(3);
    public ObservableCollection<Hit> HelpHits { get; } = [];

    /// <summary>Whether the chat window shows.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToggleLabel))]
    public partial bool IsOpen { get; set; }

    /// <summary>Whether the chat can be reached on this screen.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Allowed))]
    public partial bool IsAvailable { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnread))]
    public partial int Unread { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsHomeTab), nameof(IsMessagesTab), nameof(IsHelpTab), nameof(ShowHome), nameof(ShowMessages), nameof(ShowHelp))]
    public partial string Tab { get; set; } = "home";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowChrome), nameof(ShowHome), nameof(ShowMessages), nameof(ShowHelp))]
    public partial ThreadViewModel? Thread { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasArticle), nameof(ShowHelpList))]
    public partial ReaderViewModel? Article { get; set; }

    [ObservableProperty] public partial string HelpQuery { get; set; } = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NoHelpHits))]
    public partial bool HasHelpSearched { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NoHelpHits))]
    public partial bool HelpOffline { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NoConversations))]
    public partial bool LoadFailed { get; set; }

    [ObservableProperty] public partial bool HasMore { get; set; }

    public bool Allowed => IsAvailable && config.Enabled;
    public bool HasUnread => Unread > 0;
    public string ToggleLabel => L.T(IsOpen ? "chat.toggle.hide" : "chat.toggle.show");
    public bool ShowChrome => Thread is null;
    public bool IsHomeTab => Tab == "home";
    public bool IsMessagesTab => Tab == "messages";
    public bool IsHelpTab => Tab == "help";
    public bool ShowHome => Thread is null && IsHomeTab;
    public bool ShowMessages => Thread is null && IsMessagesTab;
    public bool ShowHelp => Thread is null && IsHelpTab;
    public bool ShowHelpList => Article is null;
    public bool HasArticle => Article is not null;
    public bool NoHelpHits => HasHelpSearched && !HelpOffline && HelpHits.Count == 0;
    public bool NoConversations => loaded && !LoadFailed && Conversations.Count == 0;
    public bool IsDisabled => !config.Enabled;
    public bool ShowAiNotice => config.Ai;
    public string Greeting => L.T("chat.home.greeting", Services.Session.Current?.Name ?? "");

    public ChatViewModel(Func<string> screen)
    {
        Screen = screen;
        socket = new ChatSocket(client);
        socket.Received += OnFrame;
        socket.Connected += () => _ = Poll();
        socket.Start();
    }

    /// <summary>Whether this screen allows the chat. Leaving such a screen closes the window, and
    /// coming back opens it again.</summary>
    public void Update(bool reachable)
    {
        var first = !IsAvailable && reachable && !loaded;
        IsAvailable = reachable;
        if (!reachable && IsOpen) { reopen = true; IsOpen = false; }
        else if (reachable && reopen) { reopen = false; IsOpen = true; }
        if (first) _ = Poll();
    }

    /// <summary>Reads the list and the unread count again, and the open thread with them.</summary>
    public async Task Poll()
    {
        await Load(false);
        if (Thread is { } open) await open.Refresh();
    }

    /// <summary>Opens the chat on one conversation, as a notice about it asks.</summary>
    public void Focus(string id)
    {
        IsOpen = true;
        Tab = "messages";
        var known = list.FirstOrDefault(c => c.Id == id);
        Open(known ?? new Conversation(id, "", "", "", "", DateTimeOffset.MinValue, null, null, 0, "", null, false));
    }

    /// <summary>Files dropped on the chat go to the open thread, or to a new conversation.</summary>
    public async Task Drop(IEnumerable<string> paths)
    {
        if (IsDisabled) return;
        Thread ??= new ThreadViewModel(this, client, socket, null, config);
        await Thread.Attach(paths);
    }

    /// <summary>The open thread was read to the end: its row stops counting as unread.</summary>
    public void Seen(Conversation conversation) => Upsert(conversation.Read());

    /// <summary>A conversation that a draft thread has just begun joins the list.</summary>
    public void Adopted(Conversation conversation) => Upsert(conversation);

    /// <summary>Back from the thread to the list.</summary>
    public void CloseThread()
    {
        Thread?.Dispose();
        Thread = null;
        _ = Load(false);
    }

    [RelayCommand]
    public void Close() => IsOpen = false;

    [RelayCommand]
    private void Toggle() => IsOpen = !IsOpen;

    [RelayCommand]
    private void OpenMenu()
    {
        if (IsOpen) { IsOpen = false; return; }
        IsOpen = true;
        _ = Load(false);
    }

    [RelayCommand]
    private void ShowTab(string tab) => Tab = tab;

    [RelayCommand]
    private void NewConversation()
    {
        if (IsDisabled) return;
        Thread?.Dispose();
        Thread = new ThreadViewModel(this, client, socket, null, config);
    }

    [RelayCommand]
    private void OpenConversation(ConversationRow row) => Open(row.Conversation);

    [RelayCommand]
    private Task LoadMore() => Load(true);

    [RelayCommand]
    private Task Retry() => Load(false);

    [RelayCommand]
    private Task SearchFromHome()
    {
        Tab = "help";
        return SearchHelp();
    }

    [RelayCommand]
    private async Task SearchHelp()
    {
        Article = null;
        HelpOffline = false;
        try
        {
            var hits = await client.Help(HelpQuery.Trim(), L.Language);
            HelpHits.Clear();
            foreach (var hit in hits) HelpHits.Add(hit);
        }
        catch (ApiException)
        {
            HelpHits.Clear();
            HelpOffline = true;
        }
        HasHelpSearched = true;
        OnPropertyChanged(nameof(NoHelpHits));
    }

    [RelayCommand]
    private void OpenArticle(Hit hit)
    {
        var reader = new ReaderViewModel(client, hit.Url, hit.Title, () => Article = null);
        Article = reader;
        _ = reader.Load();
    }

    private void Open(Conversation conversation)
    {
        Thread?.Dispose();
        var thread = new ThreadViewModel(this, client, socket, conversation, config);
        Thread = thread;
        _ = thread.Load();
    }

    /// <summary>The first page again, or the next one; the unread count with it.</summary>
    private async Task Load(bool more)
    {
        try
        {
            var page = await client.List(PageSize, more ? list.Count : 0);
            config = page.Config;
            list = more ? [.. list, .. page.Conversations.Where(c => list.All(k => k.Id != c.Id))] : [.. page.Conversations];
            total = page.Total;
            Unread = page.Unread;
            LoadFailed = false;
        }
        catch (ApiException)
        {
            LoadFailed = true;
        }
        loaded = true;
        Show();
    }

    private void Upsert(Conversation conversation)
    {
        var before = list.FirstOrDefault(c => c.Id == conversation.Id);
        if (before is null) total++;
        list = Merge.Upsert(list, conversation);
        Unread = Math.Max(0, Unread - (before?.Unread ?? 0) + conversation.Unread);
        Show();
    }

    private void Show()
    {
        Conversations.Clear();
        foreach (var c in list)
            Conversations.Add(new ConversationRow(c, config.Topics.FirstOrDefault(t => t.Id == c.Topic)?.Label ?? ""));
        HasMore = list.Count < total;
        OnPropertyChanged(nameof(RecentConversations));
        OnPropertyChanged(nameof(NoConversations));
        OnPropertyChanged(nameof(IsDisabled));
        OnPropertyChanged(nameof(ShowAiNotice));
        OnPropertyChanged(nameof(Allowed));
    }

    /// <summary>Each frame goes to the thread it is about; list changes land in the list.</summary>
    private void OnFrame(Frame frame)
    {
        var open = Thread?.Conversation?.Id == frame.ConversationId ? Thread : null;
        switch (frame.Type)
        {
            case "message.new" or "message.update":
                if (open is not null) open.Receive(frame.Message);
                else _ = Load(false);
                break;
            case "typing":
                open?.Hear(frame);
                break;
            case "read":
                open?.ReadBy(frame.Side, frame.At);
                break;
            case "conversation.update":
                Upsert(frame.Conversation);
                open?.Updated(frame.Conversation);
                break;
            case "presence":
                config = config with { AgentsOnline = frame.Online };
                Thread?.Agent(frame.Online);
                break;
        }
    }

    public void Dispose()
    {
        socket.Received -= OnFrame;
        socket.Dispose();
        Thread?.Dispose();
    }
}
