/*
 * Builds the content shown for a TaxonomySheet in code: a title, a search box, an empty-state note
 * and a scrollable list of row buttons. All of these are bound by property name to the sheet,
 * which is their data context. Each TaxonomyRow becomes a button that passes itself to the sheet's
 * SelectCommand, found through the enclosing ItemsControl. The SheetHost constructor only loads
 * its markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SheetHost : UserControl
{
    public SheetHost()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both lambda arguments are ignored, so every value reaches the controls through bindings
    /// resolved against the TaxonomySheet data context.
    /// </summary>
    internal static readonly IDataTemplate TaxonomySheetTemplate =
        new FuncDataTemplate<TaxonomySheet>((_, _) => BuildTaxonomySheet());

    private static Control BuildTaxonomySheet()
    {
        var panel = new StackPanel { Spacing = 14 };

        var title = new TextBlock { Margin = new Thickness(0, 0, 40, 0) };
        title.Classes.Add("h2");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(title);

        var search = new TextBox();
        search.Bind(TextBox.TextProperty, new Binding("Query"));
        SetLocalized(search, TextBox.PlaceholderTextProperty, "pos.taxonomy.search");
        panel.Children.Add(search);

        var empty = new TextBlock();
        empty.Classes.Add("body");
        empty.Classes.Add("muted");
        SetLocalized(empty, TextBlock.TextProperty, "pos.taxonomy.empty");
        // The note appears only while IsEmpty is true, and the list stays in the panel either way.
        empty.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        panel.Children.Add(empty);

        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TaxonomyRow>((_, _) => BuildTaxonomyRow())
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));

        // The 440 cap makes a long list scroll inside the sheet rather than grow the panel.
        var scroller = new ScrollViewer { MaxHeight = 440, Content = rows };
        panel.Children.Add(scroller);

        return panel;
    }

    private static Control BuildTaxonomyRow()
    {
        var button = new Button { Margin = new Thickness(0, 0, 0, 8) };
        button.Classes.Add("rowbtn");
        button.Bind(TemplatedControl.BackgroundProperty, button.GetResourceObservable("BkField"));
        // A row's data context is its TaxonomyRow, so the command is read from the nearest
        // ItemsControl's data context, which is the sheet.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less binding passes the row itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Classes.Add("trim");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var check = new PathIcon { Width = 14, Height = 14 };
        Grid.SetColumn(check, 1);
        // If Icon.Check is missing or is not a Geometry, the icon has no data but its visibility
        // still follows IsSelected.
        if (Application.Current != null
            && Application.Current.TryFindResource("Icon.Check", out var icon)
            && icon is Geometry geometry)
        {
            check.Data = geometry;
        }
        check.Bind(TemplatedControl.ForegroundProperty, check.GetResourceObservable("BkAccentText"));
        check.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        grid.Children.Add(check);

        button.Content = grid;
        return button;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new T(key).ProvideValue(null!);
        // A binding result keeps the property updated, while any other value is set once.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
