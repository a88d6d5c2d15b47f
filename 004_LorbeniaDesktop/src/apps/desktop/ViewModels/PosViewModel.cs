using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;

namespace Lorbenia.Desktop.ViewModels;

public sealed partial class PosViewModel : ViewModelBase, IDisposable
{
    // ---------- gift cards ----------

    /// <summary>Looks a gift card up by its code. An active card yields
    /// its balance and canonical code; anything else yields an error
    /// text.</summary>
    public async Task<(long Balance, string Code, string Error)> LookupGiftCardAsync(string code)
    {
        try
        {
            var res = await api.Get("/gift-cards/lookup/" + Uri.EscapeDataString(code.Trim()));
            var card = Json.Obj(res, "card");
            var status = Json.Str(card, "status");
            // Balance and code are returned only for an active card; any other status maps to its
            // own localized message.
            return status == "active"
                ? (Json.Long(card, "balance"), Json.Str(card, "code"), "")
                : (0L, "", L.T("pos.gift.status." + status));
        }
        catch (ApiException e)
        {
            // Strips the 10-character "gift_card_" prefix, so "gift_card_" + reason becomes the
            // key "pos.gift.error." + reason.
            var reason = e.Code.StartsWith("gift_card_", StringComparison.Ordinal)
                ? e.Code[10..]
                : "failed";
            return (0L, "", L.T("pos.gift.error." + reason));
        }
    }

    /// <summary>Loads an amount onto a gift card (an empty code issues a
    /// new card) at the bound store.</summary>
    public async Task<(string Code, long Balance, bool Issued, string Error)> LoadGiftCardAsync(
        string code, long amount, string method)
    {
        try
        {
            var res = await api.Post("/gift-cards/load", new JsonObject
            {
                ["code"] = code.Length > 0 ? code : null,
                ["amount"] = amount,
                ["method"] = method,
                ["store_id"] = binding.StoreId,
            });
            var card = Json.Obj(res, "card");
            return (Json.Str(card, "code"), Json.Long(card, "balance"),
                Json.Str(res, "kind") == "issue", "");
        }
        catch (ApiException e)
        {
            string error;
            // Gift-card errors get localized text, a missing register session gets its own
            // message, and any other error shows the server's message as is.
            if (e.Code.StartsWith("gift_card_", StringComparison.Ordinal))
                error = L.T("pos.gift.error." + e.Code[10..]);
            else
                error = e.Code == "no_open_session" ? L.T("pos.err.register") : e.Message;
            return ("", 0L, false, error);
        }
    }
}
