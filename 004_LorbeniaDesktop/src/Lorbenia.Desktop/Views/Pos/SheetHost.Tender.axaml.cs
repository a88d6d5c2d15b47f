/*
 * Builds, in code, the templates used by the tender sheet's item lists: a wrapping panel of preset
 * chips, and a grid row for each tender showing its label, amount and a remove button. Both the
 * chip buttons and the remove buttons reach their commands through the nearest ItemsControl
 * ancestor's DataContext and pass their own item as the parameter, so the item objects need no
 * commands of their own. Tooltip and accessible-name text go through ApplyText.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;
using AvaloniaThickness = Avalonia.Thickness;

namespace Lorbenia.Desktop.Views.Pos
{
    public partial class SheetHost : UserControl
    {
        private static readonly FuncTemplate<Panel?> PresetChipsPanel = new(() =>
        {
            var panel = new WrapPanel();
            // Setting the 8-pixel spacing at template priority means a local value set on the
            // panel still takes precedence.
            panel.SetValue(WrapPanel.ItemSpacingProperty, 8d, BindingPriority.Template);
            panel.SetValue(WrapPanel.LineSpacingProperty, 8d, BindingPriority.Template);
            return panel;
        });

        /// <summary>
        /// A chip shows its bound item, sends that same item to PresetCommand, and cannot take
        /// keyboard focus.
        /// </summary>
        private static readonly FuncDataTemplate<object> PresetChipTemplate = new((_, _) => new Button
        {
            Classes = { "chipbtn" },
            Focusable = false,
            [!ContentControl.ContentProperty] = new Binding(),
            [!Button.CommandProperty] = SheetCommand("PresetCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
        });

        private static readonly FuncDataTemplate<object> TenderRowTemplate = new((_, _) =>
        {
            // The star column gives the label all the leftover width, while the amount and the
            // remove button take only the width their content needs.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new AvaloniaThickness(0, 0, 0, 6),
            };

            grid.Children.Add(new TextBlock
            {
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("Label"),
            });

            var amount = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new AvaloniaThickness(12, 0, 12, 0),
                [!TextBlock.TextProperty] = new Binding("AmountText"),
            };
            Grid.SetColumn(amount, 1);
            grid.Children.Add(amount);

            var icon = new PathIcon
            {
                Width = 11,
                Height = 11,
            };
            // Binding to the resource observable, rather than reading the resource once, keeps the
            // icon geometry in step with the resource.
            icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable("Icon.Xmark"));

            var remove = new Button
            {
                Classes = { "ghost", "icon" },
                Width = 30,
                Height = 30,
                MinHeight = 30,
                [!Button.CommandProperty] = SheetCommand("RemoveTenderCommand"),
                [!Button.CommandParameterProperty] = new Binding(),
                Content = icon,
            };
            Grid.SetColumn(remove, 2);
            // One key supplies both the tooltip and the automation name.
            ApplyText(remove, ToolTip.TipProperty, "a11y.tender.remove");
            ApplyText(remove, AutomationProperties.NameProperty, "a11y.tender.remove");
            grid.Children.Add(remove);

            return grid;
        });

        // Commands live on the sheet view-model that owns the surrounding ItemsControl.
        private static Binding SheetCommand(string name) => new Binding($"DataContext.{name}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        };

        private static void ApplyText(Control target, AvaloniaProperty property, string key)
        {
            // A null service provider is passed. A result that is a BindingBase is bound to the
            // property; any other value is set directly.
            var value = new T(key).ProvideValue(null!);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
