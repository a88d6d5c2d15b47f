/*
 * Builds, in code, the vertical form of an editing sheet, whose controls bind by path to the
 * title, quantity, discount, note, serial, unit and toggle values and commands of the current data
 * context. Build_17 assembles the tree top to bottom: a title, the quantity and discount fields, a
 * note, an inset serial block, a unit list, a pair of toggle chips, an error line and the remove
 * and save buttons. The static helpers Chip, FieldLabel, Translate and Assign build repeated
 * pieces. Any text from Translate goes through Assign, so it works whether it comes back as a
 * binding or a plain value.
 */
namespace Lorbenia.Desktop.Views.Pos;

using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Animators;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Lorbenia.Core.Pos;
using Lorbenia.Desktop.Infrastructure;
public partial class SheetHost : UserControl
{
    private partial class XamlClosure_41
    {
        /// <summary>
        /// Returns the root StackPanel. Bindings have no explicit source, so they resolve against
        /// whatever DataContext the panel inherits once it is attached.
        /// </summary>
        public static object Build_17(IServiceProvider services)
        {
            var root = new StackPanel { Spacing = 14d };

            root.Children.Add(new TextBlock
            {
                Classes = { "h2" },
                [!TextBlock.TextProperty] = new Binding("Title"),
                Margin = new Thickness(0d, 0d, 40d, 0d),
                TextWrapping = TextWrapping.Wrap
            });

            // Visibility is bound to QtyEditable, the same flag that enables the quantity TextBox,
            // so the button shows only while quantity can be edited. If the icon resource is
            // missing or is not a Geometry, Data is null and the icon is empty.
            var weigh = new Button
            {
                Classes = { "secondary", "icon" },
                Margin = new Thickness(8d, 0d, 0d, 0d),
                [!Visual.IsVisibleProperty] = new Binding("QtyEditable"),
                [!Button.CommandProperty] = new Binding("WeighCommand"),
                Content = new PathIcon
                {
                    Data = Application.Current?.FindResource("Icon.ScalesBalanced") as Geometry,
                    Width = 16d,
                    Height = 16d
                }
            };
            Grid.SetColumn(weigh, 1);
            // The same key feeds both the tooltip and the accessible name, so both always carry
            // the same text.
            Assign(weigh, ToolTip.TipProperty, Translate(services, "pos.weigh"));
            Assign(weigh, AutomationProperties.NameProperty, Translate(services, "pos.weigh"));

            // Two columns: the quantity TextBox takes the star column 0, and the weigh button sits
            // in the Auto column 1 set on it above.
            var qtyRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            qtyRow.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = new Binding("QtyText"),
                [!InputElement.IsEnabledProperty] = new Binding("QtyEditable")
            });
            qtyRow.Children.Add(weigh);

            var qtyPanel = new StackPanel { Spacing = 6d };
            qtyPanel.Children.Add(FieldLabel(services, "pos.qty"));
            qtyPanel.Children.Add(qtyRow);

            // The discount field is wired with Bind calls after construction, and the MoneyBox
            // attached flag is set on it.
            var discountBox = new TextBox { PlaceholderText = "0" };
            MoneyBox.SetOn(discountBox, true);
            discountBox.Bind(TextBox.TextProperty, new Binding("DiscountText"));
            discountBox.Bind(InputElement.IsEnabledProperty, new Binding("DiscountEditable"));

            var discountPanel = new StackPanel { Spacing = 6d };
            Grid.SetColumn(discountPanel, 2);
            discountPanel.Children.Add(FieldLabel(services, "pos.line.discount"));
            discountPanel.Children.Add(discountBox);

            // The middle 12-pixel column is an empty gap. qtyPanel keeps the default column 0 and
            // discountPanel was placed in column 2.
            var fields = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
            fields.Children.Add(qtyPanel);
            fields.Children.Add(discountPanel);
            root.Children.Add(fields);

