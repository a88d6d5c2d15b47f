/*
 * Builds the notification preference groups in code: each group shows a header bound to its Title
 * and a list of its Rows, and each row becomes a grid with the event label and one checkbox per
 * channel. Bindings resolve against the inherited data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class NotificationsView : UserControl
{
    private static Control BuildPrefGroup()
    {
        var panel = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 12)
        };

        var header = new TextBlock();
        panel.Children.Add(header);
        header.Classes.Add("strong");
        header.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Margin = new Thickness(0, 0, 0, 4);

        var rows = new ItemsControl();
        panel.Children.Add(rows);
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // Each item in Rows is turned into its grid by BuildPrefRow.
        rows.ItemTemplate = new FuncDataTemplate<PrefRow>((row, _) => BuildPrefRow(row));

        return panel;
    }

    /// <summary>One event: its label and a toggle for each channel, under the channel headers.</summary>
    private static Control BuildPrefRow(PrefRow row)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,88,88,88,88"), MinHeight = 32 };
        // The label is copied once when the row is built; only the toggles stay bound.
        grid.Children.Add(new TextBlock { Text = row.Label, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        string[] cells = [nameof(PrefRow.InApp), nameof(PrefRow.Push), nameof(PrefRow.Email), nameof(PrefRow.WhatsApp)];
        for (var i = 0; i < cells.Length; i++)
        {
            var toggle = new CheckBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
            // Column 0 holds the label, so channel i sits in column i + 1; Email, at index 2,
            // lands in column 3.
            Grid.SetColumn(toggle, i + 1);
            // TwoWay writes a click back to the channel's On value.
            toggle.Bind(CheckBox.IsCheckedProperty, new Binding(cells[i] + ".On") { Mode = BindingMode.TwoWay });
            toggle.Bind(IsEnabledProperty, new Binding(cells[i] + ".Editable"));
            // A hidden toggle keeps its fixed 88-wide column, so later cells stay in place.
            toggle.Bind(IsVisibleProperty, new Binding(cells[i] + ".Available"));
            grid.Children.Add(toggle);
        }
        return grid;
    }
}
