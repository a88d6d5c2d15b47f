/*
 * Builds the home screen's whole visual tree in code rather than from markup and hangs it on the
 * given HomeView. The layout is a scrolling grid with a wide main column (greeting header, a large
 * hero button, a menu of tiles) and a fixed-width side panel (attendance, register shift figures,
 * four daily figures, recent sales). Almost every text, command and visibility is a binding to the
 * view's data context. Fixed text goes through the local Tr helper by key. Icons and one brush are
 * looked up once through Resource, while a few foregrounds use dynamic resources that follow later
 * resource changes.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

#nullable disable
namespace Lorbenia.Desktop.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Builds the tree and assigns it to obj.Content in one step, so nothing appears until the
    /// whole object graph has been built. Being static, it reaches instance members only through
    /// obj: the tile templates are read from the class, and the recent-sales template calls
    /// obj.BuildTransactionRow for each row. The serviceProvider is kept only for the Tr helper,
    /// which needs it every time it turns a key into a binding.
    /// </summary>
    private static void XamlCreate(IServiceProvider serviceProvider, HomeView obj)
    {
        // Local helper that closes over serviceProvider so that every keyed text in the tree can
        // be written as a single call. It always returns a BindingBase, which lets each call site
        // use the same [!Property] binding indexer whatever ProvideValue actually produced. Keys
        // are passed through as given, so a key such as "common.refresh" used twice produces two
        // separate bindings rather than one shared one.
        BindingBase Tr(string key)
        {
            // A fresh T is created for each key and asked for its value with the surrounding
            // service provider. Nothing is cached, so the refresh button, for example, calls this
            // twice, once for its tooltip and once for its automation name.
            var value = new T(key).ProvideValue(serviceProvider);
            // Keeps a returned binding as it is, so it can go on pushing new values to the target.
            // Any other result is wrapped in a Binding whose Source is that value and which has no
            // path, so the target simply receives the value itself. For example, a plain string
            // result ends up as that same string in the TextBlock. Either way the caller gets
            // something it can assign through the binding indexer.
            return value as BindingBase ?? new Binding { Source = value };
        }

        // The ScrollViewer lets the page scroll when the side panel or the tile list is taller
        // than the window. The inner grid's columns "1*,24,380" give a 380-pixel side panel and a
        // 24-pixel gutter, and the main column takes whatever is left. With 1200 pixels of width,
        // the 32-pixel left and right margins leave 1136, and the main column gets 1136 − 24 − 380
        // = 732.
        obj.Content = new ScrollViewer
        {
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1*,24,380"),
                Margin = new Thickness(32, 8, 32, 32),
                Children =
                {
                    new StackPanel
                    {
                        // The main column stacks three blocks with 22 pixels between them: the
                        // header row, the hero button, and the menu section. Adding or reordering
                        // a block here changes the vertical rhythm of the whole left side.
                        Spacing = 22,
                        Children =
                        {
                            new Grid
                            {
                                // Header row. The star column lets the greeting and the day text
                                // take all the free width. The Auto column is sized to the offline
                                // chip and the refresh button, so when the chip is hidden the
                                // button moves right up to the edge and the greeting gains that
                                // space.
                                ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                                Margin = new Thickness(0, 6, 0, 0),
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // Greeting and day are two stacked texts 4 pixels apart.
                                        // Both come straight from the data context as "Greeting"
                                        // and "Day", so this view does no formatting of its own;
                                        // whatever strings the data context exposes are shown as
                                        // they are.
                                        Spacing = 4,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // Class names such as "h1", "body" and "muted" add
                                                // no behaviour by themselves. The look comes from
                                                // style selectors that match these names, so a class
                                                // renamed here loses its styling unless the matching
                                                // selector is renamed too.
                                                Classes =
                                                {
                                                    "h1",
                                                },
                                                [!TextBlock.TextProperty] = new Binding("Greeting"),
                                            },
                                            new TextBlock
                                            {
                                                Classes =
                                                {
                                                    "body",
                                                    "muted",
                                                },
                                                [!TextBlock.TextProperty] = new Binding("Day"),
                                            },
                                        },
                                    },
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            new Border
                                            {
                                                // Offline chip. The "!Online" path negates the
                                                // boolean, so the chip is shown exactly when Online
                                                // is false and hidden while it is true. It sits
                                                // beside the refresh button, whose command is bound
                                                // to "RefreshCommand" and whose tooltip and
                                                // automation name share the same key, so the
                                                // icon-only button still has readable text.
                                                Classes =
                                                {
                                                    "chip",
                                                    "warning",
                                                },
                                                [!Visual.IsVisibleProperty] = new Binding("!Online"),
                                                Child = new StackPanel
                                                {
                                                    Orientation = Orientation.Horizontal,
                                                    Spacing = 6,
                                                    Children =
                                                    {
                                                        new PathIcon
                                                        {
                                                            // The icon geometry is fetched once through
                                                            // Resource. A missing key or a resource of another
                                                            // type gives null through the "as" cast, and the
                                                            // icon then draws nothing instead of failing. The
                                                            // warning foreground instead uses a dynamic resource
                                                            // binding, so it keeps following changes to
                                                            // "BkWarning" after the tree is built.
                                                            Data = Resource("Icon.CloudSlash") as Geometry,
                                                            Width = 13,
                                                            Height = 13,
                                                            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("BkWarning"),
                                                        },
                                                        new TextBlock
                                                        {
                                                            [!TextBlock.TextProperty] = Tr("status.offline"),
                                                        },
                                                    },
                                                },
                                            },
                                            new Button
                                            {
                                                Classes =
                                                {
                                                    "round",
                                                },
                                                [!Button.CommandProperty] = new Binding("RefreshCommand"),
                                                [!ToolTip.TipProperty] = Tr("common.refresh"),
                                                [!AutomationProperties.NameProperty] = Tr("common.refresh"),
                                                Content = new PathIcon
                                                {
                                                    Data = Resource("Icon.ArrowsRotateRight") as Geometry,
                                                    Width = 16,
                                                    Height = 16,
                                                },
                                            },
                                        },
                                    },
                                },
                            },
                            new Button
                            {
                                Classes =
                                {
                                    "hero",
                                },
                                [!Button.CommandProperty] = new Binding("GoCommand"),
                                CommandParameter = "pos",
                                [!AutomationProperties.NameProperty] = Tr("home.open.pos"),
                                Content = new Panel
                                {
                                    Children =
                                    {
                                        new Border
                                        {
                                            // The hero button's content is a Panel, so its
                                            // children overlap. This border is first and therefore
                                            // painted underneath, giving the rounded (radius 28)
                                            // glow behind the text grid. The brush comes from the
                                            // one-time Resource lookup, so later changes to
                                            // "BkHeroGlow" are not picked up. Pressing the button
                                            // runs "GoCommand" with the string parameter "pos".
                                            Background = Resource("BkHeroGlow") as IBrush,
                                            CornerRadius = new CornerRadius(28, 28, 28, 28),
                                        },
                                        new Grid
                                        {
                                            ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                                            Margin = new Thickness(32, 28, 32, 28),
                                            Children =
                                            {
                                                new StackPanel
                                                {
                                                    // Left part of the hero: a status chip, two
                                                    // alternative titles and a body text, spaced 10
                                                    // pixels apart. It is centred vertically so it lines
                                                    // up with the shopping-cart icon in the Auto column
                                                    // on the right, whatever the body text's height.
                                                    Spacing = 10,
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    Children =
                                                    {
                                                        new Border
                                                        {
                                                            // Left alignment makes the chip hug its content
                                                            // instead of stretching across the star column. Its
                                                            // row always shows "RegisterLabel". The other parts
                                                            // each depend on a flag, so the chip's width changes
                                                            // with the register state.
                                                            Classes =
                                                            {
                                                                "glasschip",
                                                            },
                                                            HorizontalAlignment = HorizontalAlignment.Left,
                                                            Child = new StackPanel
                                                            {
                                                                Orientation = Orientation.Horizontal,
                                                                Spacing = 8,
                                                                Children =
                                                                {
                                                                    new Border
                                                                    {
                                                                        // Three parts of this row share the "IsOpen"
                                                                        // binding: the live dot, the "·" separator and the
                                                                        // "OpenedAt" time, so they appear and disappear
                                                                        // together. When open, the chip reads label · time
                                                                        // with the dot in front. When closed or in use, it
                                                                        // reads the label followed by the text keyed by
                                                                        // "IsClosed" or "IsInUse". If neither of those flags
                                                                        // is set while IsOpen is false, only the label
                                                                        // remains.
                                                                        Classes =
                                                                        {
                                                                            "live",
                                                                        },
                                                                        [!Visual.IsVisibleProperty] = new Binding("IsOpen"),
                                                                    },
                                                                    new TextBlock
                                                                    {
                                                                        [!TextBlock.TextProperty] = new Binding("RegisterLabel"),
                                                                    },
                                                                    new TextBlock
                                                                    {
                                                                        Text = "·",
                                                                        [!Visual.IsVisibleProperty] = new Binding("IsOpen"),
                                                                    },
                                                                    new TextBlock
                                                                    {
                                                                        [!TextBlock.TextProperty] = new Binding("OpenedAt"),
                                                                        [!Visual.IsVisibleProperty] = new Binding("IsOpen"),
                                                                    },
                                                                    new TextBlock
                                                                    {
                                                                        [!TextBlock.TextProperty] = Tr("home.register.closed"),
                                                                        [!Visual.IsVisibleProperty] = new Binding("IsClosed"),
                                                                    },
                                                                    new TextBlock
                                                                    {
                                                                        [!TextBlock.TextProperty] = Tr("home.register.inuse"),
                                                                        [!Visual.IsVisibleProperty] = new Binding("IsInUse"),
                                                                    },
                                                                },
                                                            },
                                                        },
                                                        new TextBlock
                                                        {
                                                            Classes =
                                                            {
                                                                "herotitle",
                                                            },
                                                            [!TextBlock.TextProperty] = Tr("home.hero.open"),
                                                            [!Visual.IsVisibleProperty] = new Binding("IsOpen"),
                                                        },
                                                        new TextBlock
                                                        {
                                                            Classes =
                                                            {
                                                                "herotitle",
                                                            },
                                                            [!TextBlock.TextProperty] = Tr("home.hero.closed"),
                                                            [!Visual.IsVisibleProperty] = new Binding("!IsOpen"),
                                                        },
                                                        new TextBlock
                                                        {
                                                            Classes =
                                                            {
                                                                "herobody",
                                                            },
                                                            [!TextBlock.TextProperty] = new Binding("HeroBody"),
                                                        },
                                                    },
                                                },
                                                new Border
                                                {
                                                    Classes =
                                                    {
                                                        "play",
                                                    },
                                                    [Grid.ColumnProperty] = 1,
                                                    Child = new PathIcon
                                                    {
                                                        Data = Resource("Icon.ShoppingCart") as Geometry,
                                                        Width = 30,
                                                        Height = 30,
                                                    },
                                                },
                                            },
                                        },
                                    },
                                },
                            },
                            new StackPanel
                            {
                                Spacing = 12,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Menu section. Its ItemsControl binds "Tiles" as the
                                        // source, and both the panel that lays out the items and
                                        // the template for each item come from the
                                        // TilesPanelTemplate and TileTemplate members. The layout
                                        // and look of the tiles therefore live in those members,
                                        // not in this tree.
                                        Classes =
                                        {
                                            "section",
                                        },
                                        [!TextBlock.TextProperty] = Tr("home.menu"),
                                    },
                                    new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("Tiles"),
                                        ItemsPanel = TilesPanelTemplate,
                                        ItemTemplate = TileTemplate,
                                    },
                                },
                            },
                        },
                    },
                    new Border
                    {
                        Classes =
                        {
                            "panel",
                        },
                        [Grid.ColumnProperty] = 2,
                        VerticalAlignment = VerticalAlignment.Top,
                        Padding = new Thickness(24, 24, 24, 24),
                        Child = new StackPanel
                        {
                            Spacing = 20,
                            Children =
                            {
                                new StackPanel
                                {
                                    // Attendance block, the first of four side-panel sections
                                    // separated by "rule" borders. Its header row, status line and
                                    // toggle button are spaced 12 pixels apart.
                                    Spacing = 12,
                                    Children =
                                    {
                                        new Grid
                                        {
                                            // Header grid: the title takes the free width and the
                                            // chip sits in the Auto column at the right. The
                                            // title's own vertical centring keeps it level with
                                            // the chip, which is taller than a plain line of text.
                                            ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // Title for attendance. The chip beside it shows
                                                    // "ClockSince" only while "ClockedIn" is true. The
                                                    // "home.clock.none" line below is bound to the
                                                    // negation, so exactly one of the two is visible for
                                                    // any boolean value.
                                                    Classes =
                                                    {
                                                        "section",
                                                    },
                                                    [!TextBlock.TextProperty] = Tr("home.attendance"),
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                },
                                                new Border
                                                {
                                                    Classes =
                                                    {
                                                        "chip",
                                                        "success",
                                                    },
                                                    [Grid.ColumnProperty] = 1,
                                                    [!Visual.IsVisibleProperty] = new Binding("ClockedIn"),
                                                    Child = new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = new Binding("ClockSince"),
                                                    },
                                                },
                                            },
                                        },
                                        new TextBlock
                                        {
                                            Classes =
                                            {
                                                "body",
                                                "muted",
                                            },
                                            [!TextBlock.TextProperty] = Tr("home.clock.none"),
                                            [!Visual.IsVisibleProperty] = new Binding("!ClockedIn"),
                                        },
                                        new Button
                                        {
                                            Classes =
                                            {
                                                "secondary",
                                                "block",
                                            },
                                            [!Button.CommandProperty] = new Binding("ToggleClockCommand"),
                                            [!InputElement.IsEnabledProperty] = new Binding("!ClockBusy"),
                                            Content = new StackPanel
                                            {
                                                Orientation = Orientation.Horizontal,
                                                Spacing = 8,
                                                Children =
                                                {
                                                    new PathIcon
                                                    {
                                                        // Button content is a clock icon plus "ClockLabel",
                                                        // so the button's wording comes from the data
                                                        // context and can change with the clocked-in state.
                                                        // The button runs "ToggleClockCommand" and is
                                                        // disabled while "ClockBusy" is true through the
                                                        // negated path, which blocks a second press while
                                                        // one is still in progress.
                                                        Data = Resource("Icon.Clock") as Geometry,
                                                        Width = 16,
                                                        Height = 16,
                                                    },
                                                    new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = new Binding("ClockLabel"),
                                                    },
                                                },
                                            },
                                        },
                                    },
                                },
                                new Border
                                {
                                    Classes =
                                    {
                                        "rule",
                                    },
                                    Padding = new Thickness(0, 0, 0, 0),
                                },
                                new StackPanel
                                {
                                    Spacing = 12,
                                    Children =
                                    {
                                        new Grid
                                        {
                                            // Shift header: title on the left and a state chip in
                                            // the Auto column on the right. The column width
                                            // follows whichever chip is visible.
                                            ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // Section title for the register shift. The three
                                                    // chips that follow all sit in column 1 and are
                                                    // shown by "IsOpen", "IsClosed" and "IsInUse"
                                                    // respectively. The view does not make these
                                                    // exclusive, so it relies on the data context
                                                    // raising at most one of them at a time; two true
                                                    // flags would draw chips over each other in the same
                                                    // cell.
                                                    Classes =
                                                    {
                                                        "section",
                                                    },
                                                    [!TextBlock.TextProperty] = Tr("home.shift"),
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                },
                                                new Border
                                                {
                                                    Classes =
                                                    {
                                                        "chip",
                                                        "success",
                                                    },
                                                    [Grid.ColumnProperty] = 1,
                                                    [!Visual.IsVisibleProperty] = new Binding("IsOpen"),
                                                    Child = new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = Tr("home.register.open"),
                                                    },
                                                },
                                                new Border
                                                {
                                                    Classes =
                                                    {
                                                        "chip",
                                                    },
                                                    [Grid.ColumnProperty] = 1,
                                                    [!Visual.IsVisibleProperty] = new Binding("IsClosed"),
                                                    Child = new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = Tr("home.register.closed"),
                                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("BkMuted"),
                                                    },
                                                },
                                                new Border
                                                {
                                                    Classes =
                                                    {
                                                        "chip",
                                                        "warning",
                                                    },
                                                    [Grid.ColumnProperty] = 1,
                                                    [!Visual.IsVisibleProperty] = new Binding("IsInUse"),
                                                    Child = new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = Tr("home.register.inuse"),
                                                    },
                                                },
                                            },
                                        },
                                        new StackPanel
                                        {
                                            Spacing = 10,
                                            [!Visual.IsVisibleProperty] = new Binding("IsOpen"),
                                            Children =
                                            {
                                                new Grid
                                                {
                                                    // The figures block is visible only while "IsOpen"
                                                    // is true. It lists opening amount, shift sales,
                                                    // sale count and the expected amount, spaced 10
                                                    // pixels apart. When the register is closed or in
                                                    // use, the explanatory texts below take its place.
                                                    ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            // Each figure row pairs a muted label in the star
                                                            // column with a bold value in the Auto column, so
                                                            // the values line up against the right edge. The
                                                            // "num" class marks the value text for styling, and
                                                            // the value is bound as a ready-made string; here
                                                            // that string is "Opening".
                                                            Classes =
                                                            {
                                                                "body",
                                                                "muted",
                                                            },
                                                            [!TextBlock.TextProperty] = Tr("home.register.opening"),
                                                        },
                                                        new TextBlock
                                                        {
                                                            Classes =
                                                            {
                                                                "strong",
                                                                "num",
                                                            },
                                                            [Grid.ColumnProperty] = 1,
                                                            [!TextBlock.TextProperty] = new Binding("Opening"),
                                                        },
                                                    },
                                                },
                                                new Grid
                                                {
                                                    ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            // Shift sales row, built like the opening row with
                                                            // "ShiftSales" as the value. Any formatting, such as
                                                            // currency or grouping, has to be done before the
                                                            // value reaches this binding.
                                                            Classes =
                                                            {
                                                                "body",
                                                                "muted",
                                                            },
                                                            [!TextBlock.TextProperty] = Tr("home.register.sales"),
                                                        },
                                                        new TextBlock
                                                        {
                                                            Classes =
                                                            {
                                                                "strong",
                                                                "num",
                                                            },
                                                            [Grid.ColumnProperty] = 1,
                                                            [!TextBlock.TextProperty] = new Binding("ShiftSales"),
                                                        },
                                                    },
                                                },
                                                new Grid
                                                {
                                                    ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            // Sale count row, the same label-and-value pair
                                                            // bound to "ShiftCount". It is the last plain row
                                                            // before the inset total.
                                                            Classes =
                                                            {
                                                                "body",
                                                                "muted",
                                                            },
                                                            [!TextBlock.TextProperty] = Tr("home.register.count"),
                                                        },
                                                        new TextBlock
                                                        {
                                                            Classes =
                                                            {
                                                                "strong",
                                                                "num",
                                                            },
                                                            [Grid.ColumnProperty] = 1,
                                                            [!TextBlock.TextProperty] = new Binding("ShiftCount"),
                                                        },
                                                    },
                                                },
                                                new Border
                                                {
                                                    Classes =
                                                    {
                                                        "inset",
                                                    },
                                                    Padding = new Thickness(14, 12, 14, 12),
                                                    Child = new Grid
                                                    {
                                                        ColumnDefinitions = new ColumnDefinitions("1*,Auto"),
                                                        Children =
                                                        {
                                                            new TextBlock
                                                            {
                                                                // The expected amount is set apart in an inset
                                                                // border with 14/12 padding. Its value uses the
                                                                // "BkAccentText" brush through a dynamic resource
                                                                // binding, so it changes colour along with that
                                                                // resource. Unlike the rows above, both the label
                                                                // and the value carry the "strong" class.
                                                                Classes =
                                                                {
                                                                    "strong",
                                                                },
                                                                [!TextBlock.TextProperty] = Tr("home.register.expected"),
                                                            },
                                                            new TextBlock
                                                            {
                                                                Classes =
                                                                {
                                                                    "strong",
                                                                    "num",
                                                                },
                                                                [Grid.ColumnProperty] = 1,
                                                                [!TextBlock.TextProperty] = new Binding("Expected"),
                                                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("BkAccentText"),
                                                            },
                                                        },
                                                    },
                                                },
                                            },
                                        },
                                        new TextBlock
                                        {
                                            Classes =
                                            {
                                                "body",
                                                "muted",
                                            },
                                            [!TextBlock.TextProperty] = Tr("home.register.closed.body"),
                                            [!Visual.IsVisibleProperty] = new Binding("IsClosed"),
                                        },
                                        new TextBlock
                                        {
                                            Classes =
                                            {
                                                "body",
                                                "muted",
                                            },
                                            [!TextBlock.TextProperty] = Tr("home.register.inuse.body"),
                                            [!Visual.IsVisibleProperty] = new Binding("IsInUse"),
                                        },
                                    },
                                },
                                new Border
                                {
                                    Classes =
                                    {
                                        "rule",
                                    },
                                    Padding = new Thickness(0, 0, 0, 0),
                                },
                                new StackPanel
                                {
                                    Spacing = 12,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // "Today" section. A UniformGrid with 2 columns lays
                                            // out the four stat cards as two rows of two: total
                                            // and count on the first row, cash and non-cash on the
                                            // second. Rows and columns are 10 pixels apart. A
                                            // fifth card would start a third row.
                                            Classes =
                                            {
                                                "section",
                                            },
                                            [!TextBlock.TextProperty] = Tr("home.today"),
                                        },
                                        new UniformGrid
                                        {
                                            Columns = 2,
                                            ColumnSpacing = 10,
                                            RowSpacing = 10,
                                            Children =
                                            {
                                                new Border
                                                {
                                                    // Each stat card stacks a caption row over a large
                                                    // value 4 pixels below. All four cards share this
                                                    // structure and differ only in their keys and the
                                                    // bound value, so a change to one card usually needs
                                                    // to be repeated in the other three.
                                                    Classes =
                                                    {
                                                        "stat",
                                                    },
                                                    Child = new StackPanel
                                                    {
                                                        Spacing = 4,
                                                        Children =
                                                        {
                                                            new StackPanel
                                                            {
                                                                // The caption row places the text and a small hint
                                                                // icon side by side 4 pixels apart. The caption's
                                                                // vertical centring keeps it level with the icon.
                                                                Orientation = Orientation.Horizontal,
                                                                Spacing = 4,
                                                                Children =
                                                                {
                                                                    new TextBlock
                                                                    {
                                                                        // Caption for the "Total" card. The hint border next
                                                                        // to it gets its tooltip and its automation name
                                                                        // from the same key. This gives the icon-only
                                                                        // element text for both mouse users and assistive
                                                                        // tools, and its value below is bound to "Total".
                                                                        Classes =
                                                                        {
                                                                            "caption",
                                                                        },
                                                                        [!TextBlock.TextProperty] = Tr("home.kpi.total"),
                                                                        VerticalAlignment = VerticalAlignment.Center,
                                                                    },
                                                                    new Border
                                                                    {
                                                                        Classes =
                                                                        {
                                                                            "hint",
                                                                        },
                                                                        [!ToolTip.TipProperty] = Tr("tip.home.total"),
                                                                        [!AutomationProperties.NameProperty] = Tr("tip.home.total"),
                                                                        Child = new PathIcon
                                                                        {
                                                                            Data = Resource("Icon.CircleInfo") as Geometry,
                                                                        },
                                                                    },
                                                                },
                                                            },
                                                            new TextBlock
                                                            {
                                                                Classes =
                                                                {
                                                                    "statvalue",
                                                                },
                                                                [!TextBlock.TextProperty] = new Binding("Total"),
                                                            },
                                                        },
                                                    },
                                                },
                                                new Border
                                                {
                                                    Classes =
                                                    {
                                                        "stat",
                                                    },
                                                    Child = new StackPanel
                                                    {
                                                        Spacing = 4,
                                                        Children =
                                                        {
                                                            new StackPanel
                                                            {
                                                                // Caption row of the second card, built the same way
                                                                // as the first.
                                                                Orientation = Orientation.Horizontal,
                                                                Spacing = 4,
                                                                Children =
                                                                {
                                                                    new TextBlock
                                                                    {
                                                                        // Caption for the "Count" card, with the
                                                                        // "tip.home.count" key used for both the hint
                                                                        // tooltip and its automation name. The value is
                                                                        // bound to "Count".
                                                                        Classes =
                                                                        {
                                                                            "caption",
                                                                        },
                                                                        [!TextBlock.TextProperty] = Tr("home.kpi.count"),
                                                                        VerticalAlignment = VerticalAlignment.Center,
                                                                    },
                                                                    new Border
                                                                    {
                                                                        Classes =
                                                                        {
                                                                            "hint",
                                                                        },
                                                                        [!ToolTip.TipProperty] = Tr("tip.home.count"),
                                                                        [!AutomationProperties.NameProperty] = Tr("tip.home.count"),
                                                                        Child = new PathIcon
                                                                        {
                                                                            Data = Resource("Icon.CircleInfo") as Geometry,
                                                                        },
                                                                    },
                                                                },
                                                            },
                                                            new TextBlock
                                                            {
                                                                Classes =
                                                                {
                                                                    "statvalue",
                                                                },
                                                                [!TextBlock.TextProperty] = new Binding("Count"),
                                                            },
                                                        },
                                                    },
                                                },
                                                new Border
                                                {
                                                    Classes =
                                                    {
                                                        "stat",
                                                    },
                                                    Child = new StackPanel
                                                    {
                                                        Spacing = 4,
                                                        Children =
                                                        {
                                                            new StackPanel
                                                            {
                                                                // Caption row of the third card, which starts the
                                                                // UniformGrid's second row.
                                                                Orientation = Orientation.Horizontal,
                                                                Spacing = 4,
                                                                Children =
                                                                {
                                                                    new TextBlock
                                                                    {
                                                                        // Caption for the "Cash" card. Its hint uses
                                                                        // "tip.home.cash" as both tooltip and automation
                                                                        // name, and its value is bound to "Cash".
                                                                        Classes =
                                                                        {
                                                                            "caption",
                                                                        },
                                                                        [!TextBlock.TextProperty] = Tr("home.kpi.cash"),
                                                                        VerticalAlignment = VerticalAlignment.Center,
                                                                    },
                                                                    new Border
                                                                    {
                                                                        Classes =
                                                                        {
                                                                            "hint",
                                                                        },
                                                                        [!ToolTip.TipProperty] = Tr("tip.home.cash"),
                                                                        [!AutomationProperties.NameProperty] = Tr("tip.home.cash"),
                                                                        Child = new PathIcon
                                                                        {
                                                                            Data = Resource("Icon.CircleInfo") as Geometry,
                                                                        },
                                                                    },
                                                                },
                                                            },
                                                            new TextBlock
                                                            {
                                                                Classes =
                                                                {
                                                                    "statvalue",
                                                                },
                                                                [!TextBlock.TextProperty] = new Binding("Cash"),
                                                            },
                                                        },
                                                    },
                                                },
                                                new Border
                                                {
                                                    Classes =
                                                    {
                                                        "stat",
                                                    },
                                                    Child = new StackPanel
                                                    {
                                                        Spacing = 4,
                                                        Children =
                                                        {
                                                            new StackPanel
                                                            {
                                                                // Caption row of the fourth and last card, in the
                                                                // second row's right-hand cell.
                                                                Orientation = Orientation.Horizontal,
                                                                Spacing = 4,
                                                                Children =
                                                                {
                                                                    new TextBlock
                                                                    {
                                                                        // Caption for the "NonCash" card, with
                                                                        // "tip.home.noncash" as both hint tooltip and
                                                                        // automation name. Its value is bound to "NonCash".
                                                                        Classes =
                                                                        {
                                                                            "caption",
                                                                        },
                                                                        [!TextBlock.TextProperty] = Tr("home.kpi.noncash"),
                                                                        VerticalAlignment = VerticalAlignment.Center,
                                                                    },
                                                                    new Border
                                                                    {
                                                                        Classes =
                                                                        {
                                                                            "hint",
                                                                        },
                                                                        [!ToolTip.TipProperty] = Tr("tip.home.noncash"),
                                                                        [!AutomationProperties.NameProperty] = Tr("tip.home.noncash"),
                                                                        Child = new PathIcon
                                                                        {
                                                                            Data = Resource("Icon.CircleInfo") as Geometry,
                                                                        },
                                                                    },
                                                                },
                                                            },
                                                            new TextBlock
                                                            {
                                                                Classes =
                                                                {
                                                                    "statvalue",
                                                                },
                                                                [!TextBlock.TextProperty] = new Binding("NonCash"),
                                                            },
                                                        },
                                                    },
                                                },
                                            },
                                        },
                                    },
                                },
                                new Border
                                {
                                    Classes =
                                    {
                                        "rule",
                                    },
                                    Padding = new Thickness(0, 0, 0, 0),
                                },
                                new StackPanel
                                {
                                    Spacing = 6,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // Recent sales. The panel's spacing is 6 and this
                                            // title adds a 6-pixel bottom margin, so the heading
                                            // sits 6 + 6 = 12 pixels above the list, matching the
                                            // other sections, while the rows stay 6 apart. The
                                            // empty text is shown when "HasRecent" is false. The
                                            // list binds "Recent" and builds each row through
                                            // obj.BuildTransactionRow, ignoring both template
                                            // arguments. The FuncDataTemplate matches items of
                                            // type RecentSale, and each row reads its item through
                                            // the data context that its container sets.
                                            Classes =
                                            {
                                                "section",
                                            },
                                            [!TextBlock.TextProperty] = Tr("home.recent"),
                                            Margin = new Thickness(0, 0, 0, 6),
                                        },
                                        new TextBlock
                                        {
                                            Classes =
                                            {
                                                "body",
                                                "muted",
                                            },
                                            [!TextBlock.TextProperty] = Tr("home.recent.empty.body"),
                                            [!Visual.IsVisibleProperty] = new Binding("!HasRecent"),
                                        },
                                        new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Recent"),
                                            ItemTemplate = new FuncDataTemplate<RecentSale>((_, _) => obj.BuildTransactionRow()),
                                        },
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Looks up a resource once, at the moment of the call, from the current application. With no
    /// application, or no resource under the key, the result is null, which the callers' "as" casts
    /// pass on as a null geometry or brush. Because the value is read once, later changes to the
    /// resource do not reach controls built from it, unlike the DynamicResourceExtension bindings
    /// used elsewhere in the tree.
    /// </summary>
    private static object Resource(string key) => Application.Current?.FindResource(key);
}
