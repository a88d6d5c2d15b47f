using System;

namespace Lorbenia.Core.Chat;

/// <summary>
/// The numbers that decide one recording: within these it becomes a message, outside them
/// it is refused.
/// </summary>
public static class Voice
{
    /// <summary>Five minutes.</summary>
    public const int MaxMs = 300_000;

    /// <summary>Half a second: an accidental press must not send.</summary>
    public const int MinMs = 500;

    /// <summary>Media Foundation AAC exists since Windows 10 1809.</summary>
    public static bool Supported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763);

    /// <summary>
    /// Empty wins even at 0 ms, and duration is judged before size. Bounds are inclusive: exactly
    /// 500 ms and exactly 300 000 ms pass.
    /// </summary>
    public static VoiceVerdict Judge(long ms, long size) => size switch
    {
        <= 0 => VoiceVerdict.Empty,
        _ when ms < MinMs => VoiceVerdict.Short,
        _ when ms > MaxMs => VoiceVerdict.Long,
        _ when size > Rules.MaxAudio => VoiceVerdict.Big,
        _ => VoiceVerdict.Ok,
    };

    /// <summary>The language key behind the verdict.</summary>
    public static string Refusal(VoiceVerdict verdict) => "chat.voice.err." + verdict.ToString().ToLowerInvariant();

    /// <summary>The name a recording is sent under.</summary>
    public static string FileName(DateTimeOffset at)
        => "voice-" + at.ToLocalTime().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".m4a";

    /// <summary>
    /// A negative time shows "0:00". Fractions are dropped: 65 400 ms gives "1:05".
    /// </summary>
    public static string Clock(long ms) => Rules.Clock((int)(Math.Max(0, ms) / 1000));

    /// <summary>
    /// A zero or negative total gives 0 instead of dividing.
    /// </summary>
    public static double Progress(long position, long total)
        => total > 0 ? Math.Clamp((double)position / total, 0, 1) : 0;

    /// <summary>
    /// True at exactly MaxMs, a length Judge still accepts.
    /// </summary>
    public static bool Elapsed(long ms) => ms >= MaxMs;
}
