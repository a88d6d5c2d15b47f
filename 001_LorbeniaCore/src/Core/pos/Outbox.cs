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

    public event Action<System.Text.Json.Nodes.JsonObject>? Quota;

    public Outbox(ApiClient api, LocalDb db)
    { this.api = api; this.db = db; gate = new(1); Pending = db.Pending; FailedCount = db.Failed; }

    public void Refresh() { Pending = db.Pending; FailedCount = db.Failed; }
}
