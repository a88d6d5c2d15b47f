/*
 * Builds, in code, the editor card for one label entry shown inside a list. The card is a rounded
 * inset border holding a heading row with a delete button, a row of four position and size boxes,
 * a row for font size, alignment and text, and a format selector. Build_8 assembles the tree using
 * small helpers. Field stacks a caption over an editor in a grid column, Caption makes literal or
 * localized captions, and NumberBox makes bound decimal editors. ParentBinding reaches the
 * DataContext of the enclosing ItemsControl for the command and the choice lists. Bindings without
 * a source resolve against the item's own DataContext.
 */
namespace Lorbenia.Driver.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Lorbenia.Driver.ViewModels;

    public partial class LabelsView : UserControl
    {
        private partial class XamlClosure_5
        {
            /// <summary>
            /// Returns the Border as the root. The two choice lists get their per-item visuals from
            /// Build_9 and Build_10, which receive the same provider.
            /// </summary>
            public static object Build_8(IServiceProvider provider)
            {
                var border = new Border
                {
                    CornerRadius = new CornerRadius(14, 14, 14, 14),
                    Padding = new Thickness(14, 14, 14, 14)
                };
                // The background follows the "BkInset" resource through an observable, so the card
                // picks up a new value if that resource changes.
                border.Bind(Border.BackgroundProperty, border.GetResourceObservable("BkInset"));

                var body = new StackPanel { Spacing = 10 };
                border.Child = body;

                // Heading with the delete button
                var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                body.Children.Add(headerGrid);

                var header = new TextBlock { FontSize = 14 };
                header.Classes.Add("h3");
                header.Bind(TextBlock.TextProperty, new Binding("Header"));
                header.VerticalAlignment = VerticalAlignment.Center;
                headerGrid.Children.Add(header);

                var removeButton = new Button();
                headerGrid.Children.Add(removeButton);
                Grid.SetColumn(removeButton, 1);
                removeButton.Classes.Add("ghost");
                removeButton.Classes.Add("icon");
                // The command comes from the parent list's DataContext under "Element". The
                // parameter is an empty-path Binding, which yields the item's own DataContext, so
                // the handler receives the entry to act on.
                removeButton.Bind(Button.CommandProperty, ParentBinding("Element"));
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                var removeIcon = new PathIcon();
                removeButton.Content = removeIcon;
                removeIcon.Bind(PathIcon.DataProperty, removeIcon.GetResourceObservable("Icon.TrashBin"));
                removeIcon.Width = 14;
                removeIcon.Height = 14;

                // Position and size
                var boundsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*,8,*") };
                body.Children.Add(boundsGrid);
                // Columns 1, 3 and 5 are fixed 8-pixel gaps, so the fields go in the star columns
                // 0, 2, 4 and 6. X and Y may be 0, while Width and Height start at 1. All four use
                // 0.5 steps up to 300.
                boundsGrid.Children.Add(Field(0, Caption("X mm"), NumberBox("X", 0m, 300m, 0.5m)));
                boundsGrid.Children.Add(Field(2, Caption("Y mm"), NumberBox("Y", 0m, 300m, 0.5m)));
                boundsGrid.Children.Add(Field(4, Caption(provider, "driver.label.w"), NumberBox("Width", 1m, 300m, 0.5m)));
                boundsGrid.Children.Add(Field(6, Caption(provider, "driver.label.h"), NumberBox("Height", 1m, 300m, 0.5m)));

                // Font size, alignment and text
                var textGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*") };
                body.Children.Add(textGrid);
                // The whole row, including size, alignment and text, is hidden unless IsFixedPaper
                // is true.
                textGrid.Bind(Visual.IsVisibleProperty, new Binding("IsFixedPaper"));

                // The size editor binds to "Value", within the range 1 to 20 and with a step of
                // 0.2.
                textGrid.Children.Add(Field(0, Caption(provider, "driver.label.size"), NumberBox("Value", 1m, 20m, 0.2m)));

                var alignBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
                // SelectedValueBinding reads Id from each Choice, so Align receives and supplies
                // the Id rather than the Choice object.
                alignBox.SelectedValueBinding = new Binding("Id");
                alignBox.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("Align"));
                alignBox.Bind(ItemsControl.ItemsSourceProperty, ParentBinding("Aligns"));
                alignBox.ItemTemplate = new FuncDataTemplate<Choice>((_, _) => (Control)Build_9(provider));
                textGrid.Children.Add(Field(2, Caption(provider, "driver.label.align"), alignBox));

                var textBox = new TextBox();
                textBox.Bind(TextBox.TextProperty, new Binding("Text"));
                textBox.MaxLength = 80;
                var textField = Field(4, Caption(provider, "driver.el.text"), textBox);
                // The text field also needs IsElement to be true. When it is hidden, its column
                // stays empty instead of the other fields widening.
                textField.Bind(Visual.IsVisibleProperty, new Binding("IsElement"));
                textGrid.Children.Add(textField);

                // Code format
                var formatList = new ListBox();
                formatList.Classes.Add("segmented");
                formatList.SelectedValueBinding = new Binding("Id");
                formatList.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("Format"));
                formatList.Bind(ItemsControl.ItemsSourceProperty, ParentBinding("Formats"));
                formatList.ItemTemplate = new FuncDataTemplate<Choice>((_, _) => (Control)Build_10(provider));

                var formatPanel = new StackPanel { Spacing = 2 };
                // The format caption and list appear only when IsCustom is true.
                formatPanel.Bind(Visual.IsVisibleProperty, new Binding("IsCustom"));
                formatPanel.Children.Add(Caption(provider, "driver.label.format"));
                formatPanel.Children.Add(formatList);
                body.Children.Add(formatPanel);

                return border;
            }

            private static Binding ParentBinding(string path)
            {
                // The "DataContext." prefix evaluates the path on the data context of the nearest
                // ItemsControl ancestor rather than on the card's own item.
                return new Binding("DataContext." + path)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                };
            }

            private static StackPanel Field(int column, Control caption, Control editor)
            {
                var field = new StackPanel { Spacing = 2 };
                // Column 0 is already the default value of the attached property, so it is only
                // set for the other columns.
                if (column != 0)
                    Grid.SetColumn(field, column);
                field.Children.Add(caption);
                field.Children.Add(editor);
                return field;
            }

            private static TextBlock Caption(string text)
            {
                var caption = new TextBlock();
                caption.Classes.Add("caption");
                caption.Text = text;
                return caption;
            }

            private static TextBlock Caption(IServiceProvider provider, string key)
            {
                var caption = new TextBlock();
                caption.Classes.Add("caption");
                // The T extension may return a binding, which keeps the caption live. Otherwise
                // the text is the returned string, or its ToString, or null.
                var value = new global::Lorbenia.Driver.T(key).ProvideValue(provider);
                if (value is BindingBase binding)
                    caption.Bind(TextBlock.TextProperty, binding);
                else
                    caption.Text = value as string ?? value?.ToString();
                return caption;
            }

            private static NumericUpDown NumberBox(string path, decimal minimum, decimal maximum, decimal increment)
            {
                var box = new NumericUpDown { ShowButtonSpinner = false };
                box.Bind(NumericUpDown.ValueProperty, new Binding(path));
                box.Minimum = minimum;
                box.Maximum = maximum;
                box.Increment = increment;
                // "0.#" shows at most one decimal, so 12.5 displays as "12.5" and 12 as "12".
                // Steps of 0.2 and 0.5 from whole starts stay within one decimal.
                box.FormatString = "0.#";
                return box;
            }
        }
    }
}
