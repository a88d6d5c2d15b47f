namespace Lorbenia.Core.Shell;

using System.Diagnostics;
using System.Linq;
using System.Text;

/// <summary>
/// Spots a barcode scanner inside keyboard input. The device types a code faster
/// than any hand can and ends with Enter, so a line that arrives fast and steady
/// is a scan, and the same line typed one key at a time is somebody searching.
/// </summary>
public sealed class WedgeDetector {
    /// <summary>
    /// All three timings are in milliseconds, matching the clock.
    /// </summary>
    public const double Gap = 45;
    public const double Burst = 400;
    public const double Settle = 150;
    public const int MinLength = 4;

    private readonly Func<double> now;
    private readonly StringBuilder buffer = new();
    private double last;
    private bool steady;

    public WedgeDetector(Func<double>? clock = null) =>
        now = clock ?? Clock;

    public string Buffer => buffer.ToString();
    public double LastGap { get; private set; }
    public bool Steady => steady && buffer.Length >= MinLength;
    /// <summary>
    /// Beyond being steady, a scan also needs its last key to have arrived within Settle ms.
    /// </summary>
    public bool Wedge => Steady && now() - last < Settle;

    /// <summary>
    /// True for a printable ASCII character rather than a key that edits or
    /// confirms the field.
    /// </summary>
    public static bool Mapped(char c) =>
        c > ' ' && c < (char)127;

    public string Add(string text) {
        var at = now();
        LastGap = at - last;
        last = at;

        // An empty buffer or a pause over Burst starts a new line and counts it as steady. A gap
        // over Gap marks the line as typed until the next reset.
        if (buffer.Length == 0 || LastGap > Burst) {
            buffer.Clear();
            steady = true;
        } else if (LastGap > Gap) {
            steady = false;
        }
        // Dropped characters still update the timing above.
        var taken = new string(text.Where(Mapped).ToArray());
        buffer.Append(taken);
        return taken;
    }

    public string Take() {
        var line = buffer.ToString();
        buffer.Clear();
        return line;
    }

    public void Clear() =>
        buffer.Clear();

    private static double Clock() =>
        Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
}
