/*
 * Builds, entirely in code, a completion sheet: a circular success badge, a title, a subtitle, an
 * offline chip, a summary card with total and change, a print-status line and action buttons.
 * Fixed labels come from ProvideValue results routed through ApplyValue, so each label can be
 * either a live binding or a plain value. Icons and brushes are resolved from resources. Content,
 * commands and visibility are bound by property path against the DataContext the returned panel
 * inherits. Each call returns a new tree, so separate sheets share no controls.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SheetHost : UserControl
{
    /// <summary>
    /// The service provider is handed to every ProvideValue call so resource and markup-extension
    /// lookups resolve in the caller's context. The declared return type is object, but the value
    /// returned is always the root StackPanel.
    /// </summary>
    private static object BuildDoneSheet(IServiceProvider serviceProvider)
    {
        var root = new StackPanel { Spacing = 16D };

        // Because the corner radius of 36 is half of the 72-pixel side, this square border renders
        // as a circle.
        var badge = new Border
        {
            Width = 72D,
            Height = 72D,
            CornerRadius = new CornerRadius(36D),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // GetResourceObservable keeps the brush tied to its resource key, so it follows later
        // changes to that resource, such as a theme switch, instead of being read once.
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("BkSuccessSoft"));
        // The "as Geometry" cast yields null if the resource is not a Geometry, leaving the icon
        // empty instead of throwing.
        var checkIcon = new PathIcon
        {
            Data = new StaticResourceExtension("Icon.Check").ProvideValue(serviceProvider) as Geometry,
            Width = 32D,
            Height = 32D
        };
        checkIcon.Bind(TemplatedControl.ForegroundProperty, checkIcon.GetResourceObservable("BkSuccess"));
        badge.Child = checkIcon;
        root.Children.Add(badge);

        var title = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        title.Classes.Add("h2");
        // Whether the title is bound or set depends on what ProvideValue returns; ApplyValue
        // handles both cases.
        ApplyValue(title, TextBlock.TextProperty, new T("pos.done.title").ProvideValue(serviceProvider));
        root.Children.Add(title);

        var subtitle = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        subtitle.Classes.Add("caption");
        subtitle.Bind(TextBlock.TextProperty, new Binding("DoneSubtitle"));
        root.Children.Add(subtitle);

        var offlineChip = new Border { HorizontalAlignment = HorizontalAlignment.Center };
        offlineChip.Classes.Add("chip");
        offlineChip.Classes.Add("warning");
        // The warning chip is shown only while DoneOffline is true.
        offlineChip.Bind(Visual.IsVisibleProperty, new Binding("DoneOffline"));
        var offlineText = new TextBlock();
        ApplyValue(offlineText, TextBlock.TextProperty, new T("receipt.offline").ProvideValue(serviceProvider));
        offlineChip.Child = offlineText;
        root.Children.Add(offlineChip);

        var summary = new Border { Padding = new Thickness(20D) };
        summary.Classes.Add("glass");
        var summaryPanel = new StackPanel { Spacing = 10D };

        // The "*,Auto" layout gives the label all remaining width, which pushes the value to the
        // right edge at its own content width.
        var totalRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var totalLabel = new TextBlock();
        totalLabel.Classes.Add("muted");
        ApplyValue(totalLabel, TextBlock.TextProperty, new T("receipt.total").ProvideValue(serviceProvider));
        totalRow.Children.Add(totalLabel);
        var totalValue = new TextBlock();
        Grid.SetColumn(totalValue, 1);
        totalValue.Classes.Add("h3");
        totalValue.Bind(TextBlock.TextProperty, new Binding("DoneTotal"));
        totalRow.Children.Add(totalValue);
        summaryPanel.Children.Add(totalRow);

        var changeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // Binding IsVisible on the grid hides both the label and the amount together when
        // DoneHasChange is false.
        changeRow.Bind(Visual.IsVisibleProperty, new Binding("DoneHasChange"));
        var changeLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        changeLabel.Classes.Add("h3");
        ApplyValue(changeLabel, TextBlock.TextProperty, new T("receipt.change").ProvideValue(serviceProvider));
        changeRow.Children.Add(changeLabel);
        var changeValue = new TextBlock();
        Grid.SetColumn(changeValue, 1);
        changeValue.Classes.Add("display");
        // The change amount takes the same success brush as the badge icon, and it also follows
        // resource changes.
        changeValue.Bind(TextBlock.ForegroundProperty, changeValue.GetResourceObservable("BkSuccess"));
        changeValue.Bind(TextBlock.TextProperty, new Binding("DoneChange"));
        changeRow.Children.Add(changeValue);
        summaryPanel.Children.Add(changeRow);

        summary.Child = summaryPanel;
        root.Children.Add(summary);

        var printStatus = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8D,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // StringConverters.IsNotNullOrEmpty shows the row only when DonePrintStatus has text. The
        // same property feeds statusText below, so a null or empty status never leaves the printer
        // icon standing alone.
        printStatus.Bind(Visual.IsVisibleProperty, new Binding("DonePrintStatus") { Converter = StringConverters.IsNotNullOrEmpty });
        var statusIcon = new PathIcon
        {
            Data = new StaticResourceExtension("Icon.Printer").ProvideValue(serviceProvider) as Geometry,
            Width = 14D,
            Height = 14D
        };
        statusIcon.Bind(TemplatedControl.ForegroundProperty, statusIcon.GetResourceObservable("BkMuted"));
        printStatus.Children.Add(statusIcon);
        var statusText = new TextBlock();
        statusText.Classes.Add("caption");
        statusText.Bind(TextBlock.TextProperty, new Binding("DonePrintStatus"));
        printStatus.Children.Add(statusText);
        root.Children.Add(printStatus);

        // This layout creates two equal star columns separated by a fixed 12-pixel gap column. The
        // reprint button stays in column 0 by default, and the next button is placed in column 2.
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };

        var reprintButton = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
        reprintButton.Classes.Add("secondary");
        reprintButton.Classes.Add("lg");
        reprintButton.Bind(Button.CommandProperty, new Binding("ReprintCommand"));
        // The leading "!" negates the bound value, so reprint is disabled while IsPrinting is
        // true.
        reprintButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsPrinting"));
        var reprintContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8D };
        reprintContent.Children.Add(new PathIcon
        {
            Data = new StaticResourceExtension("Icon.Printer").ProvideValue(serviceProvider) as Geometry,
            Width = 16D,
            Height = 16D
        });
        var reprintText = new TextBlock();
        ApplyValue(reprintText, TextBlock.TextProperty, new T("pos.reprint").ProvideValue(serviceProvider));
        reprintContent.Children.Add(reprintText);
        reprintButton.Content = reprintContent;
        actions.Children.Add(reprintButton);

        var nextButton = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(nextButton, 2);
        nextButton.Classes.Add("primary");
        nextButton.Classes.Add("lg");
        nextButton.Bind(Button.CommandProperty, new Binding("NewSaleCommand"));
        // Unlike the other labels, this button's content comes directly from the DataContext
        // through NewSaleLabel rather than through ProvideValue.
        nextButton.Bind(ContentControl.ContentProperty, new Binding("NewSaleLabel"));
        actions.Children.Add(nextButton);

        root.Children.Add(actions);

        var stayButton = new Button { HorizontalAlignment = HorizontalAlignment.Center };
        stayButton.Classes.Add("ghost");
        stayButton.Bind(Button.CommandProperty, new Binding("StayCommand"));
        // The ghost button is visible only while CanStay is true, but its command binding is
        // present either way.
        stayButton.Bind(Visual.IsVisibleProperty, new Binding("CanStay"));
        ApplyValue(stayButton, ContentControl.ContentProperty, new T("pos.stay").ProvideValue(serviceProvider));
        root.Children.Add(stayButton);

        return root;
    }

    /// <summary>
    /// Lets callers pass any ProvideValue result without checking its kind. A BindingBase is
    /// attached as a binding that updates the property. Any other object, including null, is
    /// written once with SetValue as a local value.
    /// </summary>
    private static void ApplyValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
