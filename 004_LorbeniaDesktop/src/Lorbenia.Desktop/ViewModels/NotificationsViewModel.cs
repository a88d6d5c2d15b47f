/*
 * Runs a notification inbox list and a preferences panel. The tab, status, date and search
 * properties make up a Filter snapshot. Changing the tab or status reloads at once, changing a
 * date reloads through Reload, and search reloads through a restartable timer. Every Fetch takes a
 * new run number, and only the latest one writes Rows, the paging cursor, Loading and Failed.
 * Pushes from the shared Notifier reload the list only when it is unfiltered and has no pending
 * cursor. Preference cells save through SavePref, and quiet-hour edits save through SaveQuiet,
 * which stays silent while LoadPrefs sets hydrating.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lorbenia.Core.Net;
using Lorbenia.Core.Notify;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static System.Linq.Enumerable;
using static Lorbenia.Desktop.Infrastructure.Services;

namespace Lorbenia.Desktop.ViewModels;

/// The notification center: inbox + preferences. Reads the inbox and writes
/// preferences and read state back. Changes to the filter reload, search waits out a keystroke.
public sealed partial class NotificationsViewModel : ViewModelBase, IDisposable
{
    public string DateFormat => Services.Settings["date_format"];

    public NoticeFilter Filter
    {
        // A new NoticeFilter is built on every read, and the dates keep only their day part. Fetch
        // reads it once, so the query and the bell-row check see the same values.
        get => new(Tab, Status, From is { } a ? DateOnly.FromDateTime(a) : null, To is { } b ? DateOnly.FromDateTime(b) : null, Search);
    }

    public bool BadRange => Filter.BadRange;

    public ObservableCollection<NoteRow> Rows { get; } = [];
    public ObservableCollection<Opt> Tabs { get; } = [];
    public ObservableCollection<Opt> Statuses { get; } = [];
    public ObservableCollection<PrefGroup> Groups { get; } = [];

    /// <summary>
    /// Each search keystroke restarts this timer, so Load runs only after 350 ms without typing.
    /// </summary>
    readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Holds the cursor for the next page; it is empty when no further page is known.
    /// </summary>
    string next = "";
    /// <summary>
    /// Each Fetch increments this counter, and a fetch whose id no longer matches drops its
    /// results. For example, if fetch 1 answers after fetch 2 has started, fetch 1 returns without
    /// touching Rows.
    /// </summary>
    int run;
    /// <summary>
    /// True while LoadPrefs assigns the quiet-hour properties, so their change hooks do not send
    /// the values just read back to the server.
    /// </summary>
    bool hydrating;

    /// <summary>
    /// These generated setters only raise change events. Reloading is started by the pick commands,
    /// the date hooks or the debounce timer.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Filter))] string tab = "all";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Filter))] string status = "all";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Filter))] DateTime? from;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Filter))] DateTime? to;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Filter))] string search = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Empty), nameof(NoMatch))] bool loading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Empty), nameof(NoMatch), nameof(ShowFailed))] bool failed;
    [ObservableProperty] bool hasMore;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Empty), nameof(NoMatch), nameof(Plain), nameof(ShowFailed))]
    bool showPrefs;

    public bool ShowFailed => Failed && !ShowPrefs;
    /// <summary>
    /// Empty and NoMatch cannot both be true: one needs an inactive filter and a valid range, the
    /// other an active filter or a reversed range.
    /// </summary>
    public bool Empty => !ShowPrefs && Rows.Count == 0 && !Loading && !Failed && !Filter.Active && !BadRange;
    public bool NoMatch => !ShowPrefs && Rows.Count == 0 && !Loading && !Failed && (Filter.Active || BadRange);
    public bool Plain => !ShowPrefs;

    public NotificationsViewModel()
    {
        // Stopping the timer first makes each pause in typing fire exactly one Load.
        debounce.Tick += (_, _) => { debounce.Stop(); _ = Load(); };
        Services.Notifier.Received += OnReceived;
        Marks();
        _ = Load();
    }

    /// <summary>
    /// Notifier is shared, so without unsubscribing it would keep this instance reachable and
    /// reloading.
    /// </summary>
    public void Dispose() => Services.Notifier.Received -= OnReceived;

    /// A fresh push refetches, so the inbox follows the same poll as the bell.
    void OnReceived(NoticeFrame frame)
    {
        // When a next cursor exists, pages beyond the first are loaded and a reload would replace
        // them, so a push is ignored.
        if (!ShowPrefs && next.Length == 0 && !Filter.Active) _ = Load();
    }

    void Marks()
    {
        // The option lists are rebuilt so the selected flag (id == Tab or Status) follows the
        // current choice.
        Tabs.Clear();
        foreach (var id in new[] { "all", "business", "system" })
            Tabs.Add(new Opt(id, L.T("notifications.tab." + id), id == Tab));
        Statuses.Clear();
        foreach (var id in new[] { "all", "unread", "read" })
            Statuses.Add(new Opt(id, L.T("notifications.status." + id), id == Status));
    }

    [RelayCommand]
    void PickTab(string value) { Tab = value; Marks(); _ = Load(); }

    [RelayCommand]
    void PickStatus(string value) { Status = value; Marks(); _ = Load(); }

    /// <summary>
    /// BadRange is computed and appears in no NotifyPropertyChangedFor list, so Reload raises it by
    /// hand.
    /// </summary>
    partial void OnFromChanged(DateTime? value) => Reload();

    partial void OnToChanged(DateTime? value) => Reload();

    partial void OnSearchChanged(string value)
    {
        debounce.Stop();
        debounce.Start();
    }

    /// Changing a date clears a stale error; a reversed range (empty, never
    /// posted) is told directly rather than ending as "nothing in the inbox".
    void Reload()
    {
        OnPropertyChanged(nameof(BadRange));
        _ = Load();
    }

    [RelayCommand]
    void Clear()
    {
        // Tab is kept. Each assignment that changes a value fires its own hook, so several Loads
        // may start, and the run counter leaves only the last one's result.
        Status = "all"; From = null; To = null; Search = ""; Marks(); _ = Load();
    }

    [RelayCommand]
    public Task Load() => Fetch("");

    [RelayCommand]
    public async Task More()
    {
        // Without this guard, a second page could be requested while a first-page reload is still
        // running.
        if (HasMore && !Loading) await Fetch(next);
    }

    async Task Fetch(string cursor)
    {
        var filter = Filter;
        var id = ++run;
        // A reversed range sends no request; it empties the list so NoMatch shows.
        if (filter.BadRange)
        {
            Rows.Clear(); next = ""; HasMore = false; Loading = false;
            OnPropertyChanged(nameof(NoMatch));
            return;
        }
        Loading = true; Failed = false;
        try
        {
            var page = await Api.Get("/notifications/list?" + filter.Query(cursor));
            // Bell rows are merged only into the first page when the status is not "read", no date
            // is set and the trimmed search is empty.
            var virt = cursor.Length == 0 && filter is { Status: not "read", From: null, To: null } && filter.Search.Trim().Length == 0
                ? await Virtuals(filter)
                : [];
            // Checked after both awaits, since a newer fetch may have started during either one.
            if (id != run) return;
            if (cursor.Length == 0) Rows.Clear();
            foreach (var note in virt.Concat(Json.List(page, "notifications")))
                if (Rows.All(r => r.Key != Json.Str(note, "key"))) Rows.Add(new NoteRow(note));
            // An empty next_cursor turns HasMore off and stops More.
            next = Json.Str(page, "next_cursor");
            HasMore = next.Length > 0;
        }
        catch (ApiException e)
        {
            if (id != run) return;
            Failed = true;
            Services.Toasts.Error(L.T("notifications.failed"), e.Message);
        }
        // A newer fetch still in flight keeps Loading true.
        if (id == run) Loading = false;
        // These properties depend on Rows.Count, which raises no change of its own.
        OnPropertyChanged(nameof(Empty));
        OnPropertyChanged(nameof(NoMatch));
    }

    /// Live rows without a creation time from the bell feed — shown on
    /// the plain inbox only (not for a read status, a date or a search).
    static async Task<List<JsonObject>> Virtuals(NoticeFilter filter)
    {
        // Besides returning rows, this call updates the shared unread count from the same
        // response.
        var bell = await Api.Get("/notifications?unread=1&locale=" + L.Language);
        Services.Notifier.Unread = (int)Json.Long(bell, "unread");
        return Json.List(bell, "notifications")
            .Where(n => Json.Str(n, "created_at").Length == 0 && (filter.Tab == "all" || Json.Str(n, "category") == filter.Tab))
            .ToList();
    }

    [RelayCommand]
    async Task Open(NoteRow row)
    {
        if (row.Unread)
        {
            // If the POST or the Poll throws ApiException, the catch puts Read back to false.
            row.Read = true; // optimistic — the bell refresh below confirms it
            try
            {
                await Api.Post("/notifications/read", new JsonObject { ["key"] = row.Key });
                await Services.Notifier.Poll();
            }
            catch (ApiException)
            {
                row.Read = false;
            }
        }
        // Follow the notice's target unless it points back at this page.
        var tool = NoticeRoute.Tool(row.Href);
        if (tool != "notifications") Services.Open(tool);
    }

    [RelayCommand]
    async Task ReadAll()
    {
        try
        {
            // Unlike Open, local rows are marked read only after the server accepts the request.
            await Api.Post("/notifications/read", new JsonObject { ["all"] = true });
            foreach (var r in Rows) r.Read = true;
            await Services.Notifier.Poll();
        }
        catch (ApiException e)
        {
            Services.Toasts.Error(L.T("notifications.failed"), e.Message);
        }
    }

    [RelayCommand] Task Approve(NoteRow row) => Act(row, "approve");
    /// <summary>
    /// The reject command sends the server action "cancel", and Act maps it to the "canceled"
    /// state.
    /// </summary>
    [RelayCommand] Task Reject(NoteRow row) => Act(row, "cancel");

    async Task Act(NoteRow row, string action)
    {
        try
        {
            await Api.Post("/notifications/action/" + row.ActionId, new JsonObject { ["action"] = action });
            Services.Toasts.Success(L.T("notifications.done." + action), "");
            row.State = action == "cancel" ? "canceled" : "approved";
            row.Read = true;
            await Services.Notifier.Poll();
        }
        catch (ApiException e)
        {
            Services.Toasts.Error(L.T("notifications.failed"), e.Friendly);
        }
    }

    // ---- preferences ------------------------------------------------------

    /// Channel column headers in the current language.
    public string[] ChannelLabels { get; } = [.. NoticePrefs.Channels.Select(c => L.T("notifications.channel." + c))];

    [ObservableProperty] bool prefsFailed, whatsappMissing, quietOn;
    [ObservableProperty] TimeSpan? quietStart = new(22, 0, 0), quietEnd = new(7, 0, 0);

    partial void OnQuietOnChanged(bool value)
    {
        // Every quiet-hour change tries to save; SaveQuiet drops changes made while hydrating or
        // while the panel is hidden.
        _ = SaveQuiet();
    }

    partial void OnQuietStartChanged(TimeSpan? value)
    {
        _ = SaveQuiet();
    }

    partial void OnQuietEndChanged(TimeSpan? value)
    {
        _ = SaveQuiet();
    }

    [RelayCommand]
    async Task TogglePrefs()
    {
        ShowPrefs = !ShowPrefs;
        // The preferences are fetched again each time the panel opens.
        if (ShowPrefs) await LoadPrefs();
    }

    [RelayCommand]
    async Task LoadPrefs()
    {
        PrefsFailed = false; hydrating = true;
        try
        {
            var catalog = await Api.Get("/notifications/catalog");
            var prefs = await Api.Get("/notifications/preferences");
            var events = NoticePrefs.Events(catalog);

            Groups.Clear();
            // Groups follow the catalog's category order; a missing array gives none, and a
            // category without events is skipped.
            foreach (var node in catalog["categories"] as JsonArray ?? [])
            {
                var category = node?.ToString() ?? "";
                var members = events.Where(e => e.Category == category).Select(Row).ToArray();
                if (members.Length == 0) continue;
                var label = L.T("notifications.cat." + category);
                // A translation equal to its key is treated as missing, so the raw category is
                // shown; for example, untranslated "billing" shows as "billing".
                Groups.Add(new PrefGroup(label != "notifications.cat." + category ? label : category, members));
            }

            var quiet = Json.Obj(prefs, "quiet");
            QuietOn = Json.Bool(quiet, "enabled");
            // Unparsable or missing times fall back to 22:00 and 07:00.
            QuietStart = TimeSpan.TryParse(Json.Str(quiet, "start"), out var qs) ? qs : new TimeSpan(22, 0, 0);
            QuietEnd = TimeSpan.TryParse(Json.Str(quiet, "end"), out var qe) ? qe : new TimeSpan(7, 0, 0);
            WhatsappMissing = !Json.Bool(prefs, "whatsapp_ready");

            PrefRow Row(PrefEvent e)
            {
                PrefCell Cell(string channel) => new(
                    e.Kind, channel,
                    e.Channels.Contains(channel),
                    e.Mandatory,
                    (e.Mandatory && e.Channels.Contains(channel)) || NoticePrefs.On(prefs, e.Kind, channel),
                    SavePref);
                // The four cells are always built in this fixed channel order.
                return new PrefRow(e.Label, e.Mandatory, Cell("in_app"), Cell("push"), Cell("email"), Cell("whatsapp"));
            }
        }
        catch (ApiException)
        {
            PrefsFailed = true;
        }
        hydrating = false;
    }

    /// <summary>
    /// Returns whether the PUT succeeded, and reports a failure with a toast.
    /// </summary>
    async Task<bool> SavePref(string kind, string channel, bool on)
    {
        try
        {
            await Api.Put("/notifications/preferences", NoticePrefs.Patch(kind, channel, on));
            return true;
        }
        catch (ApiException e)
        {
            Services.Toasts.Error(L.T("notifications.prefs.failed"), e.Friendly);
            return false;
        }
    }

    async Task SaveQuiet()
    {
        // Both times must be set; a cleared picker sends nothing.
        if (hydrating || !ShowPrefs || QuietStart is not { } qs || QuietEnd is not { } qe) return;
        try
        {
            await Api.Put("/notifications/preferences",
                NoticePrefs.QuietPatch(QuietOn, $"{qs:hh\\:mm}", $"{qe:hh\\:mm}"));
        }
        catch (ApiException e)
        {
            Services.Toasts.Error(L.T("notifications.prefs.failed"), e.Friendly);
        }
    }
}
