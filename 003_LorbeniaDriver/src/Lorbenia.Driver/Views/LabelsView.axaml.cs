/*
 * Builds the labels screen: the constructor loads the XAML layout, and static code-built templates
 * render a title, chip buttons laid out in a wrapping panel, name text blocks and a vertical list
 * panel. Chip buttons pass the bound item's Value to a SelectCommand found on an enclosing
 * ItemsControl's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Lorbenia.Driver.ViewModels;
using Lorbenia.Hardware.Printing;

namespace Lorbenia.Driver.Views;

public partial class LabelsView : UserControl
{
    public LabelsView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private static IDataTemplate TitleTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Title"));
        return text;
    });

    private static ITemplate<Panel?> ChipsPanelTemplate { get; } = new FuncTemplate<Panel?>(() => new WrapPanel());

    private static IDataTemplate ChipTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
    {
        var button = new Button();
        button.Classes.Add("chipbtn");
        button.Margin = new Thickness(0, 0, 8, 8);
        button.Bind(ContentControl.ContentProperty, new Binding("Name"));
        // The chip's own DataContext is the item, so the binding climbs to the nearest
        // ItemsControl and reads SelectCommand from that control's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Value"));
        return button;
    });

    /// <summary>
    /// Each template call runs CreateNameText again, so every item gets its own TextBlock and none
    /// is shared between items.
    /// </summary>
    private static IDataTemplate FirstNameTemplate { get; } = new FuncDataTemplate<object>((_, _) => CreateNameText());

    private static IDataTemplate SecondNameTemplate { get; } = new FuncDataTemplate<object>((_, _) => CreateNameText());

    private static IDataTemplate ThirdNameTemplate { get; } = new FuncDataTemplate<object>((_, _) => CreateNameText());

    private static ITemplate<Panel?> ListPanelTemplate { get; } = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 10 });

    private static TextBlock CreateNameText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.FontSize = 13;
        return text;
    }
}
