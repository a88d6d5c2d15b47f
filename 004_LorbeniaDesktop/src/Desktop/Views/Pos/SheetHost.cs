/*
 * Builds the point-of-sale payment sheet in code as a tree of Avalonia controls. Every control
 * gets its data through bindings to property and command names on whatever DataContext the tree
 * inherits. Each section appears or hides through its own boolean binding, so one tree covers
 * cash, gift card, voucher, split, approval and QR flows. Static helpers build the repeated
 * labels, code boxes and row buttons. Every user-facing string goes through Localize, which either
 * binds a live value or sets a fixed one.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SheetHost : UserControl
{
    /// <summary>
    /// Loads the markup-defined part of the control; the payment sheet below is built separately by
    /// the static builder.
    /// </summary>
    public SheetHost() => InitializeComponent();

    /// <summary>
    /// Returns a new control tree for one payment sheet each time it is called. It holds no
    /// references to a view model; all links are binding paths resolved at runtime, so a misspelled
    /// path leaves a value unset instead of failing at build time.
    /// </summary>
    private static Control BuildPaymentSheet(IServiceProvider services)
    {
        // Row 0 takes all remaining height for the scrollable body, and row 1 sizes to the confirm
        // button, which stays pinned below the scrolling content.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 12,
        };

        var body = new StackPanel { Spacing = 16 };
        // Only the body scrolls; the confirm button is added to the root grid, not to this panel.
        root.Children.Add(new ScrollViewer { Content = body });

        // Amount due
        var totalValue = new TextBlock { Classes = { "display" } };
        totalValue.Bind(TextBlock.TextProperty, new Binding("TotalText"));
        body.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children = { Label("pos.pay.total", services), totalValue },
        });

        // Payment methods
        var methods = new ListBox { Classes = { "choices", "paycards" } };
        // SelectedItem binds two-way by default, so picking a card writes SelectedMethod back. The
        // visibility flags below (IsGiftCard, IsCash and so on) presumably follow that choice on
        // the view-model side.
        methods.Bind(ItemsControl.ItemsSourceProperty, new Binding("PaymentMethods"));
        methods.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedMethod"));
        body.Children.Add(methods);

        // Gift card
        var giftPanel = new StackPanel { Spacing = 8 };
        giftPanel.Bind(Visual.IsVisibleProperty, new Binding("IsGiftCard"));
        giftPanel.Children.Add(Label("pos.gift.code", services));
        var giftRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // CodeBox stays in column 0 ("*") and RowButton places itself in column 1 ("Auto"), so the
        // button keeps its natural width beside a stretching input.
        giftRow.Children.Add(CodeBox("GiftCardCode", "pos.gift.scan", services));
        giftRow.Children.Add(RowButton("CheckGiftCardCommand", "pos.gift.check", services));
        giftPanel.Children.Add(giftRow);
        var giftInfo = new TextBlock { Classes = { "body" } };
        giftInfo.Bind(TextBlock.TextProperty, new Binding("GiftCardInfo"));
        // The info line collapses whenever GiftCardInfo is null or "", so an empty message takes
        // no vertical space.
        giftInfo.Bind(Visual.IsVisibleProperty, new Binding("GiftCardInfo") { Converter = StringConverters.IsNotNullOrEmpty });
        giftPanel.Children.Add(giftInfo);
        body.Children.Add(giftPanel);

        // Voucher
        var voucherPanel = new StackPanel { Spacing = 8 };
        voucherPanel.Bind(Visual.IsVisibleProperty, new Binding("CanUseVoucher"));
        voucherPanel.Children.Add(Label("pos.voucher.title", services));
        var voucherRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        voucherRow.Children.Add(CodeBox("VoucherCode", "pos.voucher.code", services));
        voucherRow.Children.Add(RowButton("ApplyVoucherCommand", "pos.voucher.apply", services));
        var removeVoucher = new Button
        {
            Classes = { "ghost" },
            Margin = new Thickness(4, 0, 0, 0),
        };
        // The voucher row has three columns: the code box in column 0, the apply button in column
        // 1, and this remove button in column 2.
        Grid.SetColumn(removeVoucher, 2);
        removeVoucher.Bind(Button.CommandProperty, new Binding("RemoveVoucherCommand"));
        // Remove is only offered once a voucher is applied; otherwise column 2 is empty and the
        // Auto column shrinks to zero width.
        removeVoucher.Bind(Visual.IsVisibleProperty, new Binding("HasVoucher"));
        Localize(removeVoucher, ContentControl.ContentProperty, "pos.voucher.remove", services);
        voucherRow.Children.Add(removeVoucher);
        voucherPanel.Children.Add(voucherRow);
        var voucherInfo = new TextBlock { Classes = { "body" } };
        voucherInfo.Bind(TextBlock.TextProperty, new Binding("VoucherInfo"));
        voucherInfo.Bind(Visual.IsVisibleProperty, new Binding("HasVoucherInfo"));
        voucherPanel.Children.Add(voucherInfo);
        body.Children.Add(voucherPanel);

        // Cash
        var cashPanel = new StackPanel { Spacing = 10 };
        cashPanel.Bind(Visual.IsVisibleProperty, new Binding("IsCash"));
        cashPanel.Children.Add(Label("pos.pay.cash", services));
        var cashBox = new TextBox
        {
            Classes = { "code" },
            HorizontalContentAlignment = HorizontalAlignment.Left,
            LetterSpacing = 0,
        };
        MoneyBox.SetOn(cashBox, true);
        cashBox.Bind(TextBox.TextProperty, new Binding("CashReceived"));
        // An empty cash field shows the total due as its placeholder text.
        cashBox.Bind(TextBox.PlaceholderTextProperty, new Binding("TotalText"));
        cashPanel.Children.Add(cashBox);
        var quickCash = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildQuickCashPanel(services)),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildQuickCashItem(services)),
        };
        quickCash.Bind(ItemsControl.ItemsSourceProperty, new Binding("QuickCashAmounts"));
        cashPanel.Children.Add(quickCash);
        body.Children.Add(cashPanel);

        // Split payment
        var splitPanel = new StackPanel { Spacing = 10 };
        splitPanel.Children.Add(Label("pos.pay.split", services));
        var tenders = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<Tender>((_, _) => BuildTenderItem(services)),
        };
        tenders.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tenders"));
        splitPanel.Children.Add(tenders);
        var tenderRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var tenderBox = new TextBox();
        MoneyBox.SetOn(tenderBox, true);
        tenderBox.Bind(TextBox.TextProperty, new Binding("TenderAmount"));
        // The placeholder shows what is still unpaid, so an empty entry hints at the amount that
        // would settle the balance.
        tenderBox.Bind(TextBox.PlaceholderTextProperty, new Binding("RemainingText"));
        tenderRow.Children.Add(tenderBox);
        tenderRow.Children.Add(RowButton("AddTenderCommand", "pos.pay.add", services));
        splitPanel.Children.Add(tenderRow);
        var splitCard = new Border
        {
            Classes = { "glass" },
            Padding = new Thickness(14),
            Child = splitPanel,
        };
        splitCard.Bind(Visual.IsVisibleProperty, new Binding("IsSplitPayment"));
        body.Children.Add(splitCard);

        // Change
        var changeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var changeLabel = new TextBlock { Classes = { "h3" } };
        Localize(changeLabel, TextBlock.TextProperty, "receipt.change", services);
        changeRow.Children.Add(changeLabel);
        var changeValue = new TextBlock { Classes = { "h2" } };
        Grid.SetColumn(changeValue, 1);
        // Binding to the resource observable, not a one-off lookup, makes the colour follow later
        // changes to the BkSuccess resource, such as a theme switch.
        changeValue.Bind(TextBlock.ForegroundProperty, changeValue.GetResourceObservable("BkSuccess"));
        changeValue.Bind(TextBlock.TextProperty, new Binding("ChangeText"));
        changeRow.Children.Add(changeValue);
        body.Children.Add(changeRow);

        // Supervisor PIN
        var pinPanel = new StackPanel { Spacing = 6 };
        pinPanel.Bind(Visual.IsVisibleProperty, new Binding("RequiresApproval"));
        pinPanel.Children.Add(Label("pos.pay.pin", services));
        // PasswordChar masks each typed digit while the real text still flows two-way into
        // ApprovalPin.
        var pinBox = new TextBox { PasswordChar = '●' };
        pinBox.Bind(TextBox.TextProperty, new Binding("ApprovalPin"));
        pinPanel.Children.Add(pinBox);
        body.Children.Add(pinPanel);

        // Error
        var errorText = new TextBlock { Classes = { "error" } };
        errorText.Bind(TextBlock.TextProperty, new Binding("Error"));
        var errorBox = new Border { Classes = { "alert" }, Child = errorText };
        // The alert border is hidden whenever Error is null or empty, so clearing Error removes
        // the whole box, not just the text.
        errorBox.Bind(Visual.IsVisibleProperty, new Binding("Error") { Converter = StringConverters.IsNotNullOrEmpty });
        body.Children.Add(errorBox);

        // Remote approval
        var phoneIcon = new PathIcon
        {
            Data = Application.Current?.FindResource("Icon.Smartphone") as Geometry,
            Width = 16,
            Height = 16,
        };
        var remoteText = new TextBlock();
        Localize(remoteText, TextBlock.TextProperty, "pos.approval.remote", services);
        var remoteButton = new Button
        {
            Classes = { "secondary", "lg", "block" },
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { phoneIcon, remoteText },
            },
        };
        remoteButton.Bind(Button.CommandProperty, new Binding("RequestRemoteApprovalCommand"));
        remoteButton.Bind(Visual.IsVisibleProperty, new Binding("RequiresApproval"));
        // In an Avalonia binding path a leading "!" negates the boolean, so the button is disabled
        // while IsAwaitingApproval is true and re-enabled when it clears.
        remoteButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsAwaitingApproval"));
        body.Children.Add(remoteButton);

        var waitingText = new TextBlock
        {
            Classes = { "body" },
            TextAlignment = TextAlignment.Center,
        };
        Localize(waitingText, TextBlock.TextProperty, "pos.approval.waiting", services);
        var waitingBox = new Border
        {
            Classes = { "inset" },
            Padding = new Thickness(14, 12, 14, 12),
            Child = waitingText,
        };
        // The waiting notice uses the same flag that disables the remote-approval button, so the
        // two always change state together.
        waitingBox.Bind(Visual.IsVisibleProperty, new Binding("IsAwaitingApproval"));
        body.Children.Add(waitingBox);

        // QR payment
        var qrImage = new Image { Width = 220, Height = 220 };
        qrImage.Bind(Image.SourceProperty, new Binding("QrisImage"));
        var qrStatus = new TextBlock
        {
            Classes = { "strong" },
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        qrStatus.Bind(TextBlock.TextProperty, new Binding("QrisStatus"));
        var cancelQr = new Button
        {
            Classes = { "ghost" },
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        cancelQr.Bind(Button.CommandProperty, new Binding("CancelQrisCommand"));
        Localize(cancelQr, ContentControl.ContentProperty, "pos.qris.cancel", services);
        var qrCard = new Border
        {
            Classes = { "qrcard" },
            Child = new StackPanel
            {
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new Border
                    {
                        // The QR image sits on a fixed white backing with padding, independent of
                        // the current theme's background.
                        Background = new ImmutableSolidColorBrush(Colors.White),
                        CornerRadius = new CornerRadius(16),
                        Padding = new Thickness(14),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = qrImage,
                    },
                    qrStatus,
                    cancelQr,
                },
            },
        };
        qrCard.Bind(Visual.IsVisibleProperty, new Binding("ShowQris"));
        body.Children.Add(qrCard);

        // Confirm
        var confirm = new Button
        {
            Classes = { "primary", "lg", "block" },
            Height = 60,
            FontSize = 17,
        };
        EnterKey.SetDefault(confirm, true);
        Grid.SetRow(confirm, 1);
        confirm.Bind(Button.CommandProperty, new Binding("ConfirmCommand"));
        confirm.Bind(InputElement.IsEnabledProperty, new Binding("CanConfirm"));
        // The confirm button hides while the QR card shows; during a QR payment the only action on
        // the sheet is CancelQrisCommand.
        confirm.Bind(Visual.IsVisibleProperty, new Binding("!ShowQris"));
        Localize(confirm, ContentControl.ContentProperty, "pos.pay.confirm", services);
        root.Children.Add(confirm);

        return root;
    }

    /// <summary>
    /// Creates a TextBlock styled with the "label" class whose text comes from the localized key.
    /// </summary>
    private static TextBlock Label(string key, IServiceProvider services)
    {
        var label = new TextBlock { Classes = { "label" } };
        Localize(label, TextBlock.TextProperty, key, services);
        return label;
    }

    /// <summary>
    /// Builds a left-aligned input with the "code" class. Its Text binds to textPath, which is
    /// two-way by default for TextBox, and its placeholder is the localized key.
    /// </summary>
    private static TextBox CodeBox(string textPath, string placeholderKey, IServiceProvider services)
    {
        var box = new TextBox
        {
            Classes = { "code" },
            HorizontalContentAlignment = HorizontalAlignment.Left,
            LetterSpacing = 0,
        };
        box.Bind(TextBox.TextProperty, new Binding(textPath));
        Localize(box, TextBox.PlaceholderTextProperty, placeholderKey, services);
        return box;
    }

    /// <summary>
    /// Builds the secondary-style action button that goes beside a CodeBox or amount box. It sets
    /// itself to grid column 1, which every calling row defines as Auto, and marks itself through
    /// EnterKey's Default and Scoped attached values.
    /// </summary>
    private static Button RowButton(string commandPath, string key, IServiceProvider services)
    {
        var button = new Button
        {
            Classes = { "secondary" },
            Margin = new Thickness(8, 0, 0, 0),
        };
        EnterKey.SetDefault(button, true);
        EnterKey.SetScoped(button, true);
        Grid.SetColumn(button, 1);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        Localize(button, ContentControl.ContentProperty, key, services);
        return button;
    }

    /// <summary>
    /// Builds a T from the key and calls ProvideValue with the given services. If the result is a
    /// binding, the property tracks it; otherwise the result is written once as a fixed value.
    /// </summary>
    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
    {
        var value = new T(key).ProvideValue(services);
        // A plain SetValue on a BindingBase would store the binding object itself as the property
        // value, so bindings must go through Bind.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
