/*
 * Builds, in code, the visual tree for one line row of a point-of-sale list. Build_1 assembles a
 * seven-column grid and delegates the product button, the quantity stepper and the price button to
 * helpers, each of which places itself with its own Grid.Column value. Per-line values bind
 * against the row's own DataContext, while commands and the IsSingleMode flag go through
 * PosBinding to the DataContext of the nearest enclosing UserControl. Icons, tooltips and
 * automation names come from markup-extension values resolved with the passed service provider and
 * applied by ApplyValue.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views.Pos;

public partial class MarketLayout : Avalonia.Controls.UserControl
{
    private partial class XamlClosure_36
    {
        /// <summary>
        /// Returns a Border wrapping the grid; the services argument is passed down so every
        /// resource lookup and T value is resolved against the same provider.
        /// </summary>
        public static object Build_1(IServiceProvider services)
        {
            // Column widths in order: line number (48), unit price (Auto, so it collapses when
            // that text is hidden), product button (*, takes the remaining width), stepper (140),
            // price button (Auto), totals (124), remove button (40).
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("48,Auto,*,140,Auto,124,40"),
            };

            // Sets no Grid.Column, so it falls into column 0 by default.
            grid.Children.Add(new TextBlock
            {
                Classes = { "caption", "num" },
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                [!TextBlock.TextProperty] = new Binding("LineNumber"),
            });

            // Hidden when the enclosing control's IsSingleMode is true: PosBinding("IsSingleMode",
            // negate: true) turns true into false through BoolConverters.Not, and the Auto column
            // then shrinks to zero.
            grid.Children.Add(new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                Width = 112,
                Classes = { "caption", "num", "trim" },
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                [!Visual.IsVisibleProperty] = PosBinding("IsSingleMode", negate: true),
                [!TextBlock.TextProperty] = new Binding("UnitPriceLabel"),
            });

            // The helpers set columns 2, 3 and 4 themselves, so the order of these Add calls does
            // not affect placement.
            grid.Children.Add(BuildLineButton(services));
            grid.Children.Add(BuildStepper(services));
            grid.Children.Add(BuildPriceButton(services));

            // Right-aligned in column 5, stacking the line total above the pre-discount amount.
            var totals = new StackPanel
            {
                [Grid.ColumnProperty] = 5,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            totals.Children.Add(new TextBlock
            {
                Classes = { "strong", "num" },
                HorizontalAlignment = HorizontalAlignment.Right,
                [!TextBlock.TextProperty] = new Binding("LineTotal"),
            });
            // The struck-through original amount shows only when HasLineDiscount is true, so lines
            // without a discount show just the total.
            totals.Children.Add(new TextBlock
            {
                Classes = { "caption", "strike", "num" },
                HorizontalAlignment = HorizontalAlignment.Right,
                [!TextBlock.TextProperty] = new Binding("LineBeforeDiscount"),
                [!Visual.IsVisibleProperty] = new Binding("HasLineDiscount"),
            });
            grid.Children.Add(totals);

            // Passes the line's Product as the parameter to the enclosing control's
            // RemoveLineCommand; the fixed 32x32 size with MinHeight 32 keeps the icon button
            // square inside the 40-wide column.
            var removeButton = new Button
            {
                [Grid.ColumnProperty] = 6,
                Classes = { "ghost", "icon" },
                Width = 32,
                Height = 32,
                MinHeight = 32,
                HorizontalAlignment = HorizontalAlignment.Right,
                [!Button.CommandProperty] = PosBinding("RemoveLineCommand"),
                [!Button.CommandParameterProperty] = new Binding("Product"),
            };
            // The same key supplies both the tooltip and the automation name, so the icon-only
            // button still carries a readable label.
            Describe(removeButton, "a11y.line.remove", services);
            removeButton.Content = CreateIcon("Icon.Xmark", 12, true, services);
            grid.Children.Add(removeButton);

            // The row's look comes from the "trow" style class rather than properties set here.
            var row = new Border
            {
                Classes = { "trow" },
                Child = grid,
            };
            return row;
        }

        /// <summary>
        /// Column-2 button whose click sends Product to EditCommand; its content stacks the name, a
        /// badge row, item markers, inline detail, breaking info and a backdated chip, each shown
        /// only when its Has.../...Visible flag is true.
        /// </summary>
        private static Button BuildLineButton(IServiceProvider services)
        {
            var button = new Button
            {
                [Grid.ColumnProperty] = 2,
                Classes = { "linebtn" },
                [!Button.CommandProperty] = PosBinding("EditCommand"),
                [!Button.CommandParameterProperty] = new Binding("Product"),
            };

            var content = new StackPanel { Spacing = 2 };

            // Wraps to at most two lines and ends with an ellipsis beyond that, so long names
            // cannot make the row arbitrarily tall.
            content.Children.Add(new TextBlock
            {
                Classes = { "strong", "trim" },
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
                [!TextBlock.TextProperty] = new Binding("Product.Name"),
            });

            // The whole badge strip is gated by HasBadge, and each chip inside has its own flag,
            // so a chip shows only when both are true.
            var badges = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                [!Visual.IsVisibleProperty] = new Binding("HasBadge"),
            };
            badges.Children.Add(new Border
            {
                Classes = { "chip", "success" },
                Padding = new Thickness(8, 1, 8, 1),
                [!Visual.IsVisibleProperty] = new Binding("PriceTierVisible"),
                Child = new TextBlock
                {
                    FontSize = 11,
                    [!TextBlock.TextProperty] = new Binding("PriceTierLabel"),
                },
            });
            // Unlike the tier chip, this chip's text is not bound to the line; it comes from the
            // "pos.tier" key through Translate.
            var specialText = new TextBlock { FontSize = 11 };
            Translate(specialText, TextBlock.TextProperty, "pos.tier", services);
            badges.Children.Add(new Border
            {
                Classes = { "chip", "accent" },
                Padding = new Thickness(8, 1, 8, 1),
                [!Visual.IsVisibleProperty] = new Binding("SpecialVisible"),
                Child = specialText,
            });
            content.Children.Add(badges);

            // Each item is typed as string and gets a control from Build_2; the lambda ignores
            // both the item and the name scope it receives.
            content.Children.Add(new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("ItemMarkers"),
                [!Visual.IsVisibleProperty] = new Binding("HasItemMarkers"),
                ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)Build_2(services)),
            });

            content.Children.Add(new TextBlock
            {
                Classes = { "caption", "trim" },
                TextTrimming = TextTrimming.CharacterEllipsis,
                [!TextBlock.TextProperty] = new Binding("InlineDetail"),
                [!Visual.IsVisibleProperty] = new Binding("HasInlineDetail"),
            });

            content.Children.Add(new TextBlock
            {
                Classes = { "caption" },
                TextWrapping = TextWrapping.Wrap,
                [!TextBlock.TextProperty] = new Binding("LineBreakingInfo"),
                [!Visual.IsVisibleProperty] = new Binding("HasLineBreakingInfo"),
            });

            // The warning chip's text comes from the "serial.unverified" key and it shows only
            // while IsBackdated is true; left alignment stops it stretching across the stack.
            var backdatedText = new TextBlock { FontSize = 11 };
            Translate(backdatedText, TextBlock.TextProperty, "serial.unverified", services);
            content.Children.Add(new Border
            {
                Classes = { "chip", "warning" },
                Padding = new Thickness(8, 1, 8, 1),
                HorizontalAlignment = HorizontalAlignment.Left,
                [!Visual.IsVisibleProperty] = new Binding("IsBackdated"),
                Child = backdatedText,
            });

            button.Content = content;
            return button;
        }

        /// <summary>
        /// Minus button, quantity text and plus button in a horizontal panel, wrapped in a centred
        /// "stepper" Border placed in column 3.
        /// </summary>
        private static Border BuildStepper(IServiceProvider services)
        {
            // Both stepper buttons bind IncrementCommand and differ only in the format applied to
            // the Product parameter, "-|{0}" here and "+|{0}" on the plus button.
            var decreaseButton = new Button
            {
                Classes = { "step" },
                [!Button.CommandProperty] = PosBinding("IncrementCommand"),
                [!Button.CommandParameterProperty] = new Binding("Product") { StringFormat = "-|{0}" },
            };
            Describe(decreaseButton, "a11y.decrease", services);
            decreaseButton.Content = CreateIcon("Icon.Minus", 12, false, services);

            // MinWidth 40 keeps the buttons from shifting as the quantity goes from one digit to
            // more.
            var quantity = new TextBlock
            {
                Classes = { "strong", "num" },
                MinWidth = 40,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("Quantity"),
            };

            var increaseButton = new Button
            {
                Classes = { "step" },
                [!Button.CommandProperty] = PosBinding("IncrementCommand"),
                [!Button.CommandParameterProperty] = new Binding("Product") { StringFormat = "+|{0}" },
            };
            Describe(increaseButton, "a11y.increase", services);
            increaseButton.Content = CreateIcon("Icon.Plus", 12, false, services);

            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(decreaseButton);
            panel.Children.Add(quantity);
            panel.Children.Add(increaseButton);

            return new Border
            {
                [Grid.ColumnProperty] = 3,
                Classes = { "stepper" },
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = panel,
            };
        }

        /// <summary>
        /// Column-4 button showing the line price with a pencil icon; like the unit-price text it
        /// is hidden when IsSingleMode is true, and clicking it sends Product to
        /// EditLinePriceCommand.
        /// </summary>
        private static Button BuildPriceButton(IServiceProvider services)
        {
            var button = new Button
            {
                [Grid.ColumnProperty] = 4,
                Classes = { "ghost" },
                Width = 112,
                Padding = new Thickness(4, 2, 4, 2),
                MinHeight = 28,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                [!Visual.IsVisibleProperty] = PosBinding("IsSingleMode", negate: true),
                [!Button.CommandProperty] = PosBinding("EditLinePriceCommand"),
                [!Button.CommandParameterProperty] = new Binding("Product"),
            };
            // Reuses the "price.title" key for the tooltip and the automation name.
            Describe(button, "price.title", services);

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
            };
            content.Children.Add(new TextBlock
            {
                Classes = { "num" },
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("Price"),
            });
            content.Children.Add(CreateIcon("Icon.Pencil", 11, true, services));

            button.Content = content;
            return button;
        }

        /// <summary>
        /// Prefixes the path with "DataContext." and searches upward for the nearest UserControl,
        /// so "RemoveLineCommand" resolves on that control's DataContext rather than on the line
        /// item. The negate option adds BoolConverters.Not; otherwise no converter is set.
        /// </summary>
        private static Binding PosBinding(string path, bool negate = false)
        {
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                },
                Converter = negate ? BoolConverters.Not : null,
            };
        }

        /// <summary>
        /// The geometry is looked up as a static resource under resourceKey, and Width and Height
        /// are both set to size, so the icon is always square.
        /// </summary>
        private static PathIcon CreateIcon(string resourceKey, double size, bool muted, IServiceProvider services)
        {
            var icon = new PathIcon();
            ApplyValue(icon, PathIcon.DataProperty, new StaticResourceExtension(resourceKey).ProvideValue(services));
            icon.Width = size;
            icon.Height = size;
            // Muted icons take their foreground from the "BkMuted" dynamic resource; unmuted icons
            // keep the foreground they inherit.
            if (muted)
                ApplyValue(icon, TemplatedControl.ForegroundProperty, new DynamicResourceExtension("BkMuted").ProvideValue(services));
            return icon;
        }

        /// <summary>
        /// Writes the same keyed value to ToolTip.Tip and to AutomationProperties.Name on the
        /// button.
        /// </summary>
        private static void Describe(Button button, string key, IServiceProvider services)
        {
            Translate(button, ToolTip.TipProperty, key, services);
            Translate(button, AutomationProperties.NameProperty, key, services);
        }

        /// <summary>
        /// Whatever T's ProvideValue returns for the key is handed to ApplyValue, which decides
        /// whether it is bound or set.
        /// </summary>
        private static void Translate(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
        {
            ApplyValue(target, property, new T(key).ProvideValue(services));
        }

        /// <summary>
        /// A BindingBase is attached with Bind so the property follows its source; any other value,
        /// including null, is stored once with SetValue.
        /// </summary>
        private static void ApplyValue(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
