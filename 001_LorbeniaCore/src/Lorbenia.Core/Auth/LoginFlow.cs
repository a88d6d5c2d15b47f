namespace Lorbenia.Core.Auth;

/// <summary>The operator on this device.</summary>
public sealed record Operator(string Id, string Name, string Role, string Avatar = "");

/// <summary>The shop on this device and the currency it renders in.</summary>
public sealed record TxContext(
    string Currency = "IDR",
    string Timezone = "UTC",
    string StoreName = "",
    string TenantName = "",
    string BusinessType = "");

/// <summary>A login step the caller owns — UI changes are the caller's.</summary>
public abstract record LoginStep
{
    /// <summary>
    /// No further step is needed.
    /// </summary>
    public sealed record Done : LoginStep;

    /// <summary>
    /// A second factor is required; Challenge identifies that pending check.
    /// </summary>
    public sealed record Totp(string Challenge) : LoginStep;

    // Forced enrolment: the account has no second factor yet.
    public sealed record SecuritySetup : LoginStep;
}
