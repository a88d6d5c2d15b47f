/*
 * Builds the gift card body of the POS sheet in code, as a vertical StackPanel of controls. Most
 * controls bind by property name to whatever DataContext the panel inherits once it is placed in
 * the tree, so the method itself holds no state. Fixed captions and placeholders come from
 * localization keys through SetLocalized. That helper resolves each key with the given service
 * provider and either binds the result or sets it directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lorbenia.Core.Domain;
using Lorbenia.Desktop.Infrastructure;
using System;

namespace Lorbenia.Desktop.Views.Pos;

/// <summary>Renders the modal Sheet on top of the POS shell.</summary>
public partial class SheetHost : UserControl
{
    /// <summary>
    /// Loads the control's XAML markup; BuildGiftCard is static and does not depend on this
    /// instance.
    /// </summary>
    public SheetHost() => InitializeComponent();

    /// <summary>Builds the gift card body of the sheet.</summary>
    internal static Control BuildGiftCard(IServiceProvider services)
    {
        var panel = new StackPanel { Spacing = 14 };

        var title = new TextBlock();
        title.Classes.Add("h2");
        // The title text comes from a key, so it may arrive as a binding rather than a plain
        // string.
        SetLocalized(title, TextBlock.TextProperty, "pos.gift.title", services);
        panel.Children.Add(title);

        // The star column gives the code box all remaining width, and the Auto column sizes itself
        // to the check button.
        var codeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var codeBox = new TextBox
        {
            HorizontalContentAlignment = HorizontalAlignment.Left,
            LetterSpacing = 0,
        };
        codeBox.Classes.Add("code");
        // These bindings name no source, so they resolve against the inherited DataContext; a
        // misspelled path leaves the control empty instead of throwing.
        codeBox.Bind(TextBox.TextProperty, new Binding("GiftCode"));
        SetLocalized(codeBox, TextBox.PlaceholderTextProperty, "pos.gift.scan", services);
        codeRow.Children.Add(codeBox);

        var checkButton = new Button { Margin = new Thickness(8, 0, 0, 0) };
        EnterKey.SetDefault(checkButton, true);
        // This puts the button in the Auto column; without it, the button would sit in column 0 on
        // top of the code box.
        Grid.SetColumn(checkButton, 1);
        checkButton.Classes.Add("secondary");
        checkButton.Bind(Button.CommandProperty, new Binding("CheckGiftCommand"));
        SetLocalized(checkButton, ContentControl.ContentProperty, "pos.gift.check", services);
        codeRow.Children.Add(checkButton);

        panel.Children.Add(codeRow);

        var amountBox = new TextBox();
        MoneyBox.SetOn(amountBox, true);
        amountBox.Bind(TextBox.TextProperty, new Binding("GiftAmount"));
        SetLocalized(amountBox, TextBox.PlaceholderTextProperty, "pos.gift.amount", services);
        panel.Children.Add(amountBox);

        var options = new ListBox();
        options.Classes.Add("choices");
        options.Classes.Add("paycards");
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding("GiftOptions"));
        options.Bind(ListBox.SelectedItemProperty, new Binding("SelectedGiftOption"));
        panel.Children.Add(options);

        var info = new TextBlock();
        info.Classes.Add("strong");
        info.Bind(TextBlock.TextProperty, new Binding("GiftInfo"));
        // The info line is shown only while GiftInfo is neither null nor empty.
        info.Bind(Visual.IsVisibleProperty, new Binding("GiftInfo") { Converter = StringConverters.IsNotNullOrEmpty });
        panel.Children.Add(info);

        var alert = new Border();
        alert.Classes.Add("alert");
        // The alert border appears only when GiftError holds text, under the same null-or-empty
        // rule.
        alert.Bind(Visual.IsVisibleProperty, new Binding("GiftError") { Converter = StringConverters.IsNotNullOrEmpty });
        var errorText = new TextBlock();
        errorText.Classes.Add("error");
        errorText.Bind(TextBlock.TextProperty, new Binding("GiftError"));
        alert.Child = errorText;
        panel.Children.Add(alert);

        var confirmButton = new Button();
        EnterKey.SetDefault(confirmButton, true);
        confirmButton.Classes.Add("primary");
        confirmButton.Classes.Add("lg");
        confirmButton.Classes.Add("block");
        confirmButton.Bind(Button.CommandProperty, new Binding("RedeemGiftCommand"));
        // The leading "!" negates IsBusy, so the button is disabled while IsBusy is true.
        confirmButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        // The button's label is read from a bound property, not from a localization key.
        confirmButton.Bind(ContentControl.ContentProperty, new Binding("RedeemLabel"));
        panel.Children.Add(confirmButton);

        return panel;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
    {
        var value = new T(key).ProvideValue(services);
        // A BindingBase result is bound, so the property keeps tracking it; any other result is
        // set once as a fixed value.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
