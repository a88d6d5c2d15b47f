using System.Text;

namespace Lorbenia.Core.Shell;

// Where a scan came from.
public enum ScanSource { Wedge, Serial }

// One scan as far as the scanner-setup screen can tell: the characters read, those
// that had no place in the alphabet, the timing that separates a wedge's burst from a
// person's typing, and whether it read as a scanner.
public sealed record ScanReading(ScanSource Source, string Code, string Raw,
    string Unmapped, double? MaxGap, double? AvgGap, bool Scanner);

// The reading logic, pulled out of the window so the same rules can be tested without
// one. A wedge offers no way to ask whether a character arrived from it or from the
// keyboard, so timing is the tell.
public sealed class ScanProbe
{
    readonly WedgeDetector detector;
    readonly StringBuilder raw = new();
    readonly SortedSet<char> unmapped = new();
    readonly List<double> gaps = new();

    public ScanProbe(Func<double>? clock = null) => detector = new WedgeDetector(clock);

    public void Text(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        detector.Add(text);
        // The first text, or a gap longer than a burst, starts a new scan. Earlier characters
        // leave this probe's state, and that gap is not recorded. Add must come first because
        // LastGap describes this text.
        if (raw.Length == 0 || detector.LastGap > WedgeDetector.Burst) Reset();
        else gaps.Add(detector.LastGap);
        raw.Append(string.Concat(text.Select(Show)));
        foreach (var c in text.Where(c => !WedgeDetector.Mapped(c))) unmapped.Add(c);
    }

    public void Control(char c) => Text(c.ToString());

    public ScanReading? Enter() => Finish(detector.Wedge);

    public ScanReading? Commit() => Finish(detector.Steady);

    // What has arrived so far, without finishing the scan.
    public ScanReading? Peek() => raw.Length == 0 ? null : Build(detector.Buffer, detector.Steady);

    ScanReading? Finish(bool wedge)
    {
        var result = raw.Length == 0 ? null : Build(detector.Buffer, wedge);
        // Taken only after Build, which reads the detector's buffer.
        detector.Take();
        Reset();
        return result;
    }

    /// <summary>
    /// Always tagged Wedge; serial readings come only from Serial.
    /// </summary>
    ScanReading Build(string code, bool wedge) => new(ScanSource.Wedge, code,
        raw.ToString(), Codes(unmapped), gaps.Count > 0 ? gaps.Max() : null,
        gaps.Count > 0 ? gaps.Average() : null, wedge);

    /// <summary>
    /// Serial input has no timing, always counts as a scanner, and lists each unmapped character
    /// once, in order.
    /// </summary>
    public ScanReading Serial(string code) => new(ScanSource.Serial, code,
        string.Concat(code.Select(Show)), Codes(code.Where(c => !WedgeDetector.Mapped(c)).ToHashSet().Order()),
        null, null, true);

    public void Clear()
    {
        detector.Clear();
        Reset();
    }

    void Reset() { raw.Clear(); unmapped.Clear(); gaps.Clear(); }

    /// <summary>
    /// An unmapped character with code 9 shows as "&lt;U+0009&gt;".
    /// </summary>
    static string Show(char c) => WedgeDetector.Mapped(c) ? c.ToString() : $"<U+{(int)c:X4}>";
    static string Codes(IEnumerable<char> chars) => string.Join(" ", chars.Select(c => $"U+{(int)c:X4}"));
}
