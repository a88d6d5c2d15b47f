/*
 * Builds the whole orders screen in code as one control tree, with every value taken from bindings
 * to the DataContext by property name and no state kept in fields. A root Panel layers the main
 * content and a serial-picker sheet in the same space. The main grid has a status chip strip in
 * its top row. Its second row holds either the orders-off message or the workspace, and which one
 * shows is toggled by the Disabled flag. The workspace puts a fixed-width order list beside a
 * detail area that shows either a pick prompt or the selected order with its actions. Localized
 * fills texts from keys, and Icon looks up path geometry in application resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lorbenia.Desktop.Controls;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class OrdersView : UserControl
{
    /// <summary>
    /// The tree is built once, at construction. Bindings are created without an explicit source, so
    /// they resolve against whatever DataContext this control receives, now or later.
    /// </summary>
    public OrdersView()
    {
        BuildLayout();
    }

    private void BuildLayout()
    {
        // A Panel stacks all its children in the same space. The sheet is added after the main
        // content, so it draws on top of it.
        var root = new Panel();
        Content = root;
        root.Children.Add(BuildMain());
        root.Children.Add(BuildSerialSheet());
    }

    private static Control BuildMain()
    {
        // "Auto,*" sizes the chip row to its content and gives everything else to row 1. Both the
        // orders-off panel and the workspace go into row 1 and share that cell.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(24, 8, 24, 24)
        };

        // Each StatusTab item becomes a chip in a horizontal row with 8 px gaps. The template
        // ignores its arguments because the chip binds to the item through its own DataContext.
        var tabs = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Tabs"),
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }),
            ItemTemplate = new FuncDataTemplate<StatusTab>((_, _) => BuildStatusChip())
        };
        // Hidden when Disabled is true, the same condition that shows the orders-off panel.
        var strip = new ChipStrip
        {
            Margin = new Thickness(0, 0, 0, 14),
            [!Visual.IsVisibleProperty] = new Binding("!Disabled"),
            Content = tabs
        };
        grid.Children.Add(strip);

        grid.Children.Add(BuildOrdersOff());
        grid.Children.Add(BuildWorkspace());
        return grid;
    }

    private static Control BuildStatusChip()
    {
        // The chip's DataContext is the StatusTab item, so the command is found by walking up to
        // the nearest UserControl and reading PickCommand from its DataContext. The item's Key
        // goes along as the parameter. The fixed 108 px width keeps all chips the same size.
        var chip = new Button
        {
            Classes = { "chip", "status", "neutral" },
            Width = 108,
            [!Button.CommandProperty] = new Binding("DataContext.PickCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            },
            [!Button.CommandParameterProperty] = new Binding("Key"),
            Content = new TextBlock { [!TextBlock.TextProperty] = new Binding("Label") }
        };
        // The "on" style class follows the tab item's On property.
        chip.BindClass("on", new Binding("On"), null!);
        return chip;
    }

    private static Control BuildOrdersOff()
    {
        // Visible only while Disabled is true, the exact opposite of the workspace and the chip
        // strip, so one of the two fills row 1 at a time.
        var panel = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("Disabled"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 10
        };
        Grid.SetRow(panel, 1);

        panel.Children.Add(new Border
        {
            Classes = { "appicon" },
            Background = new ImmutableSolidColorBrush(0xFFF670C7),
            Width = 68,
            Height = 68,
            CornerRadius = new CornerRadius(22),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new PathIcon { Data = Icon("Icon.ShoppingBasket"), Width = 28, Height = 28 }
        });
        panel.Children.Add(Localized(new TextBlock
        {
            Classes = { "h2" },
            HorizontalAlignment = HorizontalAlignment.Center
        }, TextBlock.TextProperty, "orders.off"));
        panel.Children.Add(Localized(new TextBlock
        {
            Classes = { "body", "muted" },
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 460
        }, TextBlock.TextProperty, "orders.off.hint"));
        return panel;
    }

    private static Control BuildWorkspace()
    {
        // Of "440,16,*", the list takes a fixed 440 px, a 16 px gutter follows, and the detail
        // takes the rest. For example, if the view is 1200 px wide, the main margins leave 1152
        // px, so the detail gets 1152 − 456 = 696 px.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("440,16,*"),
            [!Visual.IsVisibleProperty] = new Binding("!Disabled")
        };
        Grid.SetRow(grid, 1);

        // The list sets no column, so it lands in column 0.
        grid.Children.Add(BuildOrderList());

        var detailBorder = new Border
        {
            Classes = { "panel" },
            Padding = new Thickness(0)
        };
        Grid.SetColumn(detailBorder, 2);
        // The pick prompt and the detail share this panel's space. NoOrder shows the prompt and
        // HasOrder shows the detail.
        var detailPanel = new Panel();
        detailBorder.Child = detailPanel;

        var pick = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("NoOrder"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8
        };
        pick.Children.Add(Localized(new TextBlock
        {
            Classes = { "h2" },
            HorizontalAlignment = HorizontalAlignment.Center
        }, TextBlock.TextProperty, "orders.pick"));
        pick.Children.Add(Localized(new TextBlock
        {
            Classes = { "body", "muted" },
            HorizontalAlignment = HorizontalAlignment.Center
        }, TextBlock.TextProperty, "orders.pick.hint"));
        detailPanel.Children.Add(pick);

        detailPanel.Children.Add(BuildDetail());
        grid.Children.Add(detailBorder);
        return grid;
    }

    private static Control BuildOrderList()
    {
        var border = new Border
        {
            Classes = { "panel" },
            Padding = new Thickness(0)
        };
        var panel = new Panel();
        border.Child = panel;

        // SelectedItem is bound to Selected, so choosing a row in the list updates the view
        // model's selection, which in turn drives the detail area.
        var list = new ListBox
        {
            Classes = { "rows" },
            [!ItemsControl.ItemsSourceProperty] = new Binding("Rows"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("Selected"),
            ItemTemplate = new FuncDataTemplate<OrderRow>((_, _) => BuildOrderRow())
        };
        // The list scrolls inside the border. The empty-state block below is added to the same
        // panel and overlays it.
        panel.Children.Add(new ScrollViewer
        {
            Padding = new Thickness(8),
            Content = list
        });

        // Shown centred over the list only when Empty is true.
        var empty = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("Empty"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 6
        };
        empty.Children.Add(Localized(new TextBlock
        {
            Classes = { "h3" },
            HorizontalAlignment = HorizontalAlignment.Center
        }, TextBlock.TextProperty, "orders.empty"));
        empty.Children.Add(Localized(new TextBlock
        {
            Classes = { "caption" },
            HorizontalAlignment = HorizontalAlignment.Center
        }, TextBlock.TextProperty, "orders.empty.hint"));
        panel.Children.Add(empty);
        return border;
    }

    private static Control BuildOrderRow()
    {
        // Each of these bindings resolves against the OrderRow item, not the view model.
        var row = new StackPanel { Spacing = 4 };
        row.Children.Add(new TextBlock { Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding("Ref") });
        row.Children.Add(new TextBlock { Classes = { "h2" }, [!TextBlock.TextProperty] = new Binding("Customer") });
        row.Children.Add(new TextBlock { Classes = { "body", "muted" }, [!TextBlock.TextProperty] = new Binding("Time") });
        row.Children.Add(new Border
        {
            Classes = { "chip", "accent" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0),
            Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("Total") }
        });
        return row;
    }

    private static Control BuildDetail()
    {
        // Of "*,24,340", the order info stretches, a 24 px gutter follows, and the actions take a
        // fixed 340 px column. The whole grid shows only when HasOrder is true.
        var grid = new Grid
        {
            [!Visual.IsVisibleProperty] = new Binding("HasOrder"),
            ColumnDefinitions = new ColumnDefinitions("*,24,340"),
            Margin = new Thickness(28, 24, 28, 24)
        };
        Adaptive.SetStackBelow(grid, 700);

        var info = new StackPanel { Spacing = 16 };
        // The info scrolls on its own in column 0, so long line lists do not push the actions
        // away.
        grid.Children.Add(new ScrollViewer { Content = info });

        var header = new StackPanel { Spacing = 4 };
        // Only the reference is read through Selected. The other header fields are read directly
        // from properties on the DataContext.
        header.Children.Add(new TextBlock { Classes = { "caption" }, [!TextBlock.TextProperty] = new Binding("Selected.Ref") });
        header.Children.Add(new TextBlock { Classes = { "h2" }, [!TextBlock.TextProperty] = new Binding("Customer") });
        header.Children.Add(new TextBlock { Classes = { "body", "muted" }, [!TextBlock.TextProperty] = new Binding("Contact") });
        header.Children.Add(new Border
        {
            Classes = { "chip", "accent" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0),
            Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("Payment") }
        });
        info.Children.Add(header);

        var address = new StackPanel { Spacing = 4 };
        address.Children.Add(Localized(new TextBlock { Classes = { "label" } }, TextBlock.TextProperty, "orders.address"));
        address.Children.Add(new TextBlock { Classes = { "body" }, [!TextBlock.TextProperty] = new Binding("Address") });
        // The address block is hidden entirely when HasAddress is false.
        info.Children.Add(new Border
        {
            Classes = { "inset" },
            Padding = new Thickness(16, 12, 16, 12),
            [!Visual.IsVisibleProperty] = new Binding("HasAddress"),
            Child = address
        });

        // Each OrderLine item gets its own row from the line template.
        info.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Lines"),
            ItemTemplate = new FuncDataTemplate<OrderLine>((_, _) => BuildOrderLine(null!))
        });

        // "*,Auto" lets the label stretch while the value keeps its natural width at the right
        // edge.
        var total = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        total.Children.Add(Localized(new TextBlock { Classes = { "h3" } }, TextBlock.TextProperty, "pos.total"));
        var totalValue = new TextBlock { Classes = { "h3", "num" }, [!TextBlock.TextProperty] = new Binding("Total") };
        Grid.SetColumn(totalValue, 1);
        total.Children.Add(totalValue);
        info.Children.Add(total);

        // The note wraps and is shown only when HasNote is true.
        info.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            [!TextBlock.TextProperty] = new Binding("Note"),
            [!Visual.IsVisibleProperty] = new Binding("HasNote"),
            TextWrapping = TextWrapping.Wrap
        });

        grid.Children.Add(BuildActions());
        return grid;
    }

    private static Control BuildOrderLine()
    {
        // Uses the same "*,Auto" split as the total row, so line amounts line up with the total on
        // the right.
        var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        line.Children.Add(new TextBlock { Classes = { "body" }, [!TextBlock.TextProperty] = new Binding("Name") });
        var amount = new TextBlock { Classes = { "h3", "num" }, [!TextBlock.TextProperty] = new Binding("Amount") };
        Grid.SetColumn(amount, 1);
        line.Children.Add(amount);
        return line;
    }

    private static Control BuildActions()
    {
        var actions = new StackPanel { Spacing = 10 };
        // Column 2 is the fixed 340 px column of the detail grid.
        Grid.SetColumn(actions, 2);

        actions.Children.Add(Localized(new TextBlock { Classes = { "section" } }, TextBlock.TextProperty, "sales.actions"));
        // All three buttons call MoveCommand with a different target status string. Each is shown
        // by its own CanX flag, and all are disabled while Busy is true.
        actions.Children.Add(StatusButton("primary", "processing", "CanProcess", "orders.do.process"));
        actions.Children.Add(StatusButton("secondary", "delivering", "CanDeliver", "orders.do.deliver"));
        actions.Children.Add(StatusButton("success", "completed", "CanComplete", "orders.do.complete"));

        // Shown when CancelDenied is true, with text from the "perm.cancel.denied" key.
        var denied = new TextBlock
        {
            Classes = { "caption" },
            TextWrapping = TextWrapping.Wrap,
            [!Visual.IsVisibleProperty] = new Binding("CancelDenied")
        };
        actions.Children.Add(Localized(denied, TextBlock.TextProperty, "perm.cancel.denied"));

        var cancelPanel = new StackPanel { Spacing = 8 };
        // The cancel block appears only when CanCancel is true. The PIN and approval controls
        // inside it also need NeedsApproval.
        actions.Children.Add(new Border
        {
            Classes = { "inset" },
            Padding = new Thickness(14),
            [!Visual.IsVisibleProperty] = new Binding("CanCancel"),
            Child = cancelPanel
        });

        var pinPanel = new StackPanel
        {
            Spacing = 8,
            [!Visual.IsVisibleProperty] = new Binding("NeedsApproval")
        };
        // The PIN is masked with a bullet character, and only its placeholder comes from a
        // localization key.
        pinPanel.Children.Add(Localized(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Pin"),
            PasswordChar = '●'
        }, TextBox.PlaceholderTextProperty, "pos.pay.pin"));
        // Disabled while Waiting is true, and the waiting caption below shows during that same
        // time.
        pinPanel.Children.Add(Localized(new Button
        {
            Classes = { "ghost", "block" },
            [!Button.CommandProperty] = new Binding("RemoteCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("!Waiting")
        }, ContentControl.ContentProperty, "pos.approval.remote"));
        pinPanel.Children.Add(Localized(new TextBlock
        {
            Classes = { "caption" },
            [!Visual.IsVisibleProperty] = new Binding("Waiting"),
            TextWrapping = TextWrapping.Wrap
        }, TextBlock.TextProperty, "pos.approval.waiting"));
        cancelPanel.Children.Add(pinPanel);

        // Cancelling goes through the same MoveCommand as the status buttons, but it is bound as
        // HoldCommand with "canceled" as the fixed parameter. Like them, it is disabled while Busy
        // is true.
        var cancel = new HoldButton
        {
            Classes = { "danger", "block" },
            [!HoldButton.HoldCommandProperty] = new Binding("MoveCommand"),
            CommandParameter = "canceled",
            [!InputElement.IsEnabledProperty] = new Binding("!Busy")
        };
        cancelPanel.Children.Add(Localized(cancel, HoldButton.TextProperty, "orders.do.cancel"));

        // The error text shows only when Error is neither null nor empty. Its text and its
        // visibility are both bound to that one property.
        actions.Children.Add(new TextBlock
        {
            Classes = { "error" },
            [!TextBlock.TextProperty] = new Binding("Error"),
            [!Visual.IsVisibleProperty] = new Binding("Error") { Converter = StringConverters.IsNotNullOrEmpty },
            TextWrapping = TextWrapping.Wrap
        });

        // Shown only when HasPending is true.
        actions.Children.Add(Localized(new Button
        {
            Classes = { "secondary", "block" },
            [!Button.CommandProperty] = new Binding("PickFirstPendingCommand"),
            [!Visual.IsVisibleProperty] = new Binding("HasPending")
        }, ContentControl.ContentProperty, "orders.serial.pick"));
        return actions;
    }

    private static Button StatusButton(string style, string status, string visibleWhen, string key)
    {
        // Every status button gets the given style class plus "block" and "lg". The visibleWhen
        // argument is used directly as the name of the binding path.
        var button = new Button
        {
            Classes = { style, "block", "lg" },
            [!Button.CommandProperty] = new Binding("MoveCommand"),
            CommandParameter = status,
            [!Visual.IsVisibleProperty] = new Binding(visibleWhen),
            [!InputElement.IsEnabledProperty] = new Binding("!Busy")
        };
        // Because Localized is generic, the result is still typed as Button.
        return Localized(button, ContentControl.ContentProperty, key);
    }

    private static Control BuildSerialSheet()
    {
        // The scrim is a child of the root panel, so when HasSheet is true it covers the whole
        // view, including the chip strip.
        var scrim = new Panel
        {
            Classes = { "scrim" },
            [!Visual.IsVisibleProperty] = new Binding("HasSheet")
        };

        // The nearest Panel ancestor of the sheet is the scrim, so MaxHeight follows the scrim's
        // current height as passed through Conv.SheetHeight.
        var sheet = new Border
        {
            Classes = { "pop" },
            Width = 560,
            [!Layoutable.MaxHeightProperty] = new Binding("Bounds.Height")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Panel) },
                Converter = Conv.SheetHeight
            },
            Padding = new Thickness(28),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        scrim.Children.Add(sheet);

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        sheet.Child = grid;

        // The negative top and right margins pull the button into the sheet's 28 px padding.
        // ZIndex 1 keeps it drawn above the picker wherever the two overlap.
        var close = new Button
        {
            Classes = { "ghost", "icon" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -8, -8, 0),
            [!Button.CommandProperty] = new Binding("CloseSheetCommand"),
            ZIndex = 1,
            Content = new PathIcon { Data = Icon("Icon.Xmark"), Width = 14, Height = 14 }
        };
        // Both calls are made only for their effect, so the returned value is ignored. The tooltip
        // and the accessible name come from the same key.
        Localized(close, ToolTip.TipProperty, "common.close");
        Localized(close, AutomationProperties.NameProperty, "common.close");
        grid.Children.Add(close);

        // The picker's DataContext is the Sheet property, so its own bindings resolve against that
        // object and not against the orders view model.
        var picker = new SerialPickerView { [!StyledElement.DataContextProperty] = new Binding("Sheet") };
        Grid.SetRow(picker, 1);
        grid.Children.Add(picker);
        return scrim;
    }

    /// <summary>
    /// ProvideValue on T is called with a null service provider. If it returns a BindingBase, the
    /// property is bound so the text can keep updating. Any other value is set once. The target is
    /// returned so the call can sit inline inside Children.Add.
    /// </summary>
    private static TTarget Localized<TTarget>(TTarget target, AvaloniaProperty property, string key) where TTarget : AvaloniaObject
    {
        var value = new T(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
        return target;
    }

    private static Geometry? Icon(string key)
    {
        // Returns null when there is no current Application, when the key is not found, or when
        // the resource is not a Geometry.
        return Application.Current is { } app && app.TryFindResource(key, out var value) ? value as Geometry : null;
    }
}
