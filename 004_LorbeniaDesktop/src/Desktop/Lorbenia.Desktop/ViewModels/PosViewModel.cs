using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lorbenia.Core.Pos;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// The cashier screen - ONE screen whose shape bends to the business mode: channels,
/// a floor plan with tables and catalog categories are mode data, not separate screens.
/// </summary>
public sealed partial class PosViewModel : ViewModelBase, IDisposable
{
    /// <summary>Customers matching <paramref name="search"/> for the picker; an API
    /// failure yields an empty list.</summary>
    public async Task<IReadOnlyList<CustomerRow>> Customers(string search)
    {
        // Only ApiException is swallowed; other errors still reach the caller.
        try
        {
            // Escaping keeps spaces or '&' in the search text from breaking the query. Results are
            // capped at 30.
            var body = await api.Get("/customers?limit=30&search=" + Uri.EscapeDataString(search),
                default);
            var list = new List<CustomerRow>();
            // An empty price group id becomes null, so "no group" has one form.
            list.AddRange(Json.List(body, "customers").Select(o => new CustomerRow(
                Json.Str(o, "id"), Json.Str(o, "name"), Json.Str(o, "phone"),
                Json.Bool(o, "member"), Json.Long(o, "points"),
                Json.Str(o, "price_group_id") is { Length: > 0 } pg ? pg : null)));
            return list;
        }
        catch (ApiException) { return Array.Empty<CustomerRow>(); }
    }

    /// <summary>The sync flow, surfaced as a button the cashier can press themselves.</summary>
    [RelayCommand]
    private Task Sync() => Outbox.Drain(lifetime.Token);

    /// <summary>Announces the quota state. Each state is announced once per run -
    /// repeating the same sentence on every refresh is noise.</summary>
    private void NoteQuota(JsonObject quota)
    {
        var s = Json.Str(quota, "state");
        // Only the last announced state is kept, so a state that changes and later returns is
        // announced again. An empty state neither announces nor clears it.
        if (s.Length == 0 || s == quotaShown) return;
        quotaShown = s;
        Services.Toasts.Show(L.T("pos.quota." + s, Json.Long(quota, "used"), Json.Long(quota, "limit")),
            "", s == "exhausted" ? "danger" : "info", "");
    }
}
