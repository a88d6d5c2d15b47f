using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Lorbenia.Core.Text;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>A home-screen tile. <see cref="Ready"/> tiles are live; the rest are coming soon.</summary>
public sealed partial class Tile : ObservableObject
{
    public Tile(string key, string icon, string from, string to, bool ready = true)
    {
        Key = key;
        // Text is looked up once here and kept in get-only properties, so these strings do not
        // follow later language changes.
        Label = L.T($"nav.{key}");
        Hint = L.T($"nav.{key}.hint");
        Icon = (Geometry)Avalonia.Application.Current!.FindResource($"Icon.{icon}")!;
        // from and to must be colour strings Color.Parse accepts. The gradient runs diagonally
        // from top-left to bottom-right.
        Fill = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = new GradientStops { new GradientStop(Color.Parse(from), 0), new GradientStop(Color.Parse(to), 1) },
        };
        Ready = ready;
    }

    public string Key { get; }
    public string Label { get; }
    public string Hint { get; }
    public Geometry Icon { get; }
    public IBrush Fill { get; }
    public bool Ready { get; }
    public bool Soon => !Ready;

    /// <summary>Optional small text shown on the tile corner (e.g. pesanan ke dapur count). Empty hides it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBadge))]
    private string badge = "";
    /// <summary>
    /// Badge notifies this property, so the badge's visibility stays in step with its text.
    /// </summary>
    public bool HasBadge => Badge.Length > 0;
}
