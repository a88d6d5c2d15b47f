using System;
using System.Globalization;
using System.Threading.Tasks;
using Lorbenia.Core.Net;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>
/// The PIN sign-in shared by the lock screen and the operator picker.
///
/// The pad remembers which length worked; the size is stored per user under <c>pin_len.{id}</c>
/// — a number about this device, not a secret (the PIN itself is never saved) — and
/// opening the pad starts from it.
/// </summary>
public static class PinLogin
{
    /// <summary>
    /// A missing user, a missing flag or a non-number gives 0, which PinEntry.Expected treats as
    /// not known.
    /// </summary>
    public static int Length(string? userId) =>
        userId is { Length: > 0 } && int.TryParse(Services.Settings.Flag("pin_len." + userId, ""), out var n)
            ? n : 0;

    public static async Task Enter(PinEntry pin, Func<string, Task> login, string? userId)
    {
        // Read before the call, so the stored size is the length that was submitted, whatever
        // login does to the pad.
        var length = pin.Value.Length;
        try
        {
            // Only 401 or 403 for a named user clears the stored length. Any other failure keeps
            // it and propagates unchanged.
            await login(userId!);
        }
        catch (ApiException ex)
            when (ex.Status is 401 or 403 && userId is { Length: > 0 })
        {
            // A refused PIN: forget the stored length so the next try does not fill a
            // wrong-size pad.
            Services.Settings.SetFlag("pin_len." + userId!, "");
            // With Expected unknown, the next try waits for the idle timer instead of submitting
            // at the old length.
            pin.Expected = 0;
            throw;
        }
        // Remember the size against the account that actually signed in.
        if (Services.Session.Current is { } signedIn)
            Services.Settings.SetFlag(
                "pin_len." + signedIn.Id, length.ToString(CultureInfo.InvariantCulture));
    }
}
