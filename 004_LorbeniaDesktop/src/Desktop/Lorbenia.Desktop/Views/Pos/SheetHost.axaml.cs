/*
 * Builds, in code, the contents of a sheet that summarises the current day, plus a helper that
 * applies localized text. BuildTodaySummary assembles nested panels. Their dynamic text and
 * visibility are bound by property name to whatever data context the tree receives. Fixed captions
 * go through SetLocalized, which either binds the property or sets it once, depending on what the
 * key's provider returns. Card brushes come from resource lookups, so they resolve against the
 * resources in scope. The constructor only loads the control's markup.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SheetHost : UserControl
{
    public SheetHost()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Content of the "today" sheet: header, loading and error states, and the day's totals with a
    /// per-payment-method breakdown.
    /// </summary>
    private static Control BuildTodaySummary(IServiceProvider services)
    {
        var root = new StackPanel { Spacing = 14 };

        // The header keeps a 40-unit right margin, so its title and date stop short of the sheet's
        // right edge.
        var header = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 40, 0) };
        root.Children.Add(header);

        var title = new TextBlock();
        header.Children.Add(title);
        title.Classes.Add("h2");
        SetLocalized(title, TextBlock.TextProperty, "pos.today", services);

        var dateLine = new TextBlock();
        header.Children.Add(dateLine);
        dateLine.Classes.Add("caption");
        // The path is relative to the data context, so the date text only appears once a context
        // exposing DateLabel is in scope.
        dateLine.Bind(TextBlock.TextProperty, new Binding("DateLabel"));

        var loading = new TextBlock();
        root.Children.Add(loading);
        loading.Classes.Add("body");
        loading.Classes.Add("muted");
        SetLocalized(loading, TextBlock.TextProperty, "pos.today.loading", services);
        // Loading, failed and loaded each follow their own flag, so the data context decides which
        // of the three panels is visible.
        loading.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));

        var failed = new StackPanel { Spacing = 10 };
        root.Children.Add(failed);
        failed.Bind(Visual.IsVisibleProperty, new Binding("HasError"));

        var error = new TextBlock();
        failed.Children.Add(error);
        error.Classes.Add("error");
        SetLocalized(error, TextBlock.TextProperty, "pos.today.failed", services);

        var retry = new Button();
        failed.Children.Add(retry);
        retry.Classes.Add("secondary");
        retry.HorizontalAlignment = HorizontalAlignment.Left;
        // The button runs RetryCommand from the same data context that drives HasError.
        retry.Bind(Button.CommandProperty, new Binding("RetryCommand"));
        SetLocalized(retry, ContentControl.ContentProperty, "ins.retry", services);

        var loaded = new StackPanel { Spacing = 10 };
        root.Children.Add(loaded);
        loaded.Bind(Visual.IsVisibleProperty, new Binding("IsLoaded"));

        var totalCard = new Border
        {
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(16),
        };
        loaded.Children.Add(totalCard);
        // The brush is looked up by resource key through the control's tree and updates when the
        // resource changes. A theme switch therefore recolours the card without rebuilding it.
        totalCard.Bind(Border.BackgroundProperty, totalCard.GetResourceObservable("BkAccentSoft"));

        var totalStack = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
        totalCard.Child = totalStack;

        var totalLabel = new TextBlock();
        totalStack.Children.Add(totalLabel);
        totalLabel.Classes.Add("body");
        totalLabel.Classes.Add("muted");
        SetLocalized(totalLabel, TextBlock.TextProperty, "pos.today.total", services);
        totalLabel.HorizontalAlignment = HorizontalAlignment.Center;

        var totalValue = new TextBlock { FontSize = 28 };
        totalStack.Children.Add(totalValue);
        totalValue.Classes.Add("strong");
        totalValue.Classes.Add("num");
        totalValue.Bind(TextBlock.TextProperty, new Binding("TotalText"));
        totalValue.HorizontalAlignment = HorizontalAlignment.Center;

        var splitCard = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(12),
        };
        loaded.Children.Add(splitCard);
        // This uses the same observable resource lookup as the total card, but here it supplies
        // the border colour instead of the fill.
        splitCard.Bind(Border.BorderBrushProperty, splitCard.GetResourceObservable("BkStroke"));

        // The two star columns split the width equally, so at 300 units each side gets 150. The
        // paid side stays in column 0 by default.
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        splitCard.Child = split;

        var paidStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        split.Children.Add(paidStack);

        var paidLabel = new TextBlock();
        paidStack.Children.Add(paidLabel);
        paidLabel.Classes.Add("caption");
        SetLocalized(paidLabel, TextBlock.TextProperty, "pos.today.paid", services);
        paidLabel.HorizontalAlignment = HorizontalAlignment.Center;

        var paidValue = new TextBlock();
        paidStack.Children.Add(paidValue);
        paidValue.Classes.Add("strong");
        paidValue.Classes.Add("num");
        paidValue.Bind(TextBlock.TextProperty, new Binding("PaidText"));
        paidValue.HorizontalAlignment = HorizontalAlignment.Center;

        var dueStack = new StackPanel();
        split.Children.Add(dueStack);
        // Without this column assignment the due block would overlap the paid block in column 0.
        Grid.SetColumn(dueStack, 1);
        dueStack.HorizontalAlignment = HorizontalAlignment.Center;

        var dueLabel = new TextBlock();
        dueStack.Children.Add(dueLabel);
        dueLabel.Classes.Add("caption");
        SetLocalized(dueLabel, TextBlock.TextProperty, "pos.today.due", services);
        dueLabel.HorizontalAlignment = HorizontalAlignment.Center;

        var dueValue = new TextBlock();
        dueStack.Children.Add(dueValue);
        dueValue.Classes.Add("strong");
        dueValue.Classes.Add("num");
        dueValue.Bind(TextBlock.TextProperty, new Binding("DueText"));
        dueValue.HorizontalAlignment = HorizontalAlignment.Center;

        var methods = new ItemsControl();
        loaded.Children.Add(methods);
        methods.Bind(ItemsControl.ItemsSourceProperty, new Binding("Methods"));
        // The template matches TodayMethod items and ignores the item and namescope arguments.
        // Each row is built fresh and reaches its item only through the DataContext that Avalonia
        // assigns to the generated container.
        methods.ItemTemplate = new FuncDataTemplate<TodayMethod>((_, _) => BuildTodayMethodRow(services));

        return root;
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
    {
        // The provider's result decides the path taken. A binding result keeps the property linked
        // to its source, while any other value is written once.
        var value = new T(key).ProvideValue(services);
        // Binding rather than setting lets the text follow later changes from the binding source;
        // a plain value never updates after this call.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
