/*
 * Builds one barcode row of the product form: a bordered grid holding a scan field, unit and
 * variant combo boxes, and an icon remove button. Per-row values (Barcode, Unit, Variant) bind to
 * the row's own data context. Option lists, the variant visibility flag and the remove command are
 * reached through ViewModelBinding on the enclosing UserControl's DataContext. ApplyMarkupValue
 * accepts markup-extension results that may be either bindings or plain values.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Lorbenia.Desktop.Controls;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views;

public partial class ProductFormView : UserControl
{
    private partial class XamlClosure_43
    {
        public static object Build_4(global::System.IServiceProvider serviceProvider)
        {
            var row = new Border
            {
                Margin = new Thickness(0, 0, 0, 8)
            };
            row.Classes.Add("subrow");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,8,*,8,*,8,Auto")
            };
            row.Child = grid;

            var barcodeField = new ScanField();
            grid.Children.Add(barcodeField);
            barcodeField.Bind(ScanField.TextProperty, new ReflectionBinding("Barcode") { Mode = BindingMode.TwoWay });

            var unitBox = new ComboBox();
            grid.Children.Add(unitBox);
            Grid.SetColumn(unitBox, 2);
            unitBox.Bind(ItemsControl.ItemsSourceProperty, ViewModelBinding("UnitOptions"));
            // Unit receives each option's Value property, not the option object itself.
            unitBox.SelectedValueBinding = new ReflectionBinding("Value");
            unitBox.Bind(SelectingItemsControl.SelectedValueProperty, new ReflectionBinding("Unit"));
            unitBox.HorizontalAlignment = HorizontalAlignment.Stretch;

            var variantBox = new ComboBox();
            grid.Children.Add(variantBox);
            Grid.SetColumn(variantBox, 4);
            variantBox.Bind(ItemsControl.ItemsSourceProperty, ViewModelBinding("VariantOptions"));
            variantBox.SelectedValueBinding = new ReflectionBinding("Value");
            variantBox.Bind(SelectingItemsControl.SelectedValueProperty, new ReflectionBinding("Variant"));
            variantBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The variant box shows only while the view model's Features.Variants is true.
            variantBox.Bind(Visual.IsVisibleProperty, ViewModelBinding("Features.Variants"));

            var removeButton = new Button();
            grid.Children.Add(removeButton);
            Grid.SetColumn(removeButton, 6);
            removeButton.Classes.Add("ghost");
            removeButton.Classes.Add("icon");
            removeButton.Bind(Button.CommandProperty, ViewModelBinding("RemoveBarcodeCommand"));
            // "." passes the row's own data item, so the shared command can tell which barcode
            // entry to remove.
            removeButton.Bind(Button.CommandParameterProperty, new ReflectionBinding("."));
            ApplyMarkupValue(removeButton, ToolTip.TipProperty, new T("catalog.remove").ProvideValue(serviceProvider));
            ApplyMarkupValue(removeButton, AutomationProperties.NameProperty, new T("catalog.remove").ProvideValue(serviceProvider));

            var icon = new PathIcon();
            removeButton.Content = icon;
            ApplyMarkupValue(icon, PathIcon.DataProperty, new StaticResourceExtension("Icon.TrashBin").ProvideValue(serviceProvider));
            icon.Width = 14;
            icon.Height = 14;

            return row;
        }

        private static ReflectionBinding ViewModelBinding(string path)
        {
            // "UnitOptions" becomes "DataContext.UnitOptions", resolved on the nearest UserControl
            // ancestor. The row's own data context is skipped because it holds a single barcode
            // entry.
            return new ReflectionBinding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }

        private static void ApplyMarkupValue(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            // A binding is attached so the value keeps updating; any other value is set once.
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
