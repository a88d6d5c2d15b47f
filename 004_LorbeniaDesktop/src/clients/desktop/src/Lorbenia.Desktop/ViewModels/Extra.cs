using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Notify;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// The lock screen: unlocked by PIN, badge or Windows Hello, or left by
/// switching to another user.
/// </summary>
public sealed partial class LockViewModel : ViewModelBase
{
    public PinEntry Pin { get; } = new();

    [ObservableProperty] private bool _hello;
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _name = "";

    /// <summary>
    /// PIN submissions go through Run, so a second submit while one is in flight is dropped. The
    /// current user's id goes with it.
    /// </summary>
    public LockViewModel() => Pin.Submitted += () => Run(() =>
        PinLogin.Enter(Pin, id => Session.LoginPin(Pin.Value, id), Session.Current?.Id));

    /// <summary>Show the name and the matching PIN length.</summary>
    public async Task Prepare()
    {
        Name = Session.Current?.Name ?? "";
        Error = "";
        Pin.ClearCommand.Execute(null);
        Pin.Expected = PinLogin.Length(Session.Current?.Id);
        // The flag defaults to "true" when unset. Because of the short-circuit, Hello availability
        // is only queried when the flag is on.
        Hello = Settings.Flag("hello_unlock", "true") == "true" && await Infrastructure.Hello.Available();
    }

    public Task Badge(string uid) => Run(() => Session.LoginBadge(uid));

    private async Task Run(Func<Task> work)
    {
        // Busy guards against overlapping logins from PIN and badge alike.
        if (Pin.Busy) return;
        Pin.Busy = true;
        Error = "";
        // Only ApiException is turned into an on-screen error; any other exception propagates to
        // the caller.
        try { await work(); }
        catch (ApiException e) { Error = e.Friendly; }
        finally { Pin.Busy = false; Pin.ClearCommand.Execute(null); }
    }

    [RelayCommand]
    private async Task UseHello()
    {
        if (await Infrastructure.Hello.Verify(Services.Handle(), L.T("lock.hello.prompt"))) Session.UnlockScreen();
        else Error = L.T("lock.hello.failed");
    }

    [RelayCommand]
    private Task Switch() => Session.SignOut();
}

/// <summary>What the notice is telling the user, in words only.</summary>
public enum NoticeKind { Corrupt, Missing }

/// <summary>
/// The notice shown when the till's data cannot be read or is missing; only
/// the unsent queue is offered for export.
/// </summary>
public sealed partial class NoticeViewModel : ViewModelBase
{
    public NoticeViewModel(NoticeKind kind)
    {
        this.kind = kind;
        // Read once here, so HasUnsent and UnsentText do not change after an export.
        Unsent = Lorbenia.Core.Pos.LocalDb.Unsent();
    }

    private NoticeKind kind;
    private string Key => kind == NoticeKind.Missing ? "notice.lost" : "notice.unreadable";

    public string Title => L.T(Key + ".title");
    public string Body => L.T(Key + ".body");
    public string Hint => L.T(Key + ".hint");
    public int Unsent { get; }
    public bool HasUnsent => Unsent > 0;
    public string UnsentText => L.T("notice.queue", Unsent);

    [RelayCommand]
    private async Task Export()
    {
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Invariant culture keeps the stamp in fixed digits whatever the locale. With one-second
        // resolution, two exports in the same second write to the same file.
        var file = Path.Combine(dir, "lorbenia-queue-" + DateTime.Now.ToString("yyyyMMdd-HHmmss",
            System.Globalization.CultureInfo.InvariantCulture) + ".json");
        await File.WriteAllTextAsync(file,
            Lorbenia.Core.Pos.LocalDb.Export().ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Services.Toasts.Success(L.T("notice.queue.saved"), file);
    }

    [RelayCommand]
    private void Recover() => Session.Recover();
}

/// <summary>A recorded notice with its presentation parts already resolved.</summary>
public sealed partial class NoteRow : ObservableObject
{
    /// <summary>True when the notice carries an action with its id.</summary>
    public bool Actionable { get; }

    public NoteRow(JsonObject n)
    {
        Key    = Json.Str(n, "key");
        Title  = NoticeText.Resolve(n, "title");
        Body   = NoticeText.Resolve(n, "body");
        Href   = Json.Str(n, "href");
        var at = Json.Str(Json.Obj(n, "params"), "at");
        // params.at, when present and non-empty, takes precedence over created_at for the shown
        // time.
        Time   = Fmt.Stamp(at is { Length: > 0 } ? at : Json.Str(n, "created_at"));
        ActionId = Json.Str(n, "action_id");
        // Both action and action_id must be non-empty; either alone is not actionable.
        Actionable = Json.Str(n, "action").Length > 0 && Json.Str(n, "action_id").Length > 0;

        // Rows without a created_at of their own are virtual.
        Virtual = Json.Str(n, "created_at").Length == 0;

        read  = Json.Bool(n, "read");
        state = Json.Str(n, "action_state");
    }

    public string Key      { get; }
    public string Title    { get; }
    public string Body     { get; }
    public string Href     { get; }
    public string Time     { get; }
    public string ActionId { get; }
    public bool   HasBody  => Body.Length > 0;
    public bool   Virtual  { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Unread))]
    private bool read;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Decided))]
    [NotifyPropertyChangedFor(nameof(StateLabel))]
    private string state;

    public bool Unread  => !Read;
    /// <summary>
    /// Any other state, including an empty one, counts as undecided.
    /// </summary>
    public bool Decided => State is "approved" or "canceled";
    public string StateLabel => L.T("notifications.state." + State);
}

/// <summary>One channel column in the preferences view.</summary>
public sealed partial class PrefCell : ObservableObject
{
    private readonly string kind;
    private readonly string channel;
    private readonly Func<string, string, bool, Task<bool>> save;

    public PrefCell(string kind, string channel, bool available, bool locked,
        bool initial, Func<string, string, bool, Task<bool>> save)
    {
        this.kind = kind;
        this.channel = channel;
        this.save = save;
        Available = available;
        // A locked channel still shows as available but cannot be toggled.
        Editable = available && !locked;
        on = initial;
    }

    /// <summary>Whether this channel is available.</summary>
    public bool Available { get; }
    /// <summary>False when the channel is unavailable or locked.</summary>
    public bool Editable { get; }

    /// <summary>
    /// Set while the switch is put back after a failed save, so that change
    /// is not saved again.
    /// </summary>
    private bool reverting;

    async partial void OnOnChanged(bool value)
    {
        if (reverting) return;
        if (await save(kind, channel, value)) return;
        // Assigning On below runs this handler again synchronously, and the flag makes that nested
        // call return at once.
        reverting = true;
        On = !value;   // back to the previous position
        reverting = false;
    }

    [ObservableProperty]
    private bool on;
}

/// <summary>One kind with its label and a cell per channel.</summary>
public sealed record PrefRow(string Label, bool Mandatory, PrefCell InApp, PrefCell Push,
    PrefCell Email, PrefCell WhatsApp);

public sealed record PrefGroup(string Title, PrefRow[] Rows);
