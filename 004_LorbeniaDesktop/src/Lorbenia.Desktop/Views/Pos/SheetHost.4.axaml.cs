/*
 * Defines, in code, how a list of chip buttons is laid out and templated: each chip shows the
 * item's Lb, carries the "on" class while Pt is true, and passes Pv to a shared Pick command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SheetHost : UserControl
{
    /// <summary>
    /// Chips flow left to right and wrap onto new rows when the width runs out, with 8 units
    /// between chips and between rows.
    /// </summary>
    private static readonly FuncTemplate<Panel?> ChipPanelTemplate = new FuncTemplate<Panel?>(() =>
    {
        var items = new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 8,
        };

        return items;
    });

    private static readonly FuncDataTemplate<object> ChipTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        Button button = (new Button());

        ((StyledElement)button).Classes.Add("chipbtn");
        button.BindClass("on",
            new Avalonia.Data.Binding
            {
                Path = "Pt",
            },
            null);
        button.Bind(ContentControl.ContentProperty,
            new Avalonia.Data.Binding
            {
                Path = "Lb",
            });
        // Pick lives on the DataContext of the nearest ancestor ItemsControl, not on the chip
        // item, so the binding climbs to that control instead of using the button's own item.
        button.Bind(Button.CommandProperty,
            new Avalonia.Data.Binding
            {
                Path = "DataContext.Pick",
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(global::Avalonia.Controls.ItemsControl),
                },
            });
        button.Bind(Button.CommandParameterProperty,
            new Avalonia.Data.Binding
            {
                Path = "Pv",
            });

        return button;
    });
}
