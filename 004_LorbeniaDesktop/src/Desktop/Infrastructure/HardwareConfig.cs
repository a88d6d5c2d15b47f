/*
 * Holds this machine's device settings as an immutable record whose defaults also fill any fields
 * missing from the saved "hardware" flag; Peripherals reads it at startup and reopens devices
 * whenever it is saved.
 */
using Lorbenia.Hardware;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>The devices attached to this machine, saved as one settings flag.</summary>
public sealed record HardwareConfig
{
    public PrinterConfig Printer { get; init; } = new("none", "", 0, 9600, true, true, true);
    /// <summary>
    /// Kind "none" means no printer, so kitchen tickets go to the receipt printer instead.
    /// </summary>
    public PrinterConfig Kitchen { get; init; } = new("none", "", 0, 9600, true, true, true);
    public LabelConfig Label { get; init; } = new("none", "", "zpl", 50, 30, 203, 2);
    public bool Display { get; init; }
    public int Screen { get; init; } = 1;
    /// <summary>
    /// An empty port string leaves that device closed.
    /// </summary>
    public string Pole { get; init; } = "";
    public string ScalePort { get; init; } = "";
    public string ScannerPort { get; init; } = "";
    /// <summary>
    /// One baud rate serves the pole display, scale and scanner alike.
    /// </summary>
    public int Baud { get; init; } = 9600;
}
