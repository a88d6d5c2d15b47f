using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace Lorbenia.Hardware;

/// <summary>One reading off the scale, converted to kilograms,
/// with whether it had settled when it left the scale.</summary>
public sealed record ScaleReading(double Kg, bool Stable);

/// <summary>A scale over a serial port: asked for its weight with a
/// request, answered with status-gross-unit frames.</summary>
public sealed class Scale : IDisposable
{
    /// <summary>How long an open port may go without a frame before the
    /// scale is taken for silent.</summary>
    public const int SilentAfterMs = 3000;

    readonly object gate = new();
    string port;
    int baud;
    SerialLink? link;
    CancellationTokenSource? poller;
    TaskCompletionSource<ScaleReading?>? pending;
    ScaleReading? last;
    long seen;
    bool silent;

    public Scale(string port, int baud = 9600)
    {
        this.port = port;
        this.baud = baud;
    }

    /// <summary>A reading that differs from the last one arrived while
    /// the watch runs.</summary>
    public event Action<ScaleReading>? Changed;

    /// <summary>The scale has gone quiet under an open listener.</summary>
    public event Action? Silent;

    /// <summary>Reads one status-gross-unit frame; null when the frame
    /// does not match that shape.</summary>
    public static ScaleReading? Parse(string frame)
    {
        // Spaces inside the number are removed and a comma decimal is accepted: "ST,GS,+ 1,250kg"
        // reads as 1.25 kg, stable.
        var match = Pattern.Match(frame);
        if (!match.Success) return null;
        var value = double.Parse(match.Groups["n"].Value.Replace(" ", "").Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture);
        // Grams divide by 1000 and pounds multiply by 0.45359237. A frame with no unit is taken as
        // kilograms.
        var kg = match.Groups["u"].Value.ToLowerInvariant() switch
        {
            "g" => value / 1000,
            "lb" or "lbs" => value * 0.45359237,
            _ => value,
        };
        // Only a "US" status means unstable, so a frame with no status counts as stable. Rounding
        // to four places lets equal readings compare equal in OnFrame.
        return new ScaleReading(Math.Round(kg, 4), !match.Groups["s"].Value.Equals("US", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Asks the scale for one reading with a "W" request; the
    /// next frame that parses resolves the wait. Null if none arrives
    /// within a second and a half.</summary>
    public async Task<ScaleReading?> Read(CancellationToken ct)
    {
        // Continuations run asynchronously, so TrySetResult from the serial thread doesn't run the
        // awaiting code while the receive lock is held.
        var wait = new TaskCompletionSource<ScaleReading?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The wait is registered before the request goes out, so a quick answer isn't lost.
        pending = wait;
        await Task.Run(Poll, ct);   // an unplugged port blocks here, not on the caller
        try { return await wait.Task.WaitAsync(TimeSpan.FromMilliseconds(1500), ct); }
        catch (TimeoutException) { return null; }
    }

    /// <summary>Starts the watch: polls the scale whenever it has been
    /// quiet for a moment and turns every new reading into
    /// <see cref="Changed"/>. The port is opened here, not with the till.</summary>
    public void Start()
    {
        CancellationToken token;
        lock (gate)
        {
            // A second Start does nothing while the watch runs.
            if (poller is not null) return;
            link ??= new SerialLink(port, baud, OnFrame).Open();
            poller = new CancellationTokenSource();
            token = poller.Token;
        }
        _ = Loop(token);
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Cancelling ends the loop. The link is dropped under the lock, so Poll can't write to
            // a port that is being disposed.
            poller?.Cancel();
            poller?.Dispose();
            poller = null;
            link?.Dispose();
            link = null;
        }
    }

    /// <summary>Opens the port if needed and sends one request, under
    /// the lock so that concurrent writes don't interleave.</summary>
    void Poll()
    {
        lock (gate)
        {
            try
            {
                link ??= new SerialLink(port, baud, OnFrame).Open();
                link.Write("W\r\n"u8.ToArray());
            }
            catch (HardwareException)
            {
                // The broken port is dropped, so the next Poll opens it afresh.
                link?.Dispose();
                link = null;
                throw;
            }
        }
    }

    /// <summary>Polls while the watch runs. A frame inside the settle
    /// window means the scale is already answering and no request is
    /// sent. A failed request marks the scale silent; polling goes on.</summary>
    async Task Loop(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(150));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                var idle = Environment.TickCount64 - Volatile.Read(ref seen);
                // A frame within the last 350 ms means the scale is already answering, so no
                // request is sent.
                if (idle < 350) continue;
                // After three seconds of quiet the scale is marked silent, but requests keep going
                // out.
                if (idle >= SilentAfterMs) MarkSilent();
                try { Poll(); }
                catch (HardwareException) { MarkSilent(); }
            }
        }
        catch (OperationCanceledException) { }
    }

    void MarkSilent()
    {
        // Silent fires once per quiet spell; the next valid frame resets it.
        if (silent) return;
        silent = true;
        // Clearing last makes the first reading after silence raise Changed even if its value is
        // unchanged.
        last = null;
        Silent?.Invoke();
    }

    void OnFrame(string frame)
    {
        var reading = Parse(frame);
        if (reading is null) return;
        Volatile.Write(ref seen, Environment.TickCount64);
        silent = false;
        pending?.TrySetResult(reading);
        // Record equality compares both Kg and Stable.
        if (reading == last) return;
        last = reading;
        // A Read without the watch only resolves its wait and raises no event.
        if (poller is not null) Changed?.Invoke(reading);
    }

    /// <summary>Status, optional gross header (GS/NT/TR), the number,
    /// and a unit one to three letters long — kg, g or lb/lbs — which
    /// indicators also write lower-cased, or not at all.</summary>
    static readonly Regex Pattern = new(
        @"^[\x00-\x20]*(?:(?<s>ST|US)[ ]*,[ ]*)?(?:(?:GS|NT|TR)[ ]*,[ ]*)?(?<n>[+-]?[ ]*\d+(?:[.,]\d+)?)[ ]*(?<u>kg|g|lbs?)?[\x00-\x20]*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

/// <summary>One serial port with a background reader that hands back
/// whole lines.</summary>
internal sealed class SerialLink : IDisposable
{
    string port;
    int baud;
    Action<string>? frame;
    readonly SerialPort serial;
    readonly StringBuilder buffer = new();

    public SerialLink(string port, int baud, Action<string>? frame = null)
    {
        this.port = port;
        this.baud = baud;
        this.frame = frame;
        serial = new SerialPort(this.port, this.baud);
    }

    public SerialLink Open()
    {
        if (frame is not null)
        {
            // The reader is attached only when a callback exists to receive lines.
            serial.DataReceived += (_, _) => Receive();
        }
        try { serial.Open(); }
        catch (Exception e) when (Io(e))
        {
            serial.Dispose();
            // Names the port, not the library type.
            throw new HardwareException($"{port}: {e.Message}");
        }
        return this;
    }

    /// <summary>Sends one command. The write is bounded: a driver that has
    /// stopped accepting bytes raises instead of pinning the caller, whose
    /// timer would otherwise pile up.</summary>
    public void Write(byte[] data)
    {
        try
        {
            // The timeout is 5 s plus ten bits per byte at the baud rate: 3 bytes at 9600 gives
            // 5003 ms. Max guards against a zero baud rate.
            serial.WriteTimeout = 5000 + data.Length * 10000 / Math.Max(1, baud);
            serial.Write(data, 0, data.Length);
            serial.BaseStream.Flush();
        }
        catch (Exception e) when (Io(e))
        {
            throw new HardwareException($"{port}: {e.Message}");
        }
    }

    public void Dispose() => serial.Dispose();

    /// <summary>The failures a driver can raise while the port is ours:
    /// vanished, held by another process, gone mid-read, or a port name
    /// the library refuses as a value.</summary>
    static bool Io(Exception e) => e is IOException or TimeoutException
        or UnauthorizedAccessException or InvalidOperationException
        or ArgumentException;

    void Receive()
    {
        // The lock spans the parse: data events may overlap on the
        // driver's threads.
        lock (buffer)
        {
            string input;
            try { input = serial.ReadExisting(); }
            // Disposed or closed mid-receive: nothing left to read.
            catch (Exception e) when (Io(e)) { return; }
            buffer.Append(input);
            // Splitting on either character turns CRLF into an empty piece, which the length check
            // drops.
            var lines = buffer.ToString().Split('\r', '\n');

            // The tail was never terminated, so it may be half a frame.
            buffer.Clear().Append(lines[^1].Length > 256 ? "" : lines[^1]);
            foreach (var line in lines[..^1])
            {
                var text = line.Trim();
                if (text.Length > 0) frame?.Invoke(text);
            }
        }
    }
}

/// <summary>A serial keyboard wedge (scanners that skip the HID stack):
/// turns lines off a COM port into barcode strings.</summary>
public sealed class SerialScanner : IDisposable
{
    string port;
    int baud;
    SerialLink? link;

    public SerialScanner(string port, int baud = 9600)
    {
        this.port = port;
        this.baud = baud;
    }

    public event Action<string>? Scanned;

    public void Start()
    {
        // Calling Start again keeps the open link.
        link ??= new SerialLink(port, baud, code => Scanned?.Invoke(code)).Open();
    }

    public void Dispose()
    {
        link?.Dispose();
        link = null;
    }
}
