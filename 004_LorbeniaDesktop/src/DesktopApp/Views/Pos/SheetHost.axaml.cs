/*
 * Builds the controls for one modifier group in code: a header row with the group name, a chip
 * shown only when the group is required, and a hint on the right, followed by a wrapping row of
 * toggle buttons, one per choice. Every control gets its data by binding path names, so values
 * come from whatever item becomes its DataContext. The group-level paths are Name, IsRequired,
 * SelectionHint and Choices, while each toggle binds IsSelected and Label on a ModChoice.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SheetHost : UserControl
{
    /// <summary>
    /// Returns a new control tree on each call, so it can serve as the body of an item template.
    /// </summary>
    private static Control BuildModifierGroup()
    {
        var group = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 14)
        };

        // The title row takes the leftover width (*), and the hint in column 1 sizes to its own
        // text.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        title.Classes.Add("label");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        titleRow.Children.Add(title);

        var requiredChip = new Border { Padding = new Thickness(8, 1, 8, 1) };
        requiredChip.Classes.Add("chip");
        requiredChip.Classes.Add("warning");
        // The chip shows only while IsRequired is true, and its text is set once below from a key.
        requiredChip.Bind(Visual.IsVisibleProperty, new Binding("IsRequired"));

        var requiredText = new TextBlock { FontSize = 11 };
        SetTranslatedText(requiredText, "pos.mod.required");
        requiredChip.Child = requiredText;
        titleRow.Children.Add(requiredChip);

        header.Children.Add(titleRow);

        var hint = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(hint, 1);
        hint.Classes.Add("caption");
        hint.Bind(TextBlock.TextProperty, new Binding("SelectionHint"));
        header.Children.Add(hint);

        group.Children.Add(header);

        // Choices wrap onto new lines with 8 px gaps both ways, and each item gets a toggle from
        // BuildModChoice.
        var choices = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel
            {
                ItemSpacing = 8,
                LineSpacing = 8
            }),
            ItemTemplate = new FuncDataTemplate<ModChoice>((_, _) => BuildModChoice())
        };
        choices.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        group.Children.Add(choices);

        return group;
    }

    private static Control BuildModChoice()
    {
        var option = new ToggleButton();
        option.Classes.Add("opt");
        // IsChecked binds two-way by default, so clicking a toggle writes back to the choice's
        // IsSelected.
        option.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        option.Bind(ContentControl.ContentProperty, new Binding("Label"));
        return option;
    }

    private static void SetTranslatedText(TextBlock target, string key)
    {
        object value = new T(key).ProvideValue(null!);
        // A binding result is bound so the text follows later changes. Any other value is copied
        // once as a string, and Text stays null when the value is null.
        if (value is BindingBase binding)
        {
            target.Bind(TextBlock.TextProperty, binding);
        }
        else
        {
            target.Text = value?.ToString();
        }
    }
}
