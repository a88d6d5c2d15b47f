using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class NotificationsView : UserControl
{
    public NotificationsView() { InitializeComponent(); }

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
        rows.ItemTemplate = new FuncDataTemplate<PrefRow>((row, _) => BuildPrefRow(row));

        return panel;
    }
}
