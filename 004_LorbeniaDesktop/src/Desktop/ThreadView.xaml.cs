/*
 * Builds, in code, a wrapping items panel and a pill-button item template, so each item shows its
 * Title and clicking it sends that item to a remove command.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace Lorbenia.Desktop.Views;

public partial class ThreadView : UserControl
{
    private static ITemplate<Panel?> CreateItemsPanel() => new FuncTemplate<Panel?>(() => new WrapPanel
    {
        ItemSpacing = 6,
        LineSpacing = 6,
    });

    private static IDataTemplate CreateItemTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var button = new Button();
        button.Classes.Add("pill");
        button.Classes.Add("small");
        button.Bind(ContentControl.ContentProperty, new Binding("Title"));
        // A path-less binding yields the item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // The button's DataContext is the item, so the command is looked up on the nearest
        // enclosing UserControl's DataContext instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.RemoveCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        return button;
    });
}
