/*
 * Sets up how the settings screen's option lists look, in code rather than markup. After the
 * markup loads, the theme, material and scale lists each get a uniform grid panel and a two-line
 * template showing a title and a caption. The language list gets a two-column template showing a
 * code and a name. Every template binds to Label and Hint by name, so text appears only for items
 * that have those properties.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Must run before the loop, which reads the named list controls this creates.
        InitializeComponent();
        // Theme and material lists use three columns with wrapped captions. The scale list uses
        // four columns and leaves its captions unwrapped.
        foreach (var (list, columns, wrap) in new[] { (ThemeList, 3, true), (MaterialList, 3, true), (ScaleList, 4, false) })
        {
            list.ItemsPanel = CreateOptionsPanel(columns);
            list.ItemTemplate = CreateOptionTemplate(wrap);
        }
        LanguageList.ItemTemplate = CreateLanguageTemplate();
    }

    /// <summary>
    /// The column count is fixed when the panel is made, so items fill rows left to right; seven
    /// items in three columns give three rows.
    /// </summary>
    private static FuncTemplate<Panel?> CreateOptionsPanel(int columns) =>
        new(() => new UniformGrid { Columns = columns });

    private static FuncDataTemplate<object> CreateOptionTemplate(bool wrapCaption) =>
        new((item, _) =>
        {
            var title = new TextBlock { FontSize = 14d };
            title.Classes.Add("h3");
            title.Bind(TextBlock.TextProperty, new Binding("Label"));

            var caption = new TextBlock();
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty, new Binding("Hint"));
            if (wrapCaption)
            {
                caption.TextWrapping = TextWrapping.Wrap;
            }

            var panel = new StackPanel { Spacing = 2d };
            panel.Children.Add(title);
            panel.Children.Add(caption);
            return panel;
        });

    private static FuncDataTemplate<object> CreateLanguageTemplate() =>
        new((item, _) =>
        {
            // The first column is a fixed 30 units wide and holds the short code taken from Hint.
            // The name from Label fills the rest of the width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("30,*"),
                ColumnSpacing = 10d
            };

            var code = new TextBlock();
            code.Classes.Add("langcode");
            code.Bind(TextBlock.TextProperty, new Binding("Hint"));
            grid.Children.Add(code);

            var name = new TextBlock();
            Grid.SetColumn(name, 1);
            name.Classes.Add("langname");
            name.Bind(TextBlock.TextProperty, new Binding("Label"));
            grid.Children.Add(name);

            return grid;
        });
}
