/*
 * Builds, in code, the Avalonia controls the dashboard uses as item templates: a KPI card, a
 * low-stock row, and two vertical panels that hold items. Each factory returns a new control tree
 * whose bindings are named paths, so they resolve against whatever item becomes its DataContext.
 * Look comes from style classes such as panel, chip and warning, which only take effect where a
 * matching style selector exists.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Lorbenia.Desktop.Controls;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class DashboardView : UserControl
{
    private partial class DashboardTemplates
    {
        /// <summary>
        /// Stacks a header (icon tile and sparkline), a caption with an info hint, the main value
        /// and a delta; each part is bound to the item's Icon, Series, Tone, Label, Hint, Value or
        /// Delta.
        /// </summary>
        public static object KpiItem(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(20.0, 20.0, 20.0, 20.0),
                Padding = new Thickness(18.0, 16.0, 18.0, 16.0)
            };
            card.Classes.Add("panel");

            var content = new StackPanel { Spacing = 8.0 };
            card.Child = content;

            // The icon tile stays in column 0 by default and the sparkline goes to column 2, so
            // the star column in between takes the spare width and pushes the sparkline to the
            // right edge.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            content.Children.Add(header);

            var iconTile = new Border();
            iconTile.Classes.Add("minitile");
            header.Children.Add(iconTile);

            var icon = new PathIcon { Width = 15.0, Height = 15.0 };
            icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
            iconTile.Child = icon;

            var spark = new Spark { Width = 64.0, Height = 26.0 };
            Grid.SetColumn(spark, 2);
            spark.Bind(Spark.ValuesProperty, new Binding("Series"));
            spark.Bind(Spark.ToneProperty, new Binding("Tone"));
            spark.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(spark);

            var labelRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4.0 };
            content.Children.Add(labelRow);

            var caption = new TextBlock();
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty, new Binding("Label"));
            caption.VerticalAlignment = VerticalAlignment.Center;
            labelRow.Children.Add(caption);

            var hint = new Border();
            hint.Classes.Add("hint");
            // Binding Hint to the automation name as well as the tooltip gives screen readers the
            // same text that appears on hover.
            hint.Bind(ToolTip.TipProperty, new Binding("Hint"));
            hint.Bind(AutomationProperties.NameProperty, new Binding("Hint"));
            labelRow.Children.Add(hint);

            // Looked up once when the card is built, not bound; with no current application, a
            // missing key or a non-Geometry resource, Data is null and the icon draws nothing.
            var hintIcon = new PathIcon
            {
                Data = Application.Current?.FindResource("Icon.CircleInfo") as Geometry
            };
            hint.Child = hintIcon;

            var value = new TextBlock();
            value.Classes.Add("statvalue");
            value.Classes.Add("trim");
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            value.TextTrimming = TextTrimming.CharacterEllipsis;
            content.Children.Add(value);

            // A ContentControl shows Delta through whatever data template matches its runtime
            // type.
            var delta = new ContentControl();
            delta.Bind(ContentControl.ContentProperty, new Binding("Delta"));
            delta.HorizontalAlignment = HorizontalAlignment.Left;
            content.Children.Add(delta);

            return card;
        }

        public static object LowStockPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority outranks style setters, yet a local value set later still replaces
            // this 10-pixel spacing.
            panel.SetValue(StackPanel.SpacingProperty, 10.0, BindingPriority.Template);
            return panel;
        }

        public static object LowStockItem(IServiceProvider serviceProvider)
        {
            // The name takes all leftover width and trims with an ellipsis, while the chip keeps
            // its natural size on the right.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var name = new TextBlock();
            name.Classes.Add("body");
            name.Classes.Add("trim");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(name);

            var chip = new Border();
            Grid.SetColumn(chip, 1);
            chip.Classes.Add("chip");
            chip.Classes.Add("warning");
            // The chip always has warning; danger is added only while Out is true, so an
            // out-of-stock row carries both classes.
            chip.BindClass("danger", new Binding("Out"), null);
            chip.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);
            row.Children.Add(chip);

            var stock = new TextBlock();
            stock.Bind(TextBlock.TextProperty, new Binding("Badge"));
            chip.Child = stock;

            return row;
        }

        public static object ActivityPanel(IServiceProvider serviceProvider)
        {
            // Same 10-pixel template-priority spacing as the low-stock panel.
            var panel = new StackPanel();
            panel.SetValue(StackPanel.SpacingProperty, 10.0, BindingPriority.Template);
            return panel;
        }
    }
}
