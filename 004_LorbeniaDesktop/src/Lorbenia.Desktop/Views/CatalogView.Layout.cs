/*
 * Builds the catalog screen's visual tree in code. BuildLayout stacks four pages in one Panel: the
 * product list, the product detail, the editor form and the manage page. Each page is shown or
 * hidden by its own view-model flag (IsList, IsDetail, IsForm, IsManage). Every binding resolves
 * against the inherited DataContext, except under the detail body, which rebinds its DataContext
 * to Detail. Static helpers build the repeated pieces, and item templates build one row each for
 * ProductRow, string, CatalogLine and StockRow items. All text comes through Localize, which
 * either binds to the value built from a key or sets it once.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class CatalogView : UserControl
{
    private void BuildLayout()
    {
        // A Panel lays every child over the same area, so the pages overlap and their IsVisible
        // bindings decide what shows. The margin is 24 on the left, right and bottom and 8 on top.
        var root = new Panel { Margin = new Thickness(24, 8, 24, 24) };
        // Assigning Content replaces any tree built earlier, so calling this again discards the
        // previous controls.
        Content = root;

        root.Children.Add(BuildListPage());
        root.Children.Add(BuildDetailPage());

        var editor = new ContentControl();
        // Whatever object Form holds becomes the content. The control is shown only while IsForm
        // is true.
        editor.Bind(ContentControl.ContentProperty, new Binding("Form"));
        editor.Bind(IsVisibleProperty, new Binding("IsForm"));
        root.Children.Add(editor);

        // The manage page is added last, so it draws above the earlier pages if more than one is
        // visible at once.
        root.Children.Add(BuildManagePage());
    }

    private Grid BuildListPage()
    {
        // Row 0 holds the offline banner, row 1 the toolbar and row 2 the filters. Row 3 takes the
        // remaining height for the list. MaxWidth caps the page at 1200 on wide windows.
        var page = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"), MaxWidth = 1200 };
        page.Bind(IsVisibleProperty, new Binding("IsList"));

        // No row is set, so the banner stays in row 0.
        page.Children.Add(OfflineBanner());

        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,200,12,Auto,8,Auto"),
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(toolbar, 1);

        var search = new TextBox();
        search.Classes.Add("search");
        search.Classes.Add("scan");
        // TextBox.Text binds two-way by default, so typing updates Query directly.
        search.Bind(TextBox.TextProperty, new Binding("Query"));
        Localize(search, TextBox.PlaceholderTextProperty, "catalog.search");
        Localize(search, AutomationProperties.NameProperty, "catalog.search");
        var searchKey = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        // A KeyBinding has no data context of its own. The binding therefore uses the search box
        // as its source and reads ScanCommand through the box's DataContext, so Enter runs the
        // scan.
        searchKey.Bind(KeyBinding.CommandProperty, new Binding("DataContext.ScanCommand") { Source = search });
        search.KeyBindings.Add(searchKey);
        var scanIcon = new PathIcon
        {
            Data = IconData("Icon.QrCode"),
            Width = 18,
            Height = 18,
            Margin = new Thickness(18, 0, 6, 0)
        };
        // The icon colour tracks the BkMuted resource through an observable, so it updates if that
        // resource changes.
        scanIcon.Bind(PathIcon.ForegroundProperty, scanIcon.GetResourceObservable("BkMuted"));
        search.InnerLeftContent = scanIcon;
        toolbar.Children.Add(search);

        var categories = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(categories, 2);
        categories.Bind(ItemsControl.ItemsSourceProperty, new Binding("Categories"));
        // SelectedItem binds two-way by default, so picking an entry writes Category back.
        categories.Bind(ComboBox.SelectedItemProperty, new Binding("Category"));
        toolbar.Children.Add(categories);

        var manage = new Button();
        Grid.SetColumn(manage, 4);
        manage.Classes.Add("secondary");
        manage.Classes.Add("lg");
        manage.Bind(Button.CommandProperty, new Binding("ShowManageCommand"));
        manage.Bind(IsVisibleProperty, new Binding("CanEdit"));
        Localize(manage, ContentControl.ContentProperty, "catalog.manage");
        toolbar.Children.Add(manage);

        var create = new Button { Content = IconLabel("Icon.Plus", "catalog.new") };
        Grid.SetColumn(create, 6);
        create.Classes.Add("primary");
        create.Classes.Add("lg");
        create.Bind(Button.CommandProperty, new Binding("NewProductCommand"));
        create.Bind(IsVisibleProperty, new Binding("CanCreate"));
        // The "!" prefix negates Offline, so creating is disabled while offline but the button
        // stays visible whenever CanCreate is true.
        create.Bind(IsEnabledProperty, new Binding("!Offline"));
        toolbar.Children.Add(create);

        page.Children.Add(toolbar);

        var filters = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(filters, 2);

        var pills = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The arguments are the flag that lights the pill, the status string handed to
        // SetStatusCommand and the text key. The "all" pill sends an empty status.
        pills.Children.Add(StatusPill("StatusAll", "", "catalog.status.all"));
        pills.Children.Add(StatusPill("StatusActive", "active", "catalog.status.active"));
        pills.Children.Add(StatusPill("StatusInactive", "inactive", "catalog.status.inactive"));
        filters.Children.Add(pills);

        var count = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(count, 1);
        count.Classes.Add("caption");
        // The count sits in the star column and is right-aligned, so it hugs the far edge opposite
        // the pills.
        count.Bind(TextBlock.TextProperty, new Binding("TotalText"));
        filters.Children.Add(count);

        page.Children.Add(filters);

        // The border has zero padding, so only the scroller's 10px padding insets the rows.
        // listHost overlays the scroller and the empty-state text in the same area.
        var listPanel = new Border { Padding = new Thickness(0) };
        Grid.SetRow(listPanel, 3);
        listPanel.Classes.Add("panel");
        var listHost = new Panel();

        var scroller = new ScrollViewer { Padding = new Thickness(10) };
        var rows = new StackPanel { Spacing = 2 };

        var products = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ProductRow>((_, _) => CreateProductRowItem())
        };
        products.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        rows.Children.Add(products);

        var more = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 10)
        };
        more.Classes.Add("secondary");
        more.Bind(Button.CommandProperty, new Binding("MoreCommand"));
        more.Bind(IsVisibleProperty, new Binding("HasMore"));
        Localize(more, ContentControl.ContentProperty, "catalog.more");
        // The More button sits inside the scrolled stack, so it appears after the last row and
        // only while HasMore is true.
        rows.Children.Add(more);

        scroller.Content = rows;
        listHost.Children.Add(scroller);

        var none = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        none.Classes.Add("h3");
        Localize(none, TextBlock.TextProperty, "catalog.none");
        // The empty-state text is centred over the scroller and shown only while Empty is true.
        none.Bind(IsVisibleProperty, new Binding("Empty"));
        listHost.Children.Add(none);

        listPanel.Child = listHost;
        page.Children.Add(listPanel);

        return page;
    }

    private Grid BuildDetailPage()
    {
        // Row 0 holds the header, row 1 the offline banner and row 2 the scrolling body.
        var page = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), MaxWidth = 1200 };
        page.Bind(IsVisibleProperty, new Binding("IsDetail"));

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 12)
        };

        var back = new Button { Content = IconLabel("Icon.ArrowLeft", "catalog.back") };
        back.Classes.Add("secondary");
        back.Bind(Button.CommandProperty, new Binding("BackCommand"));
        header.Children.Add(back);

        var toggle = new Button { Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(toggle, 2);
        toggle.Classes.Add("secondary");
        toggle.Bind(Button.CommandProperty, new Binding("ToggleActiveCommand"));
        toggle.Bind(IsEnabledProperty, new Binding("!Offline"));
        toggle.Bind(IsVisibleProperty, new Binding("CanEdit"));
        // The header is outside the body whose context is Detail, so the label is reached through
        // the path Detail.ToggleLabel.
        toggle.Bind(ContentControl.ContentProperty, new Binding("Detail.ToggleLabel"));
        header.Children.Add(toggle);

        var edit = new Button { Content = IconLabel("Icon.Pencil", "catalog.edit") };
        Grid.SetColumn(edit, 3);
        edit.Classes.Add("primary");
        edit.Bind(Button.CommandProperty, new Binding("EditProductCommand"));
        edit.Bind(IsEnabledProperty, new Binding("!Offline"));
        edit.Bind(IsVisibleProperty, new Binding("CanEdit"));
        header.Children.Add(edit);

        page.Children.Add(header);

        var banner = OfflineBanner();
        Grid.SetRow(banner, 1);
        page.Children.Add(banner);

        var scroller = new ScrollViewer();
        Grid.SetRow(scroller, 2);

        // The sections take the star column, followed by a 16px gap and the 360px stock panel.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,360") };
        // Every binding below this grid, in the summary, the sections and the stock panel,
        // resolves against the Detail object instead of the page's view model.
        body.Bind(DataContextProperty, new Binding("Detail"));

        var sections = new StackPanel { Spacing = 14 };
        sections.Children.Add(BuildSummaryPanel());
        // Each section gets a visibility flag, a title key, the collection path on Detail and a
        // template for its items. Barcodes are plain strings.
        sections.Children.Add(DetailSection("HasBarcodes", "catalog.d.barcodes", "Barcodes",
            new FuncDataTemplate<string>((_, _) => CreateBarcodeItem())));
        sections.Children.Add(DetailSection("HasVariants", "catalog.d.variants", "Variants",
            new FuncDataTemplate<CatalogLine>((_, _) => CreateVariantItem())));
        sections.Children.Add(DetailSection("HasPacks", "catalog.d.packs", "Packs",
            new FuncDataTemplate<CatalogLine>((_, _) => CreatePackItem())));
        sections.Children.Add(DetailSection("HasTiers", "catalog.d.tiers", "Tiers",
            new FuncDataTemplate<CatalogLine>((_, _) => CreateTierItem())));
        body.Children.Add(sections);

        body.Children.Add(BuildStockPanel());

        scroller.Content = body;
        page.Children.Add(scroller);

        return page;
    }

    private static Border BuildSummaryPanel()
    {
        var panel = new Border { Padding = new Thickness(22) };
        panel.Classes.Add("panel");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        // A 132px square thumbnail fills column 0, with its initials at the default font size.
        grid.Children.Add(Thumb(new Border { Width = 132, Height = 132 }, new TextBlock()));

        var info = new StackPanel
        {
            Margin = new Thickness(20, 0, 0, 0),
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(info, 1);

        var name = new TextBlock { TextWrapping = TextWrapping.Wrap };
        name.Classes.Add("h2");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        info.Children.Add(name);

        var subtitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        subtitle.Classes.Add("caption");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Meta"));
        info.Children.Add(subtitle);

        var price = new TextBlock { FontSize = 32 };
        price.Classes.Add("h1");
        price.Classes.Add("num");
        price.Bind(TextBlock.TextProperty, new Binding("Price"));
        // The price colour follows the BkAccentText resource.
        price.Bind(TextBlock.ForegroundProperty, price.GetResourceObservable("BkAccentText"));
        info.Children.Add(price);

        var cost = new TextBlock();
        cost.Classes.Add("body");
        cost.Classes.Add("muted");
        cost.Bind(TextBlock.TextProperty, new Binding("Cost"));
        // Cost and wholesale lines appear only while their Has flags are true.
        cost.Bind(IsVisibleProperty, new Binding("HasCost"));
        info.Children.Add(cost);

        var margin = new TextBlock();
        margin.Classes.Add("body");
        margin.Classes.Add("muted");
        margin.Bind(TextBlock.TextProperty, new Binding("Wholesale"));
        margin.Bind(IsVisibleProperty, new Binding("HasWholesale"));
        info.Children.Add(margin);

        // Left alignment keeps the chip as narrow as its text instead of stretching across the
        // column.
        info.Children.Add(Inactive(new Border { HorizontalAlignment = HorizontalAlignment.Left }));

        grid.Children.Add(info);
        panel.Child = grid;
        return panel;
    }

    private Border BuildStockPanel()
    {
        var panel = new Border
        {
            Padding = new Thickness(22),
            VerticalAlignment = VerticalAlignment.Top
        };
        // The panel goes in the 360px body column. Top alignment keeps its height to its content
        // instead of stretching to the height of the sections column.
        Grid.SetColumn(panel, 2);
        panel.Classes.Add("panel");

        var content = new StackPanel { Spacing = 10 };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = new TextBlock();
        title.Classes.Add("section");
        Localize(title, TextBlock.TextProperty, "catalog.d.stock");
        header.Children.Add(title);
        var total = new TextBlock();
        Grid.SetColumn(total, 1);
        total.Classes.Add("strong");
        total.Classes.Add("num");
        total.Bind(TextBlock.TextProperty, new Binding("Total"));
        // The total and the stock list show while Tracks is true. The no-stock message uses the
        // negated flag, so only one of the two appears.
        total.Bind(IsVisibleProperty, new Binding("Tracks"));
        header.Children.Add(total);
        content.Children.Add(header);

        var noStock = new TextBlock { TextWrapping = TextWrapping.Wrap };
        noStock.Classes.Add("body");
        noStock.Classes.Add("muted");
        Localize(noStock, TextBlock.TextProperty, "catalog.d.nostock");
        noStock.Bind(IsVisibleProperty, new Binding("!Tracks"));
        content.Children.Add(noStock);

        var stock = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<StockRow>((_, _) => CreateStockItem())
        };
        stock.Bind(ItemsControl.ItemsSourceProperty, new Binding("Stocks"));
        stock.Bind(IsVisibleProperty, new Binding("Tracks"));
        content.Children.Add(stock);

        panel.Child = content;
        return panel;
    }

    private static Grid BuildManagePage()
    {
        // The back button sits in row 0, and the manage content fills row 1.
        var page = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), MaxWidth = 1200 };
        page.Bind(IsVisibleProperty, new Binding("IsManage"));

        var back = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 12),
            Content = IconLabel("Icon.ArrowLeft", "catalog.back")
        };
        back.Classes.Add("secondary");
        // It uses the same BackCommand as the detail page's back button.
        back.Bind(Button.CommandProperty, new Binding("BackCommand"));
        page.Children.Add(back);

        var host = new ContentControl();
        Grid.SetRow(host, 1);
        // Whatever object Manage holds becomes the content.
        host.Bind(ContentControl.ContentProperty, new Binding("Manage"));
        page.Children.Add(host);

        return page;
    }

    private static Border OfflineBanner()
    {
        // A new banner is built on each call because a control can have only one parent, so the
        // list and detail pages each need their own.
        var banner = new Border { Margin = new Thickness(0, 0, 0, 12) };
        banner.Classes.Add("banner");
        banner.Bind(IsVisibleProperty, new Binding("Offline"));
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Classes.Add("body");
        Localize(text, TextBlock.TextProperty, "catalog.offline");
        banner.Child = text;
        return banner;
    }

    private static Button StatusPill(string onPath, string status, string textKey)
    {
        // The status string travels as CommandParameter, so a single SetStatusCommand serves every
        // pill.
        var pill = new Button { CommandParameter = status };
        pill.Classes.Add("pill");
        pill.Classes.Add("small");
        // The pill gets the "on" class while the bound flag is true, which lets styles mark the
        // selected filter.
        pill.BindClass("on", new Binding(onPath), null);
        pill.Bind(Button.CommandProperty, new Binding("SetStatusCommand"));
        Localize(pill, ContentControl.ContentProperty, textKey);
        return pill;
    }

    private static Border DetailSection(string visiblePath, string titleKey, string itemsPath, IDataTemplate template)
    {
        var panel = new Border { Padding = new Thickness(22) };
        panel.Classes.Add("panel");
        // The whole panel, title included, is hidden while the visibility flag is false.
        panel.Bind(IsVisibleProperty, new Binding(visiblePath));

        var content = new StackPanel { Spacing = 8 };
        var title = new TextBlock();
        title.Classes.Add("section");
        Localize(title, TextBlock.TextProperty, titleKey);
        content.Children.Add(title);

        var items = new ItemsControl { ItemTemplate = template };
        // The items source is read from itemsPath on the current DataContext, which in the detail
        // body is Detail.
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        content.Children.Add(items);

        panel.Child = content;
        return panel;
    }

    private static StackPanel IconLabel(string iconKey, string textKey)
    {
        // A 14px icon and its localized text are laid side by side with an 8px gap.
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        label.Children.Add(new PathIcon { Data = IconData(iconKey), Width = 14, Height = 14 });
        var text = new TextBlock();
        Localize(text, TextBlock.TextProperty, textKey);
        label.Children.Add(text);
        return label;
    }

    private static Geometry? IconData(string key) =>
        Application.Current is { } app && app.TryFindResource(key, out var value) ? value as Geometry : null;

    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue is called with a null service provider.
        var value = new T(key).ProvideValue(null!);
        // A binding result is bound so the text can follow later changes. Any other value is set
        // once.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>One product in the list: thumbnail or initials, name and code, the inactive chip, the price.</summary>
    private static Control CreateProductRowItem()
    {
        // The row is a Button, so the whole row is clickable and its content stretches to the full
        // width.
        var row = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(12, 8)
        };
        row.Classes.Add("ghost");
        row.Classes.Add("block");
        // The row's own DataContext is its ProductRow, so OpenCommand is read from the DataContext
        // of the nearest UserControl ancestor.
        row.Bind(Button.CommandProperty, new Binding("DataContext.OpenCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // An empty Binding passes the row's DataContext itself, the ProductRow, as the command
        // parameter.
        row.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        // Screen readers get the product name from the grid's automation name.
        grid.Bind(AutomationProperties.NameProperty, new Binding("Name"));

        // The thumbnail is 48px with rounded 12px corners, and its initials are 16pt.
        grid.Children.Add(Thumb(new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(12) }, new TextBlock { FontSize = 16 }));

        var text = new StackPanel { Margin = new Thickness(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(text, 1);
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        name.Classes.Add("strong");
        name.Classes.Add("trim");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.Children.Add(name);
        var meta = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        meta.Classes.Add("caption");
        meta.Classes.Add("trim");
        meta.Bind(TextBlock.TextProperty, new Binding("Meta"));
        text.Children.Add(meta);
        grid.Children.Add(text);

        // The inactive chip sits in column 2 with a 14px right margin, and the price takes column
        // 3.
        var inactive = Inactive(new Border { Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(inactive, 2);
        grid.Children.Add(inactive);

        var price = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(price, 3);
        price.Classes.Add("strong");
        price.Classes.Add("num");
        price.Bind(TextBlock.TextProperty, new Binding("Price"));
        grid.Children.Add(price);

        row.Content = grid;
        return row;
    }

    /// <summary>A product's picture over its initials, in the given frame.</summary>
    private static Border Thumb(Border thumb, TextBlock initials)
    {
        // The initials are added first and the image after, so the image draws on top. When Image
        // is null, the initials show through.
        thumb.Classes.Add("thumb");
        var thumbHost = new Panel();
        initials.Classes.Add("thumbtext");
        // Name passes through Conv.Initials before it is displayed.
        initials.Bind(TextBlock.TextProperty, new Binding("Name") { Converter = Conv.Initials });
        thumbHost.Children.Add(initials);
        var image = new Image { Stretch = Stretch.UniformToFill };
        image.Bind(Image.SourceProperty, new Binding("Image"));
        thumbHost.Children.Add(image);
        thumb.Child = thumbHost;
        return thumb;
    }

    /// <summary>The chip that marks an inactive product, in the given frame.</summary>
    private static Border Inactive(Border inactive)
    {
        inactive.Classes.Add("chip");
        inactive.Classes.Add("warning");
        // The chip is visible only while Inactive is true on the current DataContext.
        inactive.Bind(IsVisibleProperty, new Binding("Inactive"));
        var inactiveText = new TextBlock();
        Localize(inactiveText, TextBlock.TextProperty, "catalog.status.inactive");
        inactive.Child = inactiveText;
        return inactive;
    }

    /// <summary>
    /// Barcode items are strings, so the "." path binds the string itself. The null value path
    /// leaves the line without a figure.
    /// </summary>
    private static Control CreateBarcodeItem() => LineItem(".", null);

    private static Control CreateVariantItem() => LineItem("Label", "Value");

    private static Control CreatePackItem() => LineItem("Label", "Value");

    /// <summary>
    /// Tier labels also get the trim class. Stock lines show Store and Qty, with muted and trim
    /// classes on the store name.
    /// </summary>
    private static Control CreateTierItem() => LineItem("Label", "Value", "trim");

    private static Control CreateStockItem() => LineItem("Store", "Qty", "muted", "trim");

    /// <summary>A detail line: its text on the left, a figure on the right.</summary>
    private static Grid LineItem(string labelPath, string? valuePath, params string[] classes)
    {
        // The label takes the star column and is cut off with an ellipsis when too long. The
        // figure takes the Auto column on the right.
        var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 3) };
        var label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        label.Classes.Add("body");
        // The extra classes are added after "body", so an empty array leaves only "body".
        label.Classes.AddRange(classes);
        label.Bind(TextBlock.TextProperty, new Binding(labelPath));
        line.Children.Add(label);
        // A null value path returns a line holding only the label.
        if (valuePath is null) return line;
        var value = new TextBlock();
        Grid.SetColumn(value, 1);
        value.Classes.Add("num");
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        line.Children.Add(value);
        return line;
    }
}
