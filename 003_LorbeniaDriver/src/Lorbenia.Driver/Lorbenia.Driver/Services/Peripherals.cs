using Lorbenia.Hardware;

namespace Lorbenia.Driver.Services;

/// <summary>The scale and the serial scanner on the ports set in <see cref="Settings"/>, opened when first asked for.</summary>
public sealed class Peripherals(Settings settings) : IDisposable
{
    private readonly object gate = new();
    private readonly List<Action<string>> listeners = [];
    private Scale scale;
    private DevicePort scalePort;
    private SerialScanner scanner;

    /// <summary>One reading; null when no scale is set or it does not answer.</summary>
    public async Task<ScaleReading> Weigh(CancellationToken ct)
    {
        var port = settings.Config.Scale;
        if (port.Port.Length == 0) return null;
        Scale current;
        lock (gate)
        {
            if (scale is null || scalePort != port)
            {
                scale?.Dispose();
                (scale, scalePort) = (new Scale(port.Port, port.Baud), port);
            }
            current = scale;
        }
        try { return await current.Read(ct); }
        catch (HardwareException e)
        {
            Log.Write("scale", e.Message);
            return null;
        }
    }

    /// <summary>Hands every scanned code to <paramref name="listener"/> until the result is disposed.</summary>
    public IDisposable Subscribe(Action<string> listener)
    {
        lock (gate)
        {
            listeners.Add(listener);
            var port = settings.Config.Scanner;
            if (scanner is null && port.Port.Length > 0)
            {
                scanner = new SerialScanner(port.Port, port.Baud);
                scanner.Scanned += Scanned;
                try { scanner.Start(); }
                catch (HardwareException e)
                {
                    Log.Write("scanner", e.Message);
                    scanner = null;
                }
            }
        }
        return new Subscription(() =>
        {
            lock (gate)
            {
                listeners.Remove(listener);
                if (listeners.Count > 0) return;
                scanner?.Dispose();
                scanner = null;
            }
        });
    }

    public void Dispose()
    {
        lock (gate)
        {
            scale?.Dispose();
            scanner?.Dispose();
            (scale, scanner) = (null, null);
        }
    }

    private void Scanned(string code)
    {
        Action<string>[] now;
        lock (gate) now = [.. listeners];
        foreach (var listener in now) listener(code);
    }

    private sealed class Subscription(Action release) : IDisposable
    {
        public void Dispose() => release();
    }
}
