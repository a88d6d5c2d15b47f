using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Core.Shell;

// The owner's own invoice, as the billing warning reports it. The amount is what is
// still unpaid.
public sealed record BillingWarning(string InvoiceId, string Number, long Amount,
    string Currency, string DueDate, string PayUrl, string Message, string SetAt)
{
    /// <summary>
    /// Null when the reply has no warning object. Amount is in minor units, e.g. 12000 - 5000 =
    /// 7000 still owed. The due date keeps only its first ten characters; shorter values pass
    /// through whole.
    /// </summary>
    public static BillingWarning? Parse(JsonNode? node)
    {
        if (node?["billing_warning"] is not JsonObject warning) return null;
        var invoice = Json.Obj(warning, "invoice");
        var date = Json.Str(invoice, "due_at");
        return new BillingWarning(
            Json.Str(invoice, "id"), Json.Str(invoice, "invoice_no"),
            Json.Long(invoice, "amount_minor") - Json.Long(invoice, "paid_minor"),
            Json.Str(invoice, "currency"), date.Length >= 10 ? date[..10] : date,
            Json.Str(invoice, "public_url"), Json.Str(warning, "message"), Json.Str(warning, "created_at"));
    }
}

// The rules that decide when the warning is on screen, how long it waits, and where
// payment may go. Kept apart from the window so they can be tested without one.
public static class BillingGate
{
    public static readonly TimeSpan Snooze = TimeSpan.FromMinutes(5);

    public static DateTimeOffset SnoozeUntil(DateTimeOffset now) => now + Snooze;

    /// <summary>
    /// The warning stays hidden while an update blocks, while something holds it, or until the
    /// snooze ends. It shows again exactly at snoozedUntil.
    /// </summary>
    public static bool Shows(bool active, DateTimeOffset now, DateTimeOffset snoozedUntil,
        bool updateBlocking, bool holding) =>
        active && !updateBlocking && !holding && now >= snoozedUntil;

    // Only an absolute web address is worth opening.
    public static bool Safe(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var parsed)
        && parsed.Scheme is "https" or "http";

    // Whether the reply still carries a warning.
    public static bool StillActive(JsonNode? reply) =>
        reply?["billing_warning"] is JsonObject;

    public static bool ProofPending(JsonNode? reply) => Json.Bool(reply, "proof_pending");

    // What one live event asks of the shell. Only the warning and a release notice for
    // this product matter here.
    public static string? Signal(string text, string product)
    {
        // Malformed text or JSON that is not an object yields null instead of throwing.
        JsonObject? payload;
        try { payload = JsonNode.Parse(text) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
        var type = payload is null ? null : Json.Str(payload, "type");
        if (type == "billing_warning") return type;
        // A release notice counts only when its inner payload names this product.
        return type == "app_release" && Json.Str(Json.Obj(payload!, "payload"), "product") == product
            ? type : null;
    }
}
