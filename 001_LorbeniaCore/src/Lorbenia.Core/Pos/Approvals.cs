using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using System.Text.Json.Nodes;

namespace Lorbenia.Core.Pos;

public sealed record CashSource(string Id, string Label)
{
    /// <summary>
    /// An empty Id marks the outside-the-branch entry from CashSources; Apply sends cash_outside
    /// for it instead of a session id.
    /// </summary>
    public bool Outside => Id.Length == 0;
}

public static class Approvals
{
    // Tenant-scoped settings (discount_pin, over_limit_pin, refund_pin,
    // void_pin, close_variance_pin) are configured per workspace on the
    // server and a cashier device cannot read or change them. The PIN is
    // entered fresh at the point of approval instead, and the server
    // decides, not this client.
    public static async Task<string> ExchangePin(ApiClient api, string kind, long amount,
        string storeId, string pin, JsonObject? payload = null, CancellationToken ct = default)
    {
        var response = await api.Post("/pos/approvals/pin", new JsonObject
        {
            ["kind"] = kind, ["amount"] = amount, ["store_id"] = storeId,
            ["pin"] = pin, ["payload"] = payload ?? new JsonObject(),
        }, ct);
        return Json.Str(Json.Obj(response, "approval"), "id")!;
    }

    /// <summary>
    /// Codes starting with approval_ lose that 9-character prefix and map under pos.approval, so
    /// approval_x reads pos.approval.x. Any other code shows the exception's friendly text.
    /// </summary>
    public static string Message(ApiException e) => e.Code switch
    {
        "approver_invalid" => L.T("pos.approval.pin_invalid"),
        _ when e.Code.StartsWith("approval_", StringComparison.Ordinal)
            => L.T("pos.approval." + e.Code[9..]),
        _ => e.Friendly,
    };

    /// <summary>
    /// The cash source choices for a cash-out: the store's open register
    /// sessions plus head office / cash outside the branch. The cashier either
    /// picks a session or marks the cash came from outside.
    /// </summary>
    public static async Task<IReadOnlyList<CashSource>> CashSources(ApiClient api, string storeId,
        CancellationToken ct = default)
    {
        var sessions = Json.List(await api.Get(
            "/register/open-sessions?store_id=" + Uri.EscapeDataString(storeId), ct), "sessions");
        var sources = new List<CashSource>();
        sources.AddRange(sessions.Select(s => new CashSource(
            Json.Str(s, "id")!,
            // two terminals can share a display name: the cashier must be able
            // to fund from THIS terminal, not guess between identical rows.
            Json.Str(s, "terminal_name") is { Length: > 0 } terminal
                ? Json.Str(s, "user_name") + " · " + terminal
                : Json.Str(s, "user_name")!)));
        // The outside entry is always added last, so the list is never empty, even when no session
        // is open.
        sources.Add(new CashSource("", L.T("cash.source.outside")));
        return sources.AsReadOnly();
    }

    public static void Apply(JsonObject body, CashSource? source)
    {
        // A null source leaves the body untouched. Otherwise exactly one of cash_outside or
        // cash_session_id is set.
        if (source is null) return;
        if (source.Outside) body["cash_outside"] = true;
        else body["cash_session_id"] = source.Id;
    }
}
