namespace Lorbenia.Core.Auth;

/// <summary>What a tier keeps: the bearer token and the device identity and
/// store scope it was issued for.</summary>
public sealed record Binding(
    string Token,
    string DeviceId,
    string TerminalId,
    string TerminalName,
    string TerminalCode,
    string StoreId,
    string StoreName,
    string TenantId,
    string TenantName,
    string BusinessType,
    string Role = "terminal",
    string Origin = "",
    string StoreCode = "");
