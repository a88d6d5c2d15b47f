/*
 * Builds Avalonia controls in code whose content comes from bindings to the data context they end
 * up in. Two factories show DisplayName, one at the default size and one at size 13.
 * CreateLabelRow assembles a four-column row for one label item: name and barcode, price, an
 * EAN-13 warning chip and an editable copy count. The binding paths are plain strings, so a
 * property renamed on the bound item is not caught at compile time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lorbenia.Driver.Views
{
        public partial class LabelsView : UserControl
        {
                private static Control CreateDisplayNameText()
                {
                        var text = new TextBlock();
                        text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                        return text;
                }

                /// <summary>
                /// Same as CreateDisplayNameText apart from the fixed 13 font size, so a change to
                /// the binding path belongs in both.
                /// </summary>
                private static Control CreateDisplayNameTextSmall()
                {
                        var text = new TextBlock();
                        text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                        text.FontSize = 13d;
                        return text;
                }

                private static Control CreateLabelRow()
                {
                        // The star column gets whatever width the other three leave. In a
                        // 600-pixel row where the 120-wide copy box sizes the Auto column, column
                        // 0 gets 600 - 150 - 120 - 120 = 210.
                        var grid = new Grid
                        {
                                ColumnDefinitions = new ColumnDefinitions
                                {
                                        new ColumnDefinition(new GridLength(1d, GridUnitType.Star)),
                                        new ColumnDefinition(new GridLength(150d, GridUnitType.Pixel)),
                                        new ColumnDefinition(new GridLength(120d, GridUnitType.Pixel)),
                                        new ColumnDefinition(GridLength.Auto)
                                },
                                Margin = new Thickness(0d, 4d, 0d, 4d)
                        };

                        // The panel is added without Grid.SetColumn, so it stays in column 0. Only
                        // the name trims with an ellipsis when that column is narrow; the barcode
                        // does not.
                        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                        grid.Children.Add(info);

                        var name = new TextBlock();
                        name.Classes.Add("body");
                        name.FontWeight = FontWeight.SemiBold;
                        name.Bind(TextBlock.TextProperty, new Binding("Name"));
                        name.TextTrimming = TextTrimming.CharacterEllipsis;
                        info.Children.Add(name);

                        var code = new TextBlock();
                        code.Classes.Add("caption");
                        code.Bind(TextBlock.TextProperty, new Binding("Barcode"));
                        info.Children.Add(code);

                        var price = new TextBlock();
                        grid.Children.Add(price);
                        Grid.SetColumn(price, 1);
                        price.Classes.Add("body");
                        price.VerticalAlignment = VerticalAlignment.Center;
                        price.Bind(TextBlock.TextProperty, new Binding("PriceText"));

                        var chip = new Border();
                        grid.Children.Add(chip);
                        Grid.SetColumn(chip, 2);
                        chip.Classes.Add("chip");
                        chip.Classes.Add("danger");
                        // Only the chip's visibility changes per item, following ShowEan13Warning;
                        // its text stays fixed.
                        chip.Bind(Visual.IsVisibleProperty, new Binding("ShowEan13Warning"));
                        chip.HorizontalAlignment = HorizontalAlignment.Left;
                        chip.VerticalAlignment = VerticalAlignment.Center;
                        chip.Child = new TextBlock { Text = "EAN-13" };

                        var copies = new NumericUpDown();
                        grid.Children.Add(copies);
                        // With the spinner buttons hidden, the count is changed by typing. Minimum
                        // and Maximum keep it within 0 to 999, and the "0" format shows whole
                        // numbers.
                        copies.ShowButtonSpinner = false;
                        Grid.SetColumn(copies, 3);
                        copies.Width = 120d;
                        copies.Bind(NumericUpDown.ValueProperty, new Binding("Quantity"));
                        copies.Minimum = 0m;
                        copies.Maximum = 999m;
                        copies.Increment = 1m;
                        copies.FormatString = "0";

                        return grid;
                }
        }
}
