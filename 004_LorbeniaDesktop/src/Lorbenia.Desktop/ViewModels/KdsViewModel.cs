using Avalonia.Threading;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// Kitchen Display, each ticket kept by its station so the kitchen sees what
/// it cooks and the bar what it pours, together with everything in an `All`
/// view. Split in three columns by status: new, cooking, ready. From the
/// fifteenth minute a ticket is marked late. Advancing a ticket calls the
/// server, the wall is rebuilt from it.
/// </summary>
public sealed partial class KdsViewModel : ViewModelBase
{
    /// <summary>
    /// The station filter is applied here, on each ticket's own station.
    /// Every ticket without the bar station is cooked in the kitchen.
    /// </summary>
    public bool IsAll => Station.Length == 0;
    public bool IsKitchen => Station == "kitchen";
    public bool IsBar => Station == "bar";

    /// <summary>
    /// Only the exact value bar counts as bar; a missing or any other station falls to kitchen.
    /// </summary>
    private static string StationOf(JsonObject t) => Json.Str(t, "station") == "bar" ? "bar" : "kitchen";

    [RelayCommand]
    private void SetStation(string value) => Station = value;

    public ObservableCollection<KdsTicket> New { get; } = new();
    public ObservableCollection<KdsTicket> Cooking { get; } = new();
    public ObservableCollection<KdsTicket> Ready { get; } = new();
    [ObservableProperty] private string error = "";
    /// <summary>
    /// Empty means all stations; changing it refilters the stored tickets without asking the
    /// server.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAll), nameof(IsKitchen), nameof(IsBar))] private string station = "";

    partial void OnStationChanged(string value) => Fill();

    // polls every 3s until stopped when the view leaves.
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Kept across polls by ticket id; each poll only merges the changes since cursor.
    /// </summary>
    private readonly Dictionary<string, JsonObject> tickets = new();
    private string cursor = "";

    public KdsViewModel()
    {
        timer.Tick += async (_, _) => await Load();
        timer.Start();
        _ = Load();
    }

    public void Stop() => timer.Stop();

    [RelayCommand]
    public async Task Load()
    {
        try
        {
            // every refresh asks for what changed since the last one and
            // reads it into `tickets` by id before any filtering, so the
            // bell reports a ticket whether or not its station is showing.
            var qs = "store_id=" + Uri.EscapeDataString(Session.Binding.StoreId)
                   + (cursor.Length > 0 ? "&since=" + Uri.EscapeDataString(cursor) : "");
            var r = await Api.Get("/pos/kitchen?" + qs);
            var bell = false;
            foreach (var t in Json.List(r, "tickets"))
            {
                var status = Json.Str(t, "status");
                if (status == "served" || status == "canceled")
                    // a served or canceled ticket leaves the kitchen for good
                    tickets.Remove(Json.Str(t, "id"));
                else
                {
                    // A ticket id not yet held rings the bell; an update to a known one does not.
                    bell |= !tickets.ContainsKey(Json.Str(t, "id"));
                    tickets[Json.Str(t, "id")] = t;
                }
            }
            // The first load has no cursor yet, so it fills the wall silently.
            if (bell && cursor.Length > 0) Sounds.Play(Cue.Notify);
            cursor = Json.Str(r, "cursor");
            Error = "";
        }
        catch (ApiException ex)
        {
            Error = (ex.Code == "dine_in_off" || ex.Code == "table_management_off")
                ? L.T("kds.off") : ex.Message;
        }
        // Runs after a failed poll too, so the wall keeps showing the last known tickets.
        Fill();
    }

    private void Fill()
    {
        var now = DateTimeOffset.UtcNow;

        foreach (var (col, status) in new[] { (New, "new"), (Cooking, "cooking"), (Ready, "ready") })
        {
            col.Clear();
            // Columns are rebuilt from scratch each time, ordered by the created_at text.
            foreach (var t in tickets.Values
                .Where(t => Json.Str(t, "status") == status
                    && (Station.Length == 0 || StationOf(t) == Station))
                .OrderBy(t => Json.Str(t, "created_at")))
            {
                // An unreadable created_at counts as now, giving age 0 and never late.
                var since = DateTimeOffset.TryParse(Json.Str(t, "created_at"), out var d) ? d : now;
                // Truncated to whole minutes: 14m59s gives 14 and is not late; late begins at 15.
                var mins = (int)(now - since).TotalMinutes;
                var table = Json.Str(t, "table_name");
                IReadOnlyList<KdsLine> lines = [.. Json.List(t, "lines").Select(l => new KdsLine(
                    Json.Str(l, "qty"),
                    Json.Str(l, "name"),
                    Json.Str(l, "note"),
                    [.. (l["modifiers"] as JsonArray)?.Select(m => "+ " + m) ?? []]
                ))];
                col.Add(new KdsTicket(
                    Json.Str(t, "id"),
                    Json.Str(t, "no_ref"),
                    table is { Length: > 0 } ? L.T("pos.table.title", table) : L.T("pos.order.take_away"),
                    status,
                    L.T("kds.age", mins),
                    mins >= 15,
                    lines,
                    Json.Str(t, "note"),
                    StationOf(t)
                ));
            }
        }
    }

    [RelayCommand]
    private async Task Advance(KdsTicket t)
    {
        // Anything past cooking, including ready, advances to served.
        var next = t.Status switch { "new" => "cooking", "cooking" => "ready", _ => "served" };
        try
        {
            // The stored status comes from the server reply, not from next; a ticket a poll
            // already dropped is not re-added.
            var r = Json.Obj(await Api.Patch("/pos/kitchen/" + t.Id, new JsonObject { ["status"] = next }), "ticket");
            // a served ticket leaves the wall, the rest rebuild in place
            // rather than dropping and re-polling.
            if (next == "served")
                tickets.Remove(t.Id);
            else if (tickets.TryGetValue(t.Id, out var cur))
                cur["status"] = Json.Str(r, "status");
            Fill();
        }
        catch (ApiException ex) { Error = ex.Message; }
    }
}
