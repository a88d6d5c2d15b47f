/*
 * Builds the point-of-sale market screen in code: a cart table on the left, and on the right a
 * fixed-width column holding the totals, a customer picker, function keys and a pay button.
 * Populate_1 creates the controls in order and attaches them to the root between BeginInit and
 * EndInit. It wires each control to the DataContext through named bindings such as Cart,
 * TotalText, HasItems and the command properties. Fixed text goes through SetText, which resolves
 * a key through T, while live values go through CreateBoundText. CreateFunctionKey builds the six
 * key tiles, and FindStaticResource fetches brushes and geometries from the application resources
 * once, at build time.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views.Pos
{
    public partial class MarketLayout : UserControl
    {
        /// <summary>
        /// Builds root's whole visual tree; serviceProvider is only passed on to the text lookups
        /// and the row template, never stored.
        /// </summary>
        private static void Populate_1(IServiceProvider serviceProvider, MarketLayout root)
        {
            // BeginInit holds back the root's initialization until the matching EndInit below, so
            // Initialized is raised only after the whole tree has been built.
            root.BeginInit();

            // The cart takes whatever width remains, column 1 stays empty as a 16-unit gutter, and
            // the side panel sits in the fixed 400-unit column 2.
            var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,400") };
            root.Content = layout;

            // Cart table on the left.
            var cartPanel = new Border { Padding = new Thickness(0) };
            cartPanel.Classes.Add("panel");
            layout.Children.Add(cartPanel);

            var cartGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            cartPanel.Child = cartGrid;

            // Code and price sit in Auto columns, so when IsCompact hides them they collapse to
            // zero width and the star item column takes up their space; column 6 gets no header
            // text.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("48,Auto,*,140,Auto,124,40"),
                Margin = new Thickness(12, 14, 12, 6)
            };
            header.Classes.Add("thead");
            cartGrid.Children.Add(header);

            header.Children.Add(new TextBlock { Text = "#" });

            var codeHeader = new TextBlock { Width = 112 };
            Grid.SetColumn(codeHeader, 1);
            // The leading "!" negates the bound value, so the code header is shown only while
            // IsCompact is false.
            codeHeader.Bind(Visual.IsVisibleProperty, new Binding("!IsCompact"));
            SetText(codeHeader, "pos.col.code", serviceProvider);
            header.Children.Add(codeHeader);

            var itemHeader = CreateText("pos.col.item", serviceProvider);
            Grid.SetColumn(itemHeader, 2);
            header.Children.Add(itemHeader);

            var qtyHeader = CreateText("pos.col.qty", serviceProvider);
            Grid.SetColumn(qtyHeader, 3);
            qtyHeader.HorizontalAlignment = HorizontalAlignment.Center;
            header.Children.Add(qtyHeader);

            var priceHeader = new TextBlock { Width = 112, TextAlignment = TextAlignment.Right };
            Grid.SetColumn(priceHeader, 4);
            priceHeader.Bind(Visual.IsVisibleProperty, new Binding("!IsCompact"));
            SetText(priceHeader, "pos.col.price", serviceProvider);
            priceHeader.HorizontalAlignment = HorizontalAlignment.Right;
            header.Children.Add(priceHeader);

            var totalHeader = CreateText("pos.col.total", serviceProvider);
            Grid.SetColumn(totalHeader, 5);
            totalHeader.HorizontalAlignment = HorizontalAlignment.Right;
            header.Children.Add(totalHeader);

            // A Panel stacks its children in one cell, so the scroller and the empty-state block
            // overlap; the empty state is added second, so it draws on top whenever IsCartEmpty is
            // true.
            var body = new Panel();
            Grid.SetRow(body, 1);
            cartGrid.Children.Add(body);

            var scroller = new ScrollViewer { Padding = new Thickness(12, 0, 12, 0) };
            body.Children.Add(scroller);

            var rows = new ItemsControl();
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cart"));
            // The template matches only CartRow items and discards both lambda arguments, so every
            // row is built by the same call with the captured serviceProvider and inherits its
            // item as DataContext from the item container.
            rows.ItemTemplate = new FuncDataTemplate<CartRow>((_, _) => (Control)XamlClosure_36.Build_1(serviceProvider));
            scroller.Content = rows;

            var emptyState = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 12
            };
            emptyState.Bind(Visual.IsVisibleProperty, new Binding("IsCartEmpty"));
            body.Children.Add(emptyState);

            // Background and icon Data use "as" casts, so a missing or wrongly typed resource
            // leaves them null instead of throwing.
            var appIcon = new Border
            {
                Background = FindStaticResource("BkGlossyPrimary") as IBrush,
                Width = 76,
                Height = 76,
                CornerRadius = new CornerRadius(24),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new PathIcon
                {
                    Data = FindStaticResource("Icon.QrCode") as Geometry,
                    Width = 32,
                    Height = 32
                }
            };
            appIcon.Classes.Add("appicon");
            emptyState.Children.Add(appIcon);

            var emptyTitle = CreateText("pos.market.empty", serviceProvider, "h2");
            emptyTitle.HorizontalAlignment = HorizontalAlignment.Center;
            emptyState.Children.Add(emptyTitle);

            var emptyHint = CreateText("pos.market.empty.hint", serviceProvider, "body", "muted");
            emptyHint.HorizontalAlignment = HorizontalAlignment.Center;
            emptyHint.TextAlignment = TextAlignment.Center;
            emptyHint.MaxWidth = 380;
            emptyState.Children.Add(emptyHint);

            var footer = new Border();
            Grid.SetRow(footer, 2);
            footer.Classes.Add("tfoot");
            cartGrid.Children.Add(footer);

            var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            footer.Child = footerGrid;

            // Line count sits in the Auto column 0, item count in the star column 1, and the
            // savings block in the Auto column 2, which pushes the savings to the right edge.
            var lineCount = CreateBoundText("LineCountText", "body", "muted");
            lineCount.VerticalAlignment = VerticalAlignment.Center;
            footerGrid.Children.Add(lineCount);

            var itemCount = CreateBoundText("ItemCountText", "body", "muted");
            Grid.SetColumn(itemCount, 1);
            itemCount.Margin = new Thickness(16, 0, 16, 0);
            itemCount.VerticalAlignment = VerticalAlignment.Center;
            footerGrid.Children.Add(itemCount);

            var savings = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            Grid.SetColumn(savings, 2);
            savings.Bind(Visual.IsVisibleProperty, new Binding("HasSavings"));
            footerGrid.Children.Add(savings);

            var savingsLabel = CreateText("pos.savings", serviceProvider, "body", "muted");
            savingsLabel.VerticalAlignment = VerticalAlignment.Center;
            savings.Children.Add(savingsLabel);

            var savingsValue = CreateBoundText("SavingsText", "strong", "num");
            // GetResourceObservable keeps this foreground in step with the BkSuccess resource if
            // it changes later, unlike the one-time FindStaticResource lookups used elsewhere.
            savingsValue.Bind(TextBlock.ForegroundProperty, savingsValue.GetResourceObservable("BkSuccess"));
            savingsValue.VerticalAlignment = VerticalAlignment.Center;
            savings.Children.Add(savingsValue);

            // Totals and actions on the right.
            var side = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"), RowSpacing = 12 };
            Grid.SetColumn(side, 2);
            layout.Children.Add(side);

            var totalBox = new Border();
            totalBox.Classes.Add("totalbox");
            side.Children.Add(totalBox);

            var totals = new StackPanel { Spacing = 6 };
            totalBox.Child = totals;

            var totalRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            totals.Children.Add(totalRow);
            totalRow.Children.Add(CreateText("pos.total", serviceProvider, "totallabel"));
            // ItemCountText is also bound in the cart footer, so both places always show the same
            // value.
            var totalCount = CreateBoundText("ItemCountText", "totallabel");
            Grid.SetColumn(totalCount, 1);
            totalRow.Children.Add(totalCount);

            // DownOnly lets the Viewbox shrink a long total to fit the column, but it never
            // enlarges a short total beyond its natural size.
            var totalView = new Viewbox
            {
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Right,
                Child = CreateBoundText("TotalText", "totalvalue")
            };
            totals.Children.Add(totalView);

            // The tax, service charge and rounding rows each show only while their Has flag is
            // true. The service charge label is bound rather than looked up, so its wording comes
            // from ServiceChargeLabel.
            var taxRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            taxRow.Bind(Visual.IsVisibleProperty, new Binding("HasTax"));
            totals.Children.Add(taxRow);
            taxRow.Children.Add(CreateText("pos.tax", serviceProvider, "totallabel"));
            var taxValue = CreateBoundText("TaxText", "totallabel", "num");
            Grid.SetColumn(taxValue, 1);
            taxRow.Children.Add(taxValue);

            var serviceRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            serviceRow.Bind(Visual.IsVisibleProperty, new Binding("HasServiceCharge"));
            totals.Children.Add(serviceRow);
            serviceRow.Children.Add(CreateBoundText("ServiceChargeLabel", "totallabel"));
            var serviceValue = CreateBoundText("ServiceChargeText", "totallabel", "num");
            Grid.SetColumn(serviceValue, 1);
            serviceRow.Children.Add(serviceValue);

            var roundingRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            roundingRow.Bind(Visual.IsVisibleProperty, new Binding("HasRounding"));
            totals.Children.Add(roundingRow);
            roundingRow.Children.Add(CreateText("pos.rounding", serviceProvider, "totallabel"));
            var roundingValue = CreateBoundText("RoundingText", "totallabel", "num");
            Grid.SetColumn(roundingValue, 1);
            roundingRow.Children.Add(roundingValue);

            // Left alignment keeps the promo chip sized to its text instead of stretching across
            // the totals box.
            var chip = new Border { HorizontalAlignment = HorizontalAlignment.Left };
            chip.Classes.Add("glasschip");
            chip.Bind(Visual.IsVisibleProperty, new Binding("HasPromoNote"));
            chip.Child = CreateBoundText("PromoNote");
            totals.Children.Add(chip);

            // The whole customer area is one button; clicking anywhere on it runs
            // PickCustomerCommand.
            var customerButton = new Button();
            Grid.SetRow(customerButton, 1);
            customerButton.Classes.Add("custbtn");
            customerButton.Bind(Button.CommandProperty, new Binding("PickCustomerCommand"));
            side.Children.Add(customerButton);

            var customerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            customerButton.Content = customerGrid;

            var customerTile = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(20),
                Child = new PathIcon
                {
                    Data = FindStaticResource("Icon.Person") as Geometry,
                    Width = 16,
                    Height = 16
                }
            };
            customerTile.Classes.Add("minitile");
            customerGrid.Children.Add(customerTile);

            var customerInfo = new StackPanel
            {
                Margin = new Thickness(12, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(customerInfo, 1);
            customerGrid.Children.Add(customerInfo);

            // The name sits in the star column between the icon tile and the F4 keycap; trimming
            // shortens a long name with an ellipsis instead of cutting it off at the column edge.
            var customerName = CreateBoundText("CustomerName", "strong", "trim");
            customerName.TextTrimming = TextTrimming.CharacterEllipsis;
            customerInfo.Children.Add(customerName);
            customerInfo.Children.Add(CreateBoundText("CustomerCaption", "caption"));

            var customerKey = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "F4" }
            };
            Grid.SetColumn(customerKey, 2);
            customerKey.Classes.Add("kbd");
            customerGrid.Children.Add(customerKey);

            // Six keys in two columns give three rows of equal cells; Top alignment stops the grid
            // from stretching into the spare height of its star row.
            var keys = new UniformGrid
            {
                Columns = 2,
                ColumnSpacing = 10,
                RowSpacing = 10,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetRow(keys, 2);
            side.Children.Add(keys);

            // Search passes null for enabledPath, so it gets no IsEnabled binding. The other keys
            // are tied to HasItems, except Recall, which follows HasHeld.
            keys.Children.Add(CreateFunctionKey(serviceProvider, "gray", "SearchCommand", null, "Icon.Magnifier", "F2", "pos.key.search"));
            keys.Children.Add(CreateFunctionKey(serviceProvider, "gray", "ChangeQtyCommand", "HasItems", "Icon.Pencil", "F3", "pos.key.qty"));
            keys.Children.Add(CreateFunctionKey(serviceProvider, "success", "DiscountCommand", "HasItems", "Icon.Percent", "F6", "pos.discount"));
            keys.Children.Add(CreateFunctionKey(serviceProvider, "warning", "HoldCommand", "HasItems", "Icon.CirclePause", "F8", "pos.hold"));

            // The held-count badge is built here and passed to CreateFunctionKey, which places it
            // beside the Recall key's icon; HasHeld drives both the badge's visibility and that
            // key's enabled state.
            var heldCount = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            heldCount.Classes.Add("count");
            heldCount.Bind(Visual.IsVisibleProperty, new Binding("HasHeld"));
            heldCount.Child = CreateBoundText("HeldCount");
            keys.Children.Add(CreateFunctionKey(serviceProvider, "warning", "RecallHeldCommand", "HasHeld", "Icon.Tray", "F9", "pos.held", heldCount));

            keys.Children.Add(CreateFunctionKey(serviceProvider, "error", "VoidCommand", "HasItems", "Icon.TrashBin", "Del", "pos.void"));

            var payButton = new Button();
            Grid.SetRow(payButton, 3);
            payButton.Classes.Add("pay");
            payButton.Bind(Button.CommandProperty, new Binding("PayCommand"));
            // IsEnabled follows HasItems, so paying is blocked while the cart is empty.
            payButton.Bind(InputElement.IsEnabledProperty, new Binding("HasItems"));
            side.Children.Add(payButton);

            var payGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
            payButton.Content = payGrid;

            var payLabel = CreateText("pos.pay", serviceProvider);
            payLabel.VerticalAlignment = VerticalAlignment.Center;
            payGrid.Children.Add(payLabel);

            var payKey = new Border
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "F12" }
            };
            Grid.SetColumn(payKey, 1);
            payKey.Classes.Add("kbd");
            payKey.Classes.Add("light");
            payGrid.Children.Add(payKey);

            // Shows the same TotalText as the large total above, set here to size 22 bold directly
            // rather than through a style class.
            var payAmount = CreateBoundText("TotalText", "num");
            Grid.SetColumn(payAmount, 2);
            payAmount.HorizontalAlignment = HorizontalAlignment.Right;
            payAmount.VerticalAlignment = VerticalAlignment.Center;
            payAmount.FontSize = 22;
            payAmount.FontWeight = FontWeight.Bold;
            payGrid.Children.Add(payAmount);

            root.EndInit();

            // A new name scope is attached after EndInit and completed at once; no control here is
            // registered by name, so it stays empty.
            var nameScope = new NameScope();
            NameScope.SetNameScope(root, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Builds one function-key tile: tone is added as a style class next to "fk", and
        /// commandPath and the optional enabledPath become bindings. A badge, when given, is added
        /// to this key's grid, so it must not already have a parent, because a control can have
        /// only one visual parent.
        /// </summary>
        private static Button CreateFunctionKey(IServiceProvider serviceProvider, string tone, string commandPath, string? enabledPath, string iconKey, string keyText, string labelKey, Control? badge = null)
        {
            var button = new Button();
            button.Classes.Add("fk");
            button.Classes.Add(tone);
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            if (enabledPath != null)
            {
                button.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));
            }

            // The icon row sits at the top and a star middle row takes the spare height, so the
            // label in the bottom Auto row stays at the tile's lower edge.
            var content = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            button.Content = content;

            // The icon and keycap occupy Auto columns at either end; the star column 1 between
            // them pushes the keycap to the right edge and holds the badge when one is passed.
            var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            content.Children.Add(top);

            var iconTile = new Border { Child = new PathIcon { Data = FindStaticResource(iconKey) as Geometry } };
            iconTile.Classes.Add("fkico");
            top.Children.Add(iconTile);

            if (badge != null)
            {
                Grid.SetColumn(badge, 1);
                top.Children.Add(badge);
            }

            var keyCap = new Border { Child = new TextBlock { Text = keyText } };
            Grid.SetColumn(keyCap, 2);
            keyCap.Classes.Add("fkkbd");
            top.Children.Add(keyCap);

            var label = CreateText(labelKey, serviceProvider, "fklabel");
            Grid.SetRow(label, 2);
            content.Children.Add(label);

            return button;
        }

        /// <summary>
        /// Creates a TextBlock whose text comes from key through SetText; an empty classes array
        /// adds no classes.
        /// </summary>
        private static TextBlock CreateText(string key, IServiceProvider serviceProvider, params string[] classes)
        {
            var block = new TextBlock();
            block.Classes.AddRange(classes);
            SetText(block, key, serviceProvider);
            return block;
        }

        /// <summary>
        /// Binds Text to path on the inherited DataContext, so unlike CreateText the shown value
        /// follows that property whenever it raises a change notification.
        /// </summary>
        private static TextBlock CreateBoundText(string path, params string[] classes)
        {
            var block = new TextBlock();
            block.Classes.AddRange(classes);
            block.Bind(TextBlock.TextProperty, new Binding(path));
            return block;
        }

        /// <summary>
        /// The result of ProvideValue decides how the text is set: a BindingBase is bound to Text
        /// so it can update later, any other value is converted once with ToString, and null leaves
        /// Text null.
        /// </summary>
        private static void SetText(TextBlock block, string key, IServiceProvider serviceProvider)
        {
            var value = new T(key).ProvideValue(serviceProvider);
            if (value is BindingBase binding)
            {
                block.Bind(TextBlock.TextProperty, binding);
            }
            else
            {
                block.Text = value?.ToString();
            }
        }

        /// <summary>
        /// Returns null when there is no current Application; otherwise it returns whatever
        /// FindResource yields, and callers cast it with "as" so an absent resource ends up null.
        /// </summary>
        private static object? FindStaticResource(string key)
        {
            return Application.Current?.FindResource(key);
        }
    }
}
