/*
 * Builds the devices view's templates in code rather than markup: a four-column grid panel and two
 * data templates. The templates bind "Label" and "Hint" by path against each item's data context.
 * Because they are static, all view instances share them, and each use creates fresh controls.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class DevicesView : UserControl
{
    /// <summary>
    /// UniformGrid fills rows left to right, so 10 items give 3 rows with 2 cells in the last.
    /// </summary>
    private static readonly ITemplate<Panel?> DeviceGridPanel =
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 4 });

    /// <summary>
    /// The item type is object, so the "Label" and "Hint" paths are resolved only at runtime.
    /// </summary>
    private static readonly FuncDataTemplate<object> DeviceCardTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel { Spacing = 2 };

            var title = new TextBlock { FontSize = 14 };
            title.Classes.Add("h3");
            title.Bind(TextBlock.TextProperty, new Binding("Label"));
            panel.Children.Add(title);

            // Wrapping lets a long hint break within the card's column width.
            var caption = new TextBlock { TextWrapping = TextWrapping.Wrap };
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty, new Binding("Hint"));
            panel.Children.Add(caption);

            return panel;
        });

    /// <summary>
    /// Shows only the label, without the hint caption.
    /// </summary>
    private static readonly FuncDataTemplate<object> DeviceNameTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var name = new TextBlock
            {
                FontWeight = FontWeight.Medium,
                FontSize = 13
            };
            name.Bind(TextBlock.TextProperty, new Binding("Label"));
            return name;
        });
}
