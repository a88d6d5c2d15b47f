/*
 * A dashboard control that creates its own API client and a stats service over it, becomes its own
 * data context so its markup can bind to Stats, and asks the service to refresh once the control
 * is loaded. A static helper builds in code a three-column row whose parts bind to Tone, Title,
 * Subtitle and Value on the item it is given as data context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lorbenia.Core;
using Lorbenia.Core.Contracts;
using Lorbenia.Core.Enums;
using Lorbenia.Desktop.Controls;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views;

public partial class DashboardView : UserControl
{
    private readonly DesktopApi _api = new();
    private readonly DashboardStatsService _stats;

    public DashboardStatsService Stats => _stats;

    public event EventHandler? MockDataFallback;

    public DashboardView()
    {
        InitializeComponent();
        // Field initializers run before this body, so _api already exists when the service
        // receives it.
        _stats = new DashboardStatsService(_api, Reactivity.Dispatcher);
        DataContext = this;
        // Deferring to Loaded keeps the refresh out of construction, so it starts only after the
        // control is attached.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        await _stats.RefreshAsync();
    }

    private static Control BuildItemRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };

        var dot = new Dot
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        dot.Bind(Dot.ToneProperty, new Binding("Tone"));
        grid.Children.Add(dot);

        var texts = new StackPanel
        {
            Margin = new Thickness(10, 0, 10, 0)
        };
        Grid.SetColumn(texts, 1);

        var title = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.PrefixCharacterEllipsis
        };
        title.Classes.Add("strong");
        title.Classes.Add("trim");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        texts.Children.Add(title);

        var subtitle = new TextBlock();
        subtitle.Classes.Add("caption");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        texts.Children.Add(subtitle);

        grid.Children.Add(texts);

        var value = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(value, 2);
        value.Classes.Add("caption");
        value.Classes.Add("num");
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        grid.Children.Add(value);

        return grid;
    }
}
