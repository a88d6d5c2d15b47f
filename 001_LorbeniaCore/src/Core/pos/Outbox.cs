using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Core.Pos;

/// <summary>Queued sales awaiting upload, exposing the local store's pending and failed counts.</summary>
public sealed partial class Outbox : ObservableObject
{
    private ApiClient api;
    private LocalDb db;
    private readonly SemaphoreSlim gate;
    [ObservableProperty] public partial int Pending { get; set; }
    [ObservableProperty] public partial int FailedCount { get; set; }
    [ObservableProperty] public partial bool Syncing { get; set; }

    public event Action<JsonObject>? Quota;

    public Outbox(ApiClient api, LocalDb db)
    { this.api = api; this.db = db; gate = new(1); Pending = db.Pending; FailedCount = db.Failed; }

    public void Refresh() { Pending = db.Pending; FailedCount = db.Failed; }

    /// <summary>
    /// Sends the queued sales, oldest first, each body as it was queued (the server
    /// knows a resent sale by its client reference). An accepted sale leaves the queue;
    /// a refused one is parked in the failed list with its code. Being offline, a
    /// timeout, an expired session or a server fault stops the run: the rest waits.
    /// </summary>
    public async Task Drain(CancellationToken ct = default)
    {
        // The zero timeout makes a second caller return at once instead of waiting behind the
        // running drain.
        if (!await gate.WaitAsync(0, ct)) return; // one run at a time
        Syncing = true;
        try
        {
            while (!ct.IsCancellationRequested && db.Next() is { } row)
            {
                try
                {
                    var reply = await api.Post("/pos/sales", (JsonObject)JsonNode.Parse(row.Body)!, ct);
                    // The row leaves the queue as soon as the server accepts it.
                    db.Done(row.ClientRef);
                    if (reply["quota"] is JsonObject quota) Quota?.Invoke(quota);
                }
                catch (ApiException e) when (e.Offline || e.Status is 401 or 408 or 429 or >= 500)
                {
                    // The row stays queued with nothing recorded, so the next drain retries it
                    // first.
                    break;
                }
                catch (ApiException e)
                {
                    // The loop goes on to the next row. The server's detail is preferred over the
                    // exception message.
                    db.Fail(row.ClientRef, e.Detail.Length > 0 ? e.Detail : e.Message, e.Status,
                        Json.Str(e.Body, "conflict_id"), e.Code);
                }
                Refresh();
            }
        }
        finally
        {
            // This runs on break, cancellation or a throw, so the counts always match the store.
            Refresh();
            Syncing = false;
            gate.Release();
        }
    }
}
