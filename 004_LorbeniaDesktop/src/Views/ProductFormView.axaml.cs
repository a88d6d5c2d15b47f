/*
 * Builds the product form view from its XAML markup and supplies code-built templates for the
 * form's photo list and pack rows. Photos are laid out in a wrap panel. Each photo item and pack
 * row binds its fields to its own item, and reaches the form's remove commands through the
 * DataContext of the enclosing UserControl. Placeholder, tooltip and automation-name text is set
 * from keys through SetText.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views;

public partial class ProductFormView : UserControl
{
    public ProductFormView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// The factory runs each time the template is built, so every items control gets its own
    /// WrapPanel instance.
    /// </summary>
    internal static ITemplate<Panel> PhotoItemsPanel { get; } = new FuncTemplate<Panel>(() => new WrapPanel());

    /// <summary>
    /// The item and namescope arguments are ignored, so every photo gets the same control tree;
    /// per-photo data arrives only through bindings on the item's DataContext.
    /// </summary>
    internal static IDataTemplate PhotoTemplate { get; } = new FuncDataTemplate<object>((_, _) => BuildPhotoItem());

    internal static IDataTemplate PackRowTemplate { get; } = new FuncDataTemplate<object>((_, _) => BuildPackRow());

    /// <summary>
    /// Thumbnail and remove button share one Panel, so the button overlays the 84x84 thumbnail,
    /// pinned top-right by its alignment and its 4-pixel top and right margin.
    /// </summary>
    private static Control BuildPhotoItem()
    {
        var image = new Image { Stretch = Stretch.UniformToFill };
        image.Bind(Image.SourceProperty, new Binding("Thumbnail"));

        var thumb = new Border { Width = 84, Height = 84, Child = image };
        thumb.Classes.Add("thumb");

        var removeIcon = new PathIcon { Width = 10, Height = 10 };
        removeIcon.Bind(PathIcon.DataProperty, removeIcon.GetResourceObservable("Icon.Xmark"));

        var removeButton = new Button
        {
            Width = 26,
            Height = 26,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 4, 0),
            Content = removeIcon
        };
        removeButton.Classes.Add("round");
        // The command lives on the view model, while the parameter is the photo item's Path, which
        // tells the command which photo to remove.
        removeButton.Bind(Button.CommandProperty, ViewModelBinding("RemovePhotoCommand"));
        removeButton.Bind(Button.CommandParameterProperty, new Binding("Path"));
        SetText(removeButton, ToolTip.TipProperty, "catalog.photo.remove");
        SetText(removeButton, AutomationProperties.NameProperty, "catalog.photo.remove");

        var item = new Panel { Margin = new Thickness(0, 0, 10, 10) };
        item.Children.Add(thumb);
        item.Children.Add(removeButton);
        return item;
    }

    private static Control BuildPackRow()
    {
        // Name and price split the leftover width equally, factor is fixed at 120, columns 1, 3
        // and 5 are 8-pixel gaps, and the remove button sizes to its content in column 6; nameBox
        // stays in the default column 0.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,120,8,*,8,Auto") };

        var nameBox = new TextBox();
        nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
        SetText(nameBox, TextBox.PlaceholderTextProperty, "catalog.pack.name");
        grid.Children.Add(nameBox);

        var factorBox = new TextBox();
        Grid.SetColumn(factorBox, 2);
        factorBox.Bind(TextBox.TextProperty, new Binding("Factor"));
        SetText(factorBox, TextBox.PlaceholderTextProperty, "catalog.pack.factor");
        grid.Children.Add(factorBox);

        var priceBox = new TextBox();
        Grid.SetColumn(priceBox, 4);
        priceBox.Bind(TextBox.TextProperty, new Binding("Price"));
        MoneyBox.SetOn(priceBox, true);
        SetText(priceBox, TextBox.PlaceholderTextProperty, "catalog.pack.price");
        grid.Children.Add(priceBox);

        var removeIcon = new PathIcon { Width = 14, Height = 14 };
        removeIcon.Bind(PathIcon.DataProperty, removeIcon.GetResourceObservable("Icon.TrashBin"));

        var removeButton = new Button { Content = removeIcon };
        Grid.SetColumn(removeButton, 6);
        removeButton.Classes.Add("ghost");
        removeButton.Classes.Add("icon");
        removeButton.Bind(Button.CommandProperty, ViewModelBinding("RemovePackCommand"));
        // An empty-path binding passes the row's item itself as the command parameter.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        SetText(removeButton, ToolTip.TipProperty, "catalog.remove");
        SetText(removeButton, AutomationProperties.NameProperty, "catalog.remove");
        grid.Children.Add(removeButton);

        var row = new Border { Margin = new Thickness(0, 0, 0, 8), Child = grid };
        row.Classes.Add("subrow");
        return row;
    }

    /// <summary>
    /// Template controls have the item as DataContext, so view-model commands are resolved on the
    /// nearest ancestor UserControl. For example, "RemovePackCommand" becomes
    /// "DataContext.RemovePackCommand" on that control.
    /// </summary>
    private static Binding ViewModelBinding(string path) => new Binding($"DataContext.{path}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };

    private static void SetText(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue is called with no service provider. Its result may be a binding or a plain
        // value, so a binding is attached and any other value is set directly.
        var value = new T(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
