/*
 * Builds the sales history screen in code: a 460-pixel list column on the left and a detail column
 * on the right. Every control gets its data through bindings by property name against the
 * inherited DataContext, so the list selection, receipt, action forms and flags all read and write
 * one shared object, and the view keeps no state of its own. Helpers at the bottom create labelled
 * text, buttons and inset boxes, while SetLocalized and Resource supply translated strings and
 * application resources. Visibility and enabled states come from boolean paths, some negated with
 * the binding '!' prefix.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Lorbenia.Core.Pos;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace Lorbenia.Desktop.Views;

/// <summary>
/// Penjualan: riwayat transaksi + aksi struk (ulang cetak, faktur bisnis, email pelanggan) + pembatalan.
/// </summary>
public partial class SalesView : UserControl
{
    /// <summary>
    /// The tree is built once, before any DataContext is set, so every binding below stays
    /// unresolved until the data object arrives.
    /// </summary>
    public SalesView() => InitializeComponent();

    /// <summary>
    /// Column 0 takes the list panel by default, BuildDetailPanel moves the detail panel to column
    /// 2, and column 1 stays empty as a 16-pixel gap.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("460,16,*"),
            Margin = new Thickness(24, 8, 24, 24),
        };
        root.Children.Add(BuildListPanel());
        root.Children.Add(BuildDetailPanel());
        Content = root;
    }

    private Border BuildListPanel()
    {
        var search = new TextBox { Margin = new Thickness(16, 16, 16, 10) };
        search.Classes.Add("search");
        // TextBox.Text binds two-way by default, so typing writes back to Search.
        search.Bind(TextBox.TextProperty, new Binding("Search"));
        SetLocalized(search, TextBox.PlaceholderTextProperty, "sales.search");
        var magnifier = new PathIcon
        {
            Data = Resource("Icon.Magnifier") as Geometry,
            Width = 16,
            Height = 16,
            Margin = new Thickness(16, 0, 4, 0),
        };
        // Binding Foreground to the resource observable, rather than reading BkMuted once, lets
        // the icon colour follow later changes to that resource.
        magnifier.Bind(TemplatedControl.ForegroundProperty, magnifier.GetResourceObservable("BkMuted"));
        search.InnerLeftContent = magnifier;

        var ranges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(16, 0, 16, 8) };
        // Rows of the grid built below: 0 search, 1 range pills, 2 summary, 3 the list body, which
        // takes the remaining height.
        Grid.SetRow(ranges, 1);
        // Each pill sends its lower-case range to PickRangeCommand and is marked "on" by its own
        // flag; the middle pill, for example, sends "week" and is highlighted when Week is true.
        ranges.Children.Add(RangePill("Today", "today", "sales.today"));
        ranges.Children.Add(RangePill("Week", "week", "sales.week"));
        ranges.Children.Add(RangePill("All", "all", "sales.all"));

        var summary = BoundText("Summary", "caption");
        summary.Margin = new Thickness(20, 2, 20, 8);
        Grid.SetRow(summary, 2);

        // The template ignores the item and namescope arguments and builds a fresh row control per
        // item; the row's bindings then resolve against the SaleRow it displays.
        var list = new ListBox { ItemTemplate = new FuncDataTemplate<SaleRow>((_, _) => BuildSaleRow()) };
        list.Classes.Add("rows");
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // SelectedItem binds two-way by default, so picking a row writes it to Selected, and the
        // detail panel's bindings follow from that.
        list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Selected"));

        var empty = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8,
        };
        empty.Bind(IsVisibleProperty, new Binding("Empty"));
        var emptyTitle = LocalizedText("sales.empty", "h3");
        emptyTitle.HorizontalAlignment = HorizontalAlignment.Center;
        empty.Children.Add(emptyTitle);
        var emptyHint = LocalizedText("sales.empty.hint", "caption");
        emptyHint.HorizontalAlignment = HorizontalAlignment.Center;
        empty.Children.Add(emptyHint);

        // A Panel stacks its children in the same space, so the empty-state message is drawn over
        // the list area and shows only while Empty is true.
        var body = new Panel();
        Grid.SetRow(body, 3);
        body.Children.Add(new ScrollViewer { Padding = new Thickness(8, 0, 8, 8), Content = list });
        body.Children.Add(empty);

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*") };
        grid.Children.Add(search);
        grid.Children.Add(ranges);
        grid.Children.Add(summary);
        grid.Children.Add(body);

        var panel = new Border { Padding = new Thickness(0), Child = grid };
        panel.Classes.Add("panel");
        return panel;
    }

    private Border BuildDetailPanel()
    {
        var placeholder = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 10,
        };
        // Placeholder and detail share one Panel; NoSale drives this one and HasSale drives the
        // detail grid, so the two flags decide which is seen.
        placeholder.Bind(IsVisibleProperty, new Binding("NoSale"));
        var appIcon = new Border
        {
            Background = Resource("BkGlossyPrimary") as IBrush,
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new PathIcon { Data = Resource("Icon.Receipt") as Geometry, Width = 28, Height = 28 },
        };
        appIcon.Classes.Add("appicon");
        placeholder.Children.Add(appIcon);
        var pickTitle = LocalizedText("sales.pick", "h2");
        pickTitle.HorizontalAlignment = HorizontalAlignment.Center;
        placeholder.Children.Add(pickTitle);
        var pickHint = LocalizedText("sales.pick.hint", "body", "muted");
        pickHint.HorizontalAlignment = HorizontalAlignment.Center;
        placeholder.Children.Add(pickHint);

        var detail = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,24,360"),
            Margin = new Thickness(28, 24, 28, 24),
        };
        detail.Bind(IsVisibleProperty, new Binding("HasSale"));
        Adaptive.SetStackBelow(detail, 720d);
        // Receipt (column 0) and actions (the 360-pixel column 2) each have their own
        // ScrollViewer, so a long action list scrolls without moving the receipt.
        detail.Children.Add(new ScrollViewer { Content = BuildReceipt() });
        var actions = new ScrollViewer { Content = BuildActions() };
        Grid.SetColumn(actions, 2);
        detail.Children.Add(actions);

        var content = new Panel();
        content.Children.Add(placeholder);
        content.Children.Add(detail);

        var panel = new Border { Padding = new Thickness(0), Child = content };
        Grid.SetColumn(panel, 2);
        panel.Classes.Add("panel");
        return panel;
    }

    private StackPanel BuildReceipt()
    {
        var header = new StackPanel { Spacing = 4 };
        header.Children.Add(BoundText("Date", "caption"));
        var title = BoundText("Ref", "h2");
        title.TextWrapping = TextWrapping.Wrap;
        header.Children.Add(title);
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        // Only the status chip carries the extra "accent" class; customer and cashier use the
        // plain chip style.
        chips.Children.Add(Chip("Status", "chip", "accent"));
        chips.Children.Add(Chip("Customer", "chip"));
        chips.Children.Add(Chip("Cashier", "chip"));
        header.Children.Add(chips);

        var lines = new ItemsControl { ItemTemplate = new FuncDataTemplate<DetailLine>((_, _) => BuildCartLine()) };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));

        var totals = new StackPanel { Spacing = 8 };
        // Subtotal has no visibility path and is always shown; the other rows hide when their Has*
        // flag is false, and only the discount value is coloured with the BkSuccess resource.
        totals.Children.Add(AmountRow("pos.subtotal", "Subtotal"));
        totals.Children.Add(AmountRow("pos.discount", "Discount", "HasDiscount", "BkSuccess"));
        totals.Children.Add(AmountRow("pos.tax", "Tax", "HasTax"));
        totals.Children.Add(AmountRow("pos.service", "Service", "HasService"));
        totals.Children.Add(AmountRow("pos.rounding", "Rounding", "HasRounding"));

        var totalRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        totalRow.Children.Add(LocalizedText("pos.total", "h3"));
        var totalValue = BoundText("Total", "h3", "num");
        Grid.SetColumn(totalValue, 1);
        totalRow.Children.Add(totalValue);
        totals.Children.Add(totalRow);

        // Payments are plain strings, each shown as one caption line from the same template used
        // for the settlement history.
        var payments = new ItemsControl { ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildCaptionText()) };
        payments.Bind(ItemsControl.ItemsSourceProperty, new Binding("Payments"));
        totals.Children.Add(payments);

        var note = BoundText("Note", "caption");
        note.Bind(IsVisibleProperty, new Binding("HasNote"));
        note.TextWrapping = TextWrapping.Wrap;
        totals.Children.Add(note);

        var receipt = new StackPanel { Spacing = 18 };
        receipt.Children.Add(header);
        receipt.Children.Add(lines);
        receipt.Children.Add(totals);
        return receipt;
    }

    private StackPanel BuildActions()
    {
        var actions = new StackPanel { Spacing = 12 };
        actions.Children.Add(LocalizedText("sales.actions", "section"));

        var print = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        print.Children.Add(IconButton("ReprintCommand", "Icon.Printer", "sales.reprint"));
        var invoice = IconButton("PrintInvoiceCommand", "Icon.Printer", "sales.invoice");
        Grid.SetColumn(invoice, 2);
        print.Children.Add(invoice);
        actions.Children.Add(print);

        var share = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        share.Children.Add(ShareButton("whatsapp", "WhatsApp"));
        var email = ShareButton("email", "Email");
        Grid.SetColumn(email, 2);
        share.Children.Add(email);
        actions.Children.Add(share);

        actions.Children.Add(BuildReverse());

        var error = BoundText("Error", "error");
        error.TextWrapping = TextWrapping.Wrap;
        // The converter turns Error into a boolean, so the message shows only for a non-empty
        // string; null and "" both hide it.
        error.Bind(IsVisibleProperty, new Binding("Error") { Converter = StringConverters.IsNotNullOrEmpty });
        actions.Children.Add(error);

        var cashStack = new StackPanel { Spacing = 8 };
        cashStack.Children.Add(LocalizedText("cash.source.title", "strong"));
        var sources = new ItemsControl { ItemTemplate = new FuncDataTemplate<CashSource>((_, _) => BuildPickButton()) };
        sources.Bind(ItemsControl.ItemsSourceProperty, new Binding("CashSources"));
        cashStack.Children.Add(sources);
        // Cash source choices sit in an inset box shown only while NeedsCashSource is true.
        actions.Children.Add(Inset("NeedsCashSource", cashStack));

        actions.Children.Add(BuildSettle());

        var history = new StackPanel { Spacing = 4 };
        history.Bind(IsVisibleProperty, new Binding("HasSettlements"));
        history.Children.Add(LocalizedText("sales.settle.history", "strong"));
        var settlements = new ItemsControl { ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildCaptionText()) };
        settlements.Bind(ItemsControl.ItemsSourceProperty, new Binding("Settlements"));
        history.Children.Add(settlements);
        actions.Children.Add(history);

        return actions;
    }

    private Border BuildReverse()
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(LocalizedText("sales.reverse", "strong"));

        var reason = new TextBox();
        reason.Bind(TextBox.TextProperty, new Binding("Reason"));
        SetLocalized(reason, TextBox.PlaceholderTextProperty, "sales.reason");
        stack.Children.Add(reason);

        var approval = new StackPanel { Spacing = 8 };
        approval.Bind(IsVisibleProperty, new Binding("NeedsApproval"));
        // The approval PIN is masked as it is typed; the whole approval block shows only while
        // NeedsApproval is true.
        var pin = new TextBox { PasswordChar = '●' };
        pin.Bind(TextBox.TextProperty, new Binding("Pin"));
        SetLocalized(pin, TextBox.PlaceholderTextProperty, "pos.pay.pin");
        approval.Children.Add(pin);
        var remote = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
        // Both remote buttons use RemoteCommand and differ only by the parameter, "void" or
        // "refund".
        remote.Children.Add(ApprovalButton("void", "sales.remote.void"));
        var remoteRefund = ApprovalButton("refund", "sales.remote.refund");
        Grid.SetColumn(remoteRefund, 2);
        remote.Children.Add(remoteRefund);
        approval.Children.Add(remote);
        var waiting = LocalizedText("pos.approval.waiting", "caption");
        waiting.Bind(IsVisibleProperty, new Binding("Waiting"));
        waiting.TextWrapping = TextWrapping.Wrap;
        approval.Children.Add(waiting);
        stack.Children.Add(approval);

        var returns = new StackPanel { Spacing = 8 };
        returns.Bind(IsVisibleProperty, new Binding("CanReturn"));
        returns.Children.Add(LocalizedText("sales.return.title", "strong"));
        var returnHint = LocalizedText("sales.return.hint", "caption");
        returnHint.TextWrapping = TextWrapping.Wrap;
        returns.Children.Add(returnHint);
        var returnLines = new ItemsControl { ItemTemplate = new FuncDataTemplate<ReturnLine>((_, _) => BuildReturnLineItem()) };
        returnLines.Bind(ItemsControl.ItemsSourceProperty, new Binding("ReturnLines"));
        returns.Children.Add(returnLines);
        var returnSummary = BoundText("ReturnSummary", "caption");
        returnSummary.TextWrapping = TextWrapping.Wrap;
        returns.Children.Add(returnSummary);
        // Shares the NeedsApproval flag with the approval block above because it lives inside the
        // separate returns block, which CanReturn controls.
        var remoteReturn = ApprovalButton("return", "sales.return.remote");
        remoteReturn.Bind(IsVisibleProperty, new Binding("NeedsApproval"));
        returns.Children.Add(remoteReturn);
        // Passing null for the visibility path keeps this confirm button visible whenever the
        // returns block is, while ReturnReady controls whether it can be used.
        returns.Children.Add(HoldAction("warning", "sales.return.confirm", "ReturnItemsCommand", new Binding("ReturnReady"), null));
        stack.Children.Add(returns);

        var info = BoundText("ReturnHistory", "caption");
        info.Bind(IsVisibleProperty, new Binding("HasReturnHistory"));
        info.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(info);

        // Void and refund are hold buttons disabled while Busy, each shown only when its own Can*
        // flag is true.
        stack.Children.Add(HoldAction("danger", "sales.void", "VoidCommand", new Binding("!Busy"), "CanVoid"));
        stack.Children.Add(HoldAction("warning", "sales.refund", "RefundCommand", new Binding("!Busy"), "CanRefund"));

        var denied = LocalizedText("perm.reverse.denied", "caption");
        denied.TextWrapping = TextWrapping.Wrap;
        denied.Bind(IsVisibleProperty, new Binding("ReverseDenied"));
        stack.Children.Add(denied);

        // The whole section, including the ReverseDenied note above, sits inside the CanReverse
        // inset, so that note can only appear while CanReverse is true.
        return Inset("CanReverse", stack);
    }

    private Border BuildSettle()
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(LocalizedText("sales.settle.title", "strong"));
        // DueText is shown as given; this view does no calculation of the amount due.
        stack.Children.Add(BoundText("DueText", "caption"));

        var amount = new TextBox();
        MoneyBox.SetOn(amount, true);
        amount.Bind(TextBox.TextProperty, new Binding("SettleAmount"));
        SetLocalized(amount, TextBox.PlaceholderTextProperty, "sales.settle.amount.hint");
        stack.Children.Add(amount);

        var method = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<PayMethod>((_, _) => BuildTextItem()),
        };
        method.Bind(ItemsControl.ItemsSourceProperty, new Binding("SettleMethods"));
        // The selected PayMethod binds two-way to SettleMethod; each option is rendered with the
        // text template.
        method.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SettleMethod"));
        stack.Children.Add(method);

        var note = new TextBox();
        note.Bind(TextBox.TextProperty, new Binding("SettleNote"));
        SetLocalized(note, TextBox.PlaceholderTextProperty, "sales.settle.note");
        stack.Children.Add(note);

        var confirm = new Button();
        EnterKey.SetDefault(confirm, true);
        confirm.Classes.AddRange(new[] { "primary", "block" });
        confirm.Bind(Button.CommandProperty, new Binding("SettleCommand"));
        // Confirm is disabled while Busy, the same rule the void and refund buttons use.
        confirm.Bind(IsEnabledProperty, new Binding("!Busy"));
        SetLocalized(confirm, ContentControl.ContentProperty, "sales.settle.confirm");
        stack.Children.Add(confirm);

        // The settlement form is hidden unless CanSettle is true.
        return Inset("CanSettle", stack);
    }

    /// <summary>
    /// flagPath names the boolean that highlights this pill, range is the command parameter, and
    /// key is the localized caption.
    /// </summary>
    private static Button RangePill(string flagPath, string range, string key)
    {
        var pill = new Button { CommandParameter = range };
        pill.Classes.AddRange(new[] { "pill", "small" });
        // BindClass adds the "on" class while the bound value is true and removes it when false;
        // the anchor argument is passed as null.
        pill.BindClass("on", new Binding(flagPath), null!);
        pill.Bind(Button.CommandProperty, new Binding("PickRangeCommand"));
        SetLocalized(pill, ContentControl.ContentProperty, key);
        return pill;
    }

    private static Button IconButton(string commandPath, string iconKey, string textKey)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(new PathIcon { Data = Resource(iconKey) as Geometry, Width = 16, Height = 16 });
        content.Children.Add(LocalizedText(textKey));
        var button = new Button { Content = content };
        button.Classes.AddRange(new[] { "secondary", "block" });
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    private static Button ShareButton(string channel, string label)
    {
        // The label is a literal rather than a localization key, and the channel string is what
        // SendCommand receives.
        var button = new Button { CommandParameter = channel, Content = label };
        button.Classes.AddRange(new[] { "secondary", "block" });
        button.Bind(Button.CommandProperty, new Binding("SendCommand"));
        return button;
    }

    private static Button ApprovalButton(string action, string key)
    {
        var button = new Button { CommandParameter = action };
        button.Classes.AddRange(new[] { "ghost", "block" });
        button.Bind(Button.CommandProperty, new Binding("RemoteCommand"));
        // Every remote approval button is disabled while Waiting is true, so a request already
        // sent cannot be repeated from this view.
        button.Bind(IsEnabledProperty, new Binding("!Waiting"));
        SetLocalized(button, ContentControl.ContentProperty, key);
        return button;
    }

    /// <summary>
    /// style becomes a class beside "block"; the command is bound to HoldCommandProperty, not
    /// Button.Command, and visiblePath may be null to skip the visibility binding.
    /// </summary>
    private static HoldButton HoldAction(string style, string textKey, string commandPath, Binding enabled, string? visiblePath)
    {
        var button = new HoldButton();
        button.Classes.AddRange(new[] { style, "block" });
        SetLocalized(button, HoldButton.TextProperty, textKey);
        button.Bind(HoldButton.HoldCommandProperty, new Binding(commandPath));
        button.Bind(IsEnabledProperty, enabled);
        if (visiblePath != null)
            button.Bind(IsVisibleProperty, new Binding(visiblePath));
        return button;
    }

    /// <summary>
    /// Wraps a section in a padded "inset" box whose visibility follows a boolean path; hiding the
    /// border hides everything inside it.
    /// </summary>
    private static Border Inset(string visiblePath, Control child)
    {
        var border = new Border { Padding = new Thickness(16), Child = child };
        border.Classes.Add("inset");
        border.Bind(IsVisibleProperty, new Binding(visiblePath));
        return border;
    }

    /// <summary>
    /// Chip text is bound, not localized; the class list is applied to the border, not the text.
    /// </summary>
    private static Border Chip(string textPath, params string[] classes)
    {
        var chip = new Border { Child = BoundText(textPath) };
        chip.Classes.AddRange(classes);
        return chip;
    }

    /// <summary>
    /// visiblePath and valueBrushKey are optional; when null, the row is always visible and the
    /// value keeps its styled colour.
    /// </summary>
    private static Grid AmountRow(string labelKey, string valuePath, string? visiblePath = null, string? valueBrushKey = null)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        if (visiblePath != null)
            row.Bind(IsVisibleProperty, new Binding(visiblePath));
        row.Children.Add(LocalizedText(labelKey, "body", "muted"));
        var value = BoundText(valuePath, "num");
        Grid.SetColumn(value, 1);
        if (valueBrushKey != null)
            value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable(valueBrushKey));
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// Text comes from a localization key through SetLocalized, for fixed labels; BoundText is used
    /// instead for values read from the data object.
    /// </summary>
    private static TextBlock LocalizedText(string key, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        SetLocalized(text, TextBlock.TextProperty, key);
        return text;
    }

    private static TextBlock BoundText(string path, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        // The path resolves against the inherited DataContext, so the same helper works in the
        // detail panel and inside item templates.
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue is called with a null service provider, and the result is applied in one of
        // the two ways below.
        var value = new T(key).ProvideValue(null!);
        // A BindingBase result is bound, so the target can update when the value it tracks
        // changes; any other result is set once as a fixed value.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Returns null when there is no current application or the key is not found; callers cast with
    /// "as", so a missing icon or brush becomes null instead of throwing.
    /// </summary>
    private static object? Resource(string key) => Application.Current?.FindResource(key);
}
