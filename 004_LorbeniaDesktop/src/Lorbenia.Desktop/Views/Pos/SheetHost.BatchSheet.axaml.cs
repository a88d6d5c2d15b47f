/*
 * Builds the point-of-sale sheet for choosing a batch, entering quantity and dose, and adding the
 * result to the cart, using a control tree assembled in code rather than markup.
 * BatchSheetLayout.Build creates every control and binds it by property name to whatever data
 * context the returned control inherits. Localized captions come from T markup extensions resolved
 * against the supplied service provider, and Apply either binds or sets each result.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SheetHost : UserControl
{
    public SheetHost() => InitializeComponent();

    /// <summary>
    /// AvaloniaXamlLoader loads the markup compiled for this class into this instance.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private static partial class BatchSheetLayout
    {
        /// <summary>
        /// Nothing here sets a data context, so every binding path such as Title or AddCommand
        /// resolves only once the returned panel sits under a context exposing those names.
        /// </summary>
        public static Control Build(IServiceProvider services)
        {
            var root = new StackPanel { Spacing = 14 };

            var title = new TextBlock
            {
                Margin = new Thickness(0, 0, 40, 0),
                TextWrapping = TextWrapping.Wrap
            };
            title.Classes.Add("h2");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            root.Children.Add(title);

            var pickLabel = new TextBlock();
            pickLabel.Classes.Add("label");
            // ProvideValue may return either a binding or a plain value, so Apply is used instead
            // of SetValue to handle both.
            Apply(pickLabel, TextBlock.TextProperty, new T("pos.batch.pick").ProvideValue(services));
            root.Children.Add(pickLabel);

            var batches = new ListBox
            {
                MaxHeight = 260,
                ItemTemplate = new FuncDataTemplate<BatchChoice>((_, _) => BuildBatchRow(services))
            };
            batches.Classes.Add("rows");
            batches.Bind(ItemsControl.ItemsSourceProperty, new Binding("Batches"));
            // ListBox selection binds two-way by default, so clicking a row writes the choice back
            // to SelectedBatch.
            batches.Bind(ListBox.SelectedItemProperty, new Binding("SelectedBatch"));
            root.Children.Add(batches);

            // Quantity gets a fixed 140-pixel column (column 0 by default), then a 12-pixel gap,
            // and dose fills the remaining width.
            var inputs = new Grid { ColumnDefinitions = new ColumnDefinitions("140,12,*") };

            var quantityPanel = new StackPanel { Spacing = 6 };
            var quantityLabel = new TextBlock();
            quantityLabel.Classes.Add("label");
            Apply(quantityLabel, TextBlock.TextProperty, new T("pos.qty").ProvideValue(services));
            quantityPanel.Children.Add(quantityLabel);
            var quantityBox = new TextBox();
            // TextBox text binds two-way by default, so typed input flows back to Quantity.
            quantityBox.Bind(TextBox.TextProperty, new Binding("Quantity"));
            quantityPanel.Children.Add(quantityBox);
            inputs.Children.Add(quantityPanel);

            var dosePanel = new StackPanel { Spacing = 6 };
            Grid.SetColumn(dosePanel, 2);
            var doseLabel = new TextBlock();
            doseLabel.Classes.Add("label");
            Apply(doseLabel, TextBlock.TextProperty, new T("pos.dose").ProvideValue(services));
            dosePanel.Children.Add(doseLabel);
            var doseBox = new TextBox();
            doseBox.Bind(TextBox.TextProperty, new Binding("Dose"));
            Apply(doseBox, TextBox.PlaceholderTextProperty, new T("pos.dose.hint").ProvideValue(services));
            dosePanel.Children.Add(doseBox);
            inputs.Children.Add(dosePanel);

            root.Children.Add(inputs);

            var hints = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => BuildHintPanel(services) as Panel),
                ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildHintItem(services))
            };
            hints.Bind(ItemsControl.ItemsSourceProperty, new Binding("Hints"));
            root.Children.Add(hints);

            var error = new TextBlock();
            error.Classes.Add("error");
            error.Bind(TextBlock.TextProperty, new Binding("Error"));
            // The message shows only when Error is non-empty; null or "" hides the block so it
            // takes no space.
            error.Bind(Visual.IsVisibleProperty, new Binding("Error") { Converter = StringConverters.IsNotNullOrEmpty });
            root.Children.Add(error);

            var add = new Button();
            EnterKey.SetDefault(add, true);
            add.Classes.Add("primary");
            add.Classes.Add("lg");
            add.Classes.Add("block");
            add.Bind(Button.CommandProperty, new Binding("AddCommand"));
            Apply(add, ContentControl.ContentProperty, new T("pos.add.cart").ProvideValue(services));
            root.Children.Add(add);

            return root;
        }

        private static void Apply(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            // A binding is attached so the value can change later; anything else, including null,
            // becomes a fixed local value.
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
