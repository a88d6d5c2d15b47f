/*
 * Immutable row records that the dashboard view model builds from server JSON: KPI tiles,
 * low-stock rows and recent-activity rows.
 */
using Avalonia.Media;

namespace Lorbenia.Desktop.ViewModels;

public sealed record KpiViewModel(string Label, string Value, DeltaInfo Delta, double[] Series, int Tone,
    Geometry? Icon, string Hint);
public sealed record LowRow(string Name, string Badge, bool Out);
public sealed record ActivityRow(string Ref, string Status, string Time, int Tone);
