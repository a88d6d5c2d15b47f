using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Lorbenia.Core.Net;
using Lorbenia.Core.Shell;
using Lorbenia.Core.Settings;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>Records the accepted EULA (version 2026-11-15) with the server
/// once per install, after sign-in; while no session exists a later call
/// tries again.</summary>
public static class LegalSync
{
    private const string Flag = "legal_sent";
    private const string Key = "Software\\Lorbenia\\Legal";
    private const string Version = "2026-11-15";
    /// <summary>
    /// Stops a second call from posting while one is still in flight.
    /// </summary>
    private static bool busy;

    /// <summary>The EULA is not accepted on this machine yet, so the
    /// agreement sheet must be shown.</summary>
    public static bool NeedsSheet => !Legal.EulaAccepted(Key);

    /// <summary>The sheet's accept button: stamp the local mark.</summary>
    public static void Accept()
    {
        Legal.Write(new[] { "eula" }, Key);
    }

    public static async Task Send()
    {
        var settings = Services.Settings;
        Lorbenia.Core.Auth.Binding? binding;
        // Returns without sending when the EULA is not accepted locally, this version is already
        // recorded, or there is no binding or access token. Each case is retried on a later call.
        if (busy || !Legal.EulaAccepted(Key) || settings.Flag(Flag, "") == Version
            || (binding = Services.Session.Binding) is null || Services.Api.AccessToken.Length == 0) return;
        busy = true;
        try
        {
            await Services.Api.Post("/legal/accept", new JsonObject
            {
                ["documents"] = new JsonArray("eula"),
                ["channel"] = "desktop",
                ["device_id"] = binding.DeviceId,
            }, CancellationToken.None);
            // Set only after the post succeeds. It stores the version, so a different Version
            // constant sends again.
            settings.SetFlag(Flag, Version);
        }
        // the flag stays unset, so a later call tries again
        catch (ApiException error) { Log.Write("legal", $"{error.Code} {error.Message}"); }
        finally { busy = false; }
    }
}