            var notePanel = new StackPanel { Spacing = 6d };
            notePanel.Children.Add(FieldLabel(services, "pos.note"));
            // MaxLength stops typing past 200 characters in this box.
            notePanel.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = new Binding("Note"),
                MaxLength = 200
            });
            root.Children.Add(notePanel);

            var changeSerial = new Button
            {
                Classes = { "secondary", "block" },
                [!Button.CommandProperty] = new Binding("ChangeSerialCommand")
            };
            Assign(changeSerial, ContentControl.ContentProperty, Translate(services, "pos.serial.change"));

            var serialPanel = new StackPanel { Spacing = 8d };
            serialPanel.Children.Add(new TextBlock
            {
                Classes = { "caption" },
                [!TextBlock.TextProperty] = new Binding("SerialText"),
                TextWrapping = TextWrapping.Wrap
            });
            serialPanel.Children.Add(changeSerial);

            // The whole serial block, including the change button, is visible only while HasSerial
            // is true.
            root.Children.Add(new Border
            {
                Classes = { "inset" },
                Padding = new Thickness(14d, 12d, 14d, 12d),
                [!Visual.IsVisibleProperty] = new Binding("HasSerial"),
                Child = serialPanel
            });

            var unitPanel = new StackPanel
            {
                Spacing = 6d,
                [!Visual.IsVisibleProperty] = new Binding("HasUnits")
            };
            unitPanel.Children.Add(FieldLabel(services, "pos.unit"));
            // The items panel and each item control are built by Build_18 and Build_19. The item
            // factory ignores its arguments, so each built control reaches its UnitChoice through
            // the inherited DataContext.
            unitPanel.Children.Add(new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("Units"),
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel?)Build_18(services)),
                ItemTemplate = new FuncDataTemplate<UnitChoice>((_, _) => (Control?)Build_19(services))
            });
            root.Children.Add(unitPanel);

            var toggleRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,8,*"),
                [!Visual.IsVisibleProperty] = new Binding("ToggleVisible")
            };
            // Both chips run ToggleCommand and differ only in their parameter. The first passes
            // "False" and is marked "on" through the negated path "!ToggleOn". The second passes
            // "True" and is marked on ToggleOn itself, so exactly one chip carries the class. For
            // example, ToggleOn = true marks only the second chip.
            toggleRow.Children.Add(Chip("!ToggleOn", "False", "ToggleOffLabel"));
            var onChip = Chip("ToggleOn", "True", "ToggleOnLabel");
            Grid.SetColumn(onChip, 2);
            toggleRow.Children.Add(onChip);
            root.Children.Add(toggleRow);

            // Shown only while Error is a non-null, non-empty string. This keeps an empty error
            // line from taking up space in the StackPanel.
            root.Children.Add(new TextBlock
            {
                Classes = { "error" },
                [!TextBlock.TextProperty] = new Binding("Error"),
                [!Visual.IsVisibleProperty] = new Binding("Error") { Converter = StringConverters.IsNotNullOrEmpty }
            });

            var remove = new Button
            {
                Classes = { "ghost" },
                [!Button.CommandProperty] = new Binding("RemoveCommand")
            };
            // The foreground follows the BkDanger resource through an observable rather than a
            // one-time lookup, so it updates if the resource changes.
            remove.Bind(TemplatedControl.ForegroundProperty, remove.GetResourceObservable("BkDanger"));
            Assign(remove, ContentControl.ContentProperty, Translate(services, "pos.remove"));

            var save = new Button
            {
                Classes = { "primary", "lg" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(12d, 0d, 0d, 0d),
                [!Button.CommandProperty] = new Binding("SaveCommand")
            };
            EnterKey.SetDefault(save, true);
            Grid.SetColumn(save, 1);
            Assign(save, ContentControl.ContentProperty, Translate(services, "pos.save"));

            // Auto column 0 sizes to the remove button, and the save button fills the remaining
            // star column, stretched and offset by its 12-pixel left margin.
            var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            actions.Children.Add(remove);
            actions.Children.Add(save);
            root.Children.Add(actions);

            return root;
        }

        /// <summary>
        /// onPath is the binding path that decides whether the "on" class is set, parameter is the
        /// fixed CommandParameter string, and contentPath is bound to the chip's content.
        /// </summary>
        private static Button Chip(string onPath, string parameter, string contentPath)
        {
            var chip = new Button
            {
                Classes = { "chipbtn" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [!Button.CommandProperty] = new Binding("ToggleCommand"),
                CommandParameter = parameter,
                [!ContentControl.ContentProperty] = new Binding(contentPath)
            };
            chip.BindClass("on", new Binding(onPath), null!);
            return chip;
        }

        /// <summary>
        /// Builds a TextBlock with the "label" class whose text comes from Translate for the given
        /// key.
        /// </summary>
        private static TextBlock FieldLabel(IServiceProvider services, string key)
        {
            var label = new TextBlock { Classes = { "label" } };
            Assign(label, TextBlock.TextProperty, Translate(services, key));
            return label;
        }

        /// <summary>
        /// Wraps the key in T and returns whatever its ProvideValue yields for these services. That
        /// value may be a binding or a plain value, which is why callers pass it to Assign.
        /// </summary>
        private static object? Translate(IServiceProvider services, string key) => new T(key).ProvideValue(services);

        /// <summary>
        /// A binding is attached with Bind so its value can update later. Anything else, including
        /// null, is set once with SetValue.
        /// </summary>
        private static void Assign(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
