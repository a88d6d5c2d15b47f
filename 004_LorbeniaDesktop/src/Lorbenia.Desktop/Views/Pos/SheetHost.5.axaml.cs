/*
 * Builds the discount sheet's control tree in code as one vertical stack: text, two input
 * sections, an error line and a row of two buttons. Fixed captions get their text through
 * SetLocalized. Every other value is bound by property path through BindTo, so the inherited
 * DataContext must expose the named members, such as DiscountText, IsAmountVisible, Error and
 * SaveCommand.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SheetHost : UserControl
{
    /// <summary>
    /// Isi sheet diskon: judul, keterangan, input nilai diskon (format uang),
    /// keterangan tambahan opsional, input nominal opsional, pesan error, serta
    /// tombol reset dan simpan.
    /// </summary>
    private static Control BuildDiscountSheet(IServiceProvider serviceProvider)
    {
        var root = new StackPanel { Spacing = 14 };

        var title = new TextBlock();
        title.Classes.Add("h2");
        SetLocalized(title, TextBlock.TextProperty, "pos.discount.title", serviceProvider);
        root.Children.Add(title);

        var body = new TextBlock();
        body.Classes.Add("body");
        body.Classes.Add("muted");
        SetLocalized(body, TextBlock.TextProperty, "pos.discount.body", serviceProvider);
        root.Children.Add(body);

        var valuePanel = new StackPanel { Spacing = 6 };
        root.Children.Add(valuePanel);

        var valueLabel = new TextBlock();
        valueLabel.Classes.Add("label");
        SetLocalized(valueLabel, TextBlock.TextProperty, "pos.discount.amount", serviceProvider);
        valuePanel.Children.Add(valueLabel);

        var valueBox = new TextBox { PlaceholderText = "0" };
        // Only the discount box gets the MoneyBox flag; the amount box below is a plain text box.
        MoneyBox.SetOn(valueBox, true);
        BindTo(valueBox, TextBox.TextProperty, "DiscountText");
        BindTo(valueBox, InputElement.IsEnabledProperty, "IsDiscountEditable");
        valuePanel.Children.Add(valueBox);

        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        hint.Classes.Add("caption");
        BindTo(hint, TextBlock.TextProperty, "DiscountHint");
        // The hint text and its visibility are separate view-model members, so an empty hint can
        // still be shown if HasDiscountHint is true.
        BindTo(hint, Visual.IsVisibleProperty, "HasDiscountHint");
        valuePanel.Children.Add(hint);

        var amountPanel = new StackPanel { Spacing = 6 };
        // Binding visibility on the panel hides the amount label and the amount box together.
        BindTo(amountPanel, Visual.IsVisibleProperty, "IsAmountVisible");
        root.Children.Add(amountPanel);

        var amountLabel = new TextBlock();
        amountLabel.Classes.Add("label");
        BindTo(amountLabel, TextBlock.TextProperty, "AmountLabel");
        amountPanel.Children.Add(amountLabel);

        var amountBox = new TextBox { PlaceholderText = "0" };
        BindTo(amountBox, TextBox.TextProperty, "AmountText");
        amountPanel.Children.Add(amountBox);

        var error = new TextBlock();
        error.Classes.Add("error");
        BindTo(error, TextBlock.TextProperty, "Error");
        // Text and visibility both come from Error, so the line shows only when Error is neither
        // null nor empty.
        BindTo(error, Visual.IsVisibleProperty, "Error", StringConverters.IsNotNullOrEmpty);
        root.Children.Add(error);

        // With "Auto,*", reset keeps its natural width in column 0, and save stretches across the
        // remaining width after its 12-pixel left margin.
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        root.Children.Add(actions);

        var reset = new Button();
        reset.Classes.Add("ghost");
        BindTo(reset, Button.CommandProperty, "ResetCommand");
        SetLocalized(reset, ContentControl.ContentProperty, "pos.discount.reset", serviceProvider);
        actions.Children.Add(reset);

        var save = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(12, 0, 0, 0),
        };
        // Save is the only control in this sheet flagged through the EnterKey attached property.
        EnterKey.SetDefault(save, true);
        Grid.SetColumn(save, 1);
        save.Classes.Add("primary");
        save.Classes.Add("lg");
        BindTo(save, Button.CommandProperty, "SaveCommand");
        SetLocalized(save, ContentControl.ContentProperty, "pos.save", serviceProvider);
        actions.Children.Add(save);

        return root;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
    {
        // The returned value can be either a binding or a plain value, so the branch below picks
        // Bind or SetValue to match.
        var value = new T(key).ProvideValue(serviceProvider);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// No source is given, so the path resolves against the target's DataContext; the converter is
    /// applied only when one is passed.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter? converter = null) =>
        target.Bind(property, new Binding(path) { Converter = converter });
}
