/*
 * Builds in code the visual tree for one order line: a bordered row whose main button holds the
 * name, options, captions and status chips, a right-hand price column, and a lower row with a
 * quantity stepper, a price-edit button and a remove button. Build_1 creates each control, then
 * wires its properties through Bind, Translate, SetStaticResource or SetDynamicResource. All four
 * route through Provide and then Apply, using the one context created at the start. Item values
 * come from the line's own data context through ItemBinding, while every button command is read
 * from the enclosing UserControl's PosViewModel through PanelCommand.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using CompiledAvaloniaXaml;
using System;

namespace Lorbenia.Desktop.Views.Pos
{
    public partial class OrderPanel : UserControl
    {
        private partial class XamlClosure_37
        {
            public unsafe static object Build_1(IServiceProvider serviceProvider)
            {
                // Every helper below pushes onto and pops from this one context, so each push must
                // be matched by a pop for later bindings to resolve against the right parent.
                var context = CreateContext(serviceProvider);

                // This border is the returned root. Its grid uses columns "*,Auto" so the details
                // take the leftover width and the prices only what they need, and rows "Auto,Auto"
                // for content above actions.
                var line = new Border { Classes = { "line" } };
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    RowDefinitions = new RowDefinitions("Auto,Auto")
                };
                line.Child = grid;

                var lineButton = new Button { Classes = { "linebtn" } };
                grid.Children.Add(lineButton);
                // The command is resolved on the panel's view model, not on the line item. The
                // parameter is the item value read through klo(), the same path later reused by
                // the stepper, price and remove buttons.
                Bind(context, lineButton, Button.CommandProperty, PanelCommand(XamlIlHelpers.klm()));
                Bind(context, lineButton, Button.CommandParameterProperty, ItemBinding(XamlIlHelpers.klo()));

                var details = new StackPanel { Spacing = 3 };
                lineButton.Content = details;

                var name = new TextBlock { Classes = { "strong" }, TextWrapping = TextWrapping.Wrap, MaxLines = 2 };
                details.Children.Add(name);
                // A two-step path: klr is read on the item, then klu on that result. Each step
                // uses a change-notifying accessor, so a change at either level refreshes the
                // name.
                Bind(context, name, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.klr(), XamlIlHelpers.klu()));

                var options = new ItemsControl();
                details.Children.Add(options);
                // The option list's items and its visibility come from two separate item
                // properties, so the list can be hidden even when it has a source.
                Bind(context, options, ItemsControl.ItemsSourceProperty, ItemBinding(XamlIlHelpers.kmh()));
                Bind(context, options, Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.kmj()));
                var optionTemplate = new DataTemplate { DataType = typeof(string) };
                // The template is pushed as parent only while the deferred factory is created and
                // popped right after. Its content is a factory that builds a control for each
                // option string rather than a control built now.
                context.PushParent(optionTemplate);
                optionTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((IntPtr)(delegate*<IServiceProvider, object>)(&Build_2), context);
                context.PopParent();
                options.ItemTemplate = optionTemplate;

                var firstCaption = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };
                details.Children.Add(firstCaption);
                Bind(context, firstCaption, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.kmm()));
                Bind(context, firstCaption, Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.kmo()));

                var secondCaption = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };
                details.Children.Add(secondCaption);
                Bind(context, secondCaption, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.kmr()));
                Bind(context, secondCaption, Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.kmt()));

                // Left alignment stops the chip stretching across the vertical StackPanel, which
                // would otherwise widen it to the full row.
                var unverifiedChip = Chip("warning");
                unverifiedChip.HorizontalAlignment = HorizontalAlignment.Left;
                details.Children.Add(unverifiedChip);
                Bind(context, unverifiedChip, Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.kmw()));
                var unverifiedText = new TextBlock { FontSize = 11 };
                unverifiedChip.Child = unverifiedText;
                // The label is fixed text looked up by key, not item data; only the chip's
                // visibility depends on the line.
                Translate(context, unverifiedText, TextBlock.TextProperty, "serial.unverified");

                var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                details.Children.Add(chips);
                // The row has its own visibility binding on top of each chip's, so a chip shows
                // only when both its own flag and kly/kme/kqi's container flag (klw) are true.
                Bind(context, chips, Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.klw()));

                var successChip = Chip("success");
                chips.Children.Add(successChip);
                Bind(context, successChip, Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.kly()));
                var successText = new TextBlock { FontSize = 11 };
                successChip.Child = successText;
                Bind(context, successText, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.kmb()));

                var tierChip = Chip("accent");
                chips.Children.Add(tierChip);
                Bind(context, tierChip, Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.kme()));
                var tierText = new TextBlock { FontSize = 11 };
                tierChip.Child = tierText;
                Translate(context, tierText, TextBlock.TextProperty, "pos.tier");

                var kitchenChip = Chip("warning");
                chips.Children.Add(kitchenChip);
                Bind(context, kitchenChip, Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.kqi()));
                var kitchenText = new TextBlock { FontSize = 11 };
                kitchenChip.Child = kitchenText;
                Translate(context, kitchenText, TextBlock.TextProperty, "pos.kitchen.new");

                // Placed in column 1 of row 0, so prices sit to the right of the main button and
                // above the actions row.
                var prices = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(12, 2, 6, 0)
                };
                Grid.SetColumn(prices, 1);
                grid.Children.Add(prices);

                var total = new TextBlock { Classes = { "strong", "num" }, HorizontalAlignment = HorizontalAlignment.Right };
                prices.Children.Add(total);
                Bind(context, total, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.knj()));

                // A second, struck-through amount shown only when kno is true, below the main
                // total.
                var originalTotal = new TextBlock { Classes = { "caption", "strike" }, HorizontalAlignment = HorizontalAlignment.Right };
                prices.Children.Add(originalTotal);
                Bind(context, originalTotal, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.knm()));
                Bind(context, originalTotal, Visual.IsVisibleProperty, ItemBinding(XamlIlHelpers.kno()));

                var actions = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Margin = new Thickness(6, 8, 0, 2)
                };
                // Row 1 spanning both columns puts the actions under the whole line. Its columns
                // "Auto,*,Auto" pin the stepper left and the remove button right, with the price
                // button in the stretching middle.
                Grid.SetRow(actions, 1);
                Grid.SetColumnSpan(actions, 2);
                grid.Children.Add(actions);

                var stepper = new Border { Classes = { "stepper" } };
                actions.Children.Add(stepper);
                var stepperPanel = new StackPanel { Orientation = Orientation.Horizontal };
                stepper.Child = stepperPanel;

                var decrease = new Button { Classes = { "step" } };
                stepperPanel.Children.Add(decrease);
                Bind(context, decrease, Button.CommandProperty, PanelCommand(XamlIlHelpers.kmy()));
                // A fresh binding is built instead of reusing one, because each stepper button
                // needs its own StringFormat. With an item value of 7 this parameter becomes the
                // string "-|7", and the increase button's becomes "+|7". Both buttons share the
                // kmy command and differ only in this prefix.
                var decreaseParameter = ItemBinding(XamlIlHelpers.klo());
                ((CompiledBinding)decreaseParameter).StringFormat = "-|{0}";
                Bind(context, decrease, Button.CommandParameterProperty, decreaseParameter);
                // The same key feeds both the tooltip and the automation name, so sighted and
                // assistive users get the same label.
                Translate(context, decrease, ToolTip.TipProperty, "a11y.decrease");
                Translate(context, decrease, AutomationProperties.NameProperty, "a11y.decrease");
                var minusIcon = new PathIcon { Width = 12, Height = 12 };
                decrease.Content = minusIcon;
                // A static resource is looked up once while the tree is built.
                SetStaticResource(context, minusIcon, PathIcon.DataProperty, "Icon.Minus");

                // MinWidth 38 keeps the stepper from changing width as the quantity gains or loses
                // digits.
                var quantity = new TextBlock
                {
                    Classes = { "strong", "num" },
                    MinWidth = 38,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                stepperPanel.Children.Add(quantity);
                Bind(context, quantity, TextBlock.TextProperty, ItemBinding(XamlIlHelpers.knb()));

                var increase = new Button { Classes = { "step" } };
                stepperPanel.Children.Add(increase);
                Bind(context, increase, Button.CommandProperty, PanelCommand(XamlIlHelpers.kmy()));
                var increaseParameter = ItemBinding(XamlIlHelpers.klo());
                ((CompiledBinding)increaseParameter).StringFormat = "+|{0}";
                Bind(context, increase, Button.CommandParameterProperty, increaseParameter);
                Translate(context, increase, ToolTip.TipProperty, "a11y.increase");
                Translate(context, increase, AutomationProperties.NameProperty, "a11y.increase");
                var plusIcon = new PathIcon { Width = 12, Height = 12 };
                increase.Content = plusIcon;
                SetStaticResource(context, plusIcon, PathIcon.DataProperty, "Icon.Plus");

                var editPrice = new Button
                {
                    Classes = { "ghost" },
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0),
                    Padding = new Thickness(6, 2, 6, 2),
                    MinHeight = 28,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                Grid.SetColumn(editPrice, 1);
                actions.Children.Add(editPrice);
                // The price button passes the same item value as the main line button, but to the
                // knd command.
                Bind(context, editPrice, Button.CommandProperty, PanelCommand(XamlIlHelpers.knd()));
                Bind(context, editPrice, Button.CommandParameterProperty, ItemBinding(XamlIlHelpers.klo()));
                Translate(context, editPrice, ToolTip.TipProperty, "price.title");
                Translate(context, editPrice, AutomationProperties.NameProperty, "price.title");

                var editPricePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
                editPrice.Content = editPricePanel;

                var unitPrice = new TextBlock { Classes = { "caption", "num" }, VerticalAlignment = VerticalAlignment.Center };
                editPricePanel.Children.Add(unitPrice);
                // The format prefixes the unit price with a multiplication sign; a bound value of
                // 3 shows as "× 3".
                var unitPriceBinding = ItemBinding(XamlIlHelpers.kng());
                ((CompiledBinding)unitPriceBinding).StringFormat = "× {0}";
                Bind(context, unitPrice, TextBlock.TextProperty, unitPriceBinding);

                var pencilIcon = new PathIcon { Width = 11, Height = 11 };
                editPricePanel.Children.Add(pencilIcon);
                SetStaticResource(context, pencilIcon, PathIcon.DataProperty, "Icon.Pencil");
                // Unlike the icon data, the foreground is a dynamic resource, so it follows later
                // changes to the BkMuted resource.
                SetDynamicResource(context, pencilIcon, TemplatedControl.ForegroundProperty, "BkMuted");

                // Width, Height and MinHeight are all fixed at 32 so the icon button stays square
                // regardless of class styles.
                var remove = new Button
                {
                    Classes = { "ghost", "icon" },
                    Width = 32,
                    Height = 32,
                    MinHeight = 32
                };
                Grid.SetColumn(remove, 2);
                actions.Children.Add(remove);
                Bind(context, remove, Button.CommandProperty, PanelCommand(XamlIlHelpers.knq()));
                Bind(context, remove, Button.CommandParameterProperty, ItemBinding(XamlIlHelpers.klo()));
                Translate(context, remove, ToolTip.TipProperty, "a11y.line.remove");
                Translate(context, remove, AutomationProperties.NameProperty, "a11y.line.remove");
                var removeIcon = new PathIcon { Width = 12, Height = 12 };
                remove.Content = removeIcon;
                SetStaticResource(context, removeIcon, PathIcon.DataProperty, "Icon.Xmark");
                SetDynamicResource(context, removeIcon, TemplatedControl.ForegroundProperty, "BkMuted");

                // Returned with all bindings attached; values appear once the border gets an item
                // as data context.
                return line;
            }

            /// <summary>
            /// Returns an unattached border with the base "chip" class plus the given kind class,
            /// such as "warning", "success" or "accent", and padding of 8 horizontally and 1
            /// vertically.
            /// </summary>
            private static Border Chip(string kind)
            {
                return new Border
                {
                    Classes = { "chip", kind },
                    Padding = new Thickness(8, 1, 8, 1)
                };
            }

            /// <summary>
            /// Chains one property step per argument from the line's data context, each with a
            /// change-notifying accessor. For example, passing klr and klu reads klr on the item
            /// and then klu on its value.
            /// </summary>
            private static CompiledBindingExtension ItemBinding(params IPropertyInfo[] path)
            {
                var builder = new CompiledBindingPathBuilder();
                foreach (var property in path)
                {
                    builder = builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
                }
                return new CompiledBindingExtension(builder.Build());
            }

            /// <summary>
            /// Walks up to the nearest UserControl ancestor (level 0), reads its DataContext
            /// through the Avalonia property accessor, casts it to PosViewModel, and then reads the
            /// given command. This is how buttons inside a per-item template reach panel-level
            /// commands.
            /// </summary>
            private static CompiledBindingExtension PanelCommand(IPropertyInfo command)
            {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(UserControl), 0)
                    .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<PosViewModel>()
                    .Property(command, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            /// <summary>
            /// Resolves a compiled binding against the target and property, then attaches the
            /// result through Apply.
            /// </summary>
            private static void Bind(CompiledAvaloniaXaml.XamlIlContext.Context<OrderPanel> context, AvaloniaObject target, AvaloniaProperty property, CompiledBindingExtension binding)
            {
                Apply(target, property, Provide(context, target, property, provider => binding.ProvideValue(provider)));
            }

            /// <summary>
            /// Resolves the value from the key through T's ProvideValue, using the same target and
            /// property context as the other helpers.
            /// </summary>
            private static void Translate(CompiledAvaloniaXaml.XamlIlContext.Context<OrderPanel> context, AvaloniaObject target, AvaloniaProperty property, string key)
            {
                Apply(target, property, Provide(context, target, property, provider => new T(key).ProvideValue(provider)));
            }

            /// <summary>
            /// The key is passed as object to the resource extension, and its resolved value goes
            /// through Apply like every other helper.
            /// </summary>
            private static void SetStaticResource(CompiledAvaloniaXaml.XamlIlContext.Context<OrderPanel> context, AvaloniaObject target, AvaloniaProperty property, string key)
            {
                Apply(target, property, Provide(context, target, property, provider => new StaticResourceExtension((object)key).ProvideValue(provider)));
            }

            private static void SetDynamicResource(CompiledAvaloniaXaml.XamlIlContext.Context<OrderPanel> context, AvaloniaObject target, AvaloniaProperty property, string key)
            {
                Apply(target, property, Provide(context, target, property, provider => new DynamicResourceExtension((object)key).ProvideValue(provider)));
            }

            /// <summary>
            /// The order matters. The target is pushed and the target property set before the
            /// extension runs, so ProvideValue sees which object and property it serves. Both are
            /// undone afterwards so the next call starts from the same parent stack with no stale
            /// property.
            /// </summary>
            private static object Provide(CompiledAvaloniaXaml.XamlIlContext.Context<OrderPanel> context, AvaloniaObject target, AvaloniaProperty property, Func<IServiceProvider, object> provide)
            {
                context.PushParent(target);
                context.ProvideTargetProperty = property;
                object value = provide(context);
                context.ProvideTargetProperty = null;
                context.PopParent();
                return value;
            }

            /// <summary>
            /// A result that is a BindingBase is attached as a live binding that keeps updating.
            /// Any other result is stored once as a plain value.
            /// </summary>
            private static void Apply(AvaloniaObject target, AvaloniaProperty property, object value)
            {
                if (value is BindingBase binding)
                {
                    target.Bind(property, binding);
                }
                else
                {
                    target.SetValue(property, value);
                }
            }
        }
    }
}
