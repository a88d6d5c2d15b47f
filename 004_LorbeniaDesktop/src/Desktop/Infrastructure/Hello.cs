/*
 * Wraps Windows Hello consent verification. Available reports whether the device can be used, and
 * Verify prompts over a given window handle. Both return false off Windows or when the underlying
 * COM call throws.
 */
namespace Lorbenia.Desktop.Infrastructure;
using System.Runtime.InteropServices;
using Windows.Security.Credentials;
using Windows.Security.Credentials.UI;

/// <summary>
/// Windows Hello standing in for the PIN.
/// </summary>
public static class Hello
{
    public static async Task<bool> Available()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // Any availability other than Available, such as no device or disabled by policy,
            // reads as false.
            return await UserConsentVerifier.CheckAvailabilityAsync()
                == UserConsentVerifierAvailability.Available;
        }
        catch (COMException) { return false; }
    }

    /// <summary>Prompts once, attached to the given window.</summary>
    public static async Task<bool> Verify(nint window, string message)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // The native window handle parents the prompt; a cancel or any other non-Verified
            // result counts as false.
            var result = await UserConsentVerifierInterop.RequestVerificationForWindowAsync(window, message);
            return result == UserConsentVerificationResult.Verified;
        }
        catch (COMException) { return false; }
    }
}
