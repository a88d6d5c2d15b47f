/*
 * Builds the visual tree for one variant sub-row of the product form: a bordered grid whose first
 * column holds an AutoGrid of bound text boxes and whose third column holds a remove button.
 * AddSubRowField creates each text box, binds its text to a path on the row's data context and
 * sets its placeholder through ApplyTranslated. The button's tooltip and automation name go
 * through ApplyTranslated too. Visibility of the cost box depends on the form's IsVariant;
 * visibility of the opening box and the button depends on the row's own IsVariant.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Lorbenia.Desktop.Controls;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views;

public partial class ProductFormView : Avalonia.Controls.UserControl
{
    private partial class XamlClosure_43
    {
        /// <summary>One variant sub-row: code / name / cost / price / wholesale /
        /// opening, plus a remove button.</summary>
        public static object Build_5(IServiceProvider p)
        {
            var border = new Border();
            border.Classes.Add("subrow");
            border.Margin = new Thickness(0d, 0d, 0d, 8d);

            var grid = new Grid();
            border.Child = grid;
            var columnDefinitions = new ColumnDefinitions();
            columnDefinitions.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
            columnDefinitions.Add(new ColumnDefinition(new GridLength(8d, GridUnitType.Pixel)));
            // The 8-pixel middle column is a fixed gap, and the Auto column takes only the width
            // the remove button needs.
            columnDefinitions.Add(new ColumnDefinition(new GridLength(0d, GridUnitType.Auto)));
            grid.ColumnDefinitions = columnDefinitions;

            var fields = new AutoGrid();
            // With no column set, the field panel stays in column 0, the star column, so it takes
            // all width left after the gap and button.
            grid.Children.Add(fields);
            fields.ItemWidth = 150d;
            fields.ColumnSpacing = 10d;
            fields.RowSpacing = 8d;

            AddSubRowField(fields, "Code", "catalog.v.code", p);
            AddSubRowField(fields, "Name", "catalog.v.name", p);

            var costBox = AddSubRowField(fields, "CostText", "catalog.f.cost", p);
            MoneyBox.SetOn(costBox, true);
            // This binding reads IsVariant from the enclosing UserControl's data context, not from
            // the row, so every row's cost box follows the same form-level flag.
            costBox.Bind(Visual.IsVisibleProperty, new Binding("DataContext.IsVariant")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });

            var priceBox = AddSubRowField(fields, "PriceText", "catalog.f.price", p);
            MoneyBox.SetOn(priceBox, true);

            var wholesaleBox = AddSubRowField(fields, "WholesaleText", "catalog.f.wholesale", p);
            MoneyBox.SetOn(wholesaleBox, true);

            var openingBox = AddSubRowField(fields, "OpeningText", "catalog.f.opening", p);
            // Unlike the cost box, this binds to the row's own IsVariant, negated, so the box
            // shows only when that row's flag is false.
            openingBox.Bind(Visual.IsVisibleProperty, new Binding("!IsVariant"));

            var removeButton = new Button();
            grid.Children.Add(removeButton);
            Grid.SetColumn(removeButton, 2);
            removeButton.Classes.Add("ghost");
            removeButton.Classes.Add("icon");
            removeButton.VerticalAlignment = VerticalAlignment.Top;
            removeButton.Bind(Visual.IsVisibleProperty, new Binding("!IsVariant"));
            // The command lives on the form's data context, reached through the ancestor
            // UserControl, because the row's data context is the variant itself.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveVariantCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // An empty binding passes the row's own data context as the parameter, so the shared
            // command knows which variant to remove.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            ApplyTranslated(removeButton, ToolTip.TipProperty, "catalog.remove", p);
            ApplyTranslated(removeButton, AutomationProperties.NameProperty, "catalog.remove", p);

            var pathIcon = new PathIcon();
            removeButton.Content = pathIcon;
            // A resource observable keeps the icon data in step if the "Icon.TrashBin" lookup
            // changes after the row is built.
            pathIcon.Bind(PathIcon.DataProperty, pathIcon.GetResourceObservable("Icon.TrashBin"));
            pathIcon.Width = 14d;
            pathIcon.Height = 14d;

            return border;
        }

        private static TextBox AddSubRowField(Panel panel, string path, string placeholderKey, IServiceProvider p)
        {
            var textBox = new TextBox();
            panel.Children.Add(textBox);
            textBox.Bind(TextBox.TextProperty, new Binding(path));
            ApplyTranslated(textBox, TextBox.PlaceholderTextProperty, placeholderKey, p);
            return textBox;
        }

        private static void ApplyTranslated(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider p)
        {
            object value = new T(key).ProvideValue(p);
            // A binding result is bound so the property follows its updates. Any other result is
            // set once as a fixed value.
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
