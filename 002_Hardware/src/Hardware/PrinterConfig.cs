namespace Lorbenia.Hardware;

/// <summary>One report line: left and right text, optionally bold or a rule.</summary>
public sealed record ReportRow(
    string Left,
    string Right = "",
    bool Bold = false,
    bool Rule = false);

/// <summary>
/// PoleDisplay drops and reopens its serial link on this exception type.
/// </summary>
public sealed class HardwareException(string message) : Exception(message);
