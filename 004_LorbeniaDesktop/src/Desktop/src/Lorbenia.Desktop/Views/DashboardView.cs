/*
 * Builds the dashboard screen in code rather than markup, as one scrollable stack. The stack holds
 * a filter and refresh header, an error alert, a loading line and a body of chart, margin, KPI,
 * peak-hour, stock, activity and shift panels. Every panel gets its data and its visibility from
 * bindings by property name to the inherited data context, so the view only arranges and styles
 * controls. Empty-state insets are bound to the negated flag ("!HasTrend", "!HasHeat") or to a
 * separate flag, so each one swaps with its content. Small static factories apply shared style
 * classes, Localize binds or sets text by key, and most list item templates come from
 * DashboardTemplates.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lorbenia.Desktop.Controls;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views
{
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// Binding paths here are plain strings resolved at run time against the DataContext, so a
        /// renamed view-model property leaves its control blank instead of failing the build. The
        /// method assigns Content and adds to DataTemplates, so each further call would replace the
        /// tree and add another DeltaInfo template.
        /// </summary>
        private void BuildLayout()
        {
            // Registered on the view so any descendant ContentControl whose content is a DeltaInfo
            // (Delta at 110, ProfitDelta at 189) renders it with BuildDeltaView; the factory
            // ignores its arguments and builds a fresh chip per use.
            DataTemplates.Add(new FuncDataTemplate<DeltaInfo>((_, _) => BuildDeltaView()));

            var root = new StackPanel { Spacing = 16, Margin = new Thickness(24, 8, 24, 24) };
            // Wrapping the root in a ScrollViewer lets the tall dashboard scroll instead of
            // clipping when the window is shorter than its content.
            Content = new ScrollViewer { Content = root };

            // Filter bar and refresh button
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var filterBar = new FilterBarView();
            // The filter bar's DataContext is bound to the Filter sub-object, so the bar's own
            // bindings resolve against that object and not against the dashboard model.
            filterBar.Bind(StyledElement.DataContextProperty, new Binding("Filter"));
            header.Children.Add(filterBar);

            var refresh = new Button
            {
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Content = new PathIcon { Data = Icon("Icon.ArrowsRotateRight"), Width = 16, Height = 16 }
            };
            // The header grid is "*,Auto", so column 1 keeps the button at its natural width to
            // the right while the filter bar takes the rest.
            Grid.SetColumn(refresh, 1);
            refresh.Classes.Add("round");
            // Refresh and the retry button at 57 both invoke LoadCommand, so retrying after an
            // error is the same reload as a manual refresh.
            refresh.Bind(Button.CommandProperty, new Binding("LoadCommand"));
            // The button shows only an icon, so the same key feeds both the tooltip and the
            // automation name; without the latter, screen readers would get no label.
            Localize(refresh, ToolTip.TipProperty, "common.refresh");
            Localize(refresh, AutomationProperties.NameProperty, "common.refresh");
            header.Children.Add(refresh);
            root.Children.Add(header);

            // Error alert
            var alert = new Border();
            alert.Classes.Add("alert");
            // The alert appears only while HasError is true; it is independent of Loading and
            // HasData, so which sections show together depends on how those flags are set.
            alert.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
            var alertGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            errorText.Bind(TextBlock.TextProperty, new Binding("Error"));
            // GetResourceObservable pushes the BkDanger value again whenever the resource lookup
            // changes, for example after a theme switch, where a one-time lookup would keep the
            // old brush.
            errorText.Bind(TextBlock.ForegroundProperty, errorText.GetResourceObservable("BkDanger"));
            alertGrid.Children.Add(errorText);
            var retry = new Button { Margin = new Thickness(12, 0, 0, 0) };
            Grid.SetColumn(retry, 1);
            retry.Classes.Add("secondary");
            retry.Bind(Button.CommandProperty, new Binding("LoadCommand"));
            Localize(retry, ContentControl.ContentProperty, "ins.retry");
            alertGrid.Children.Add(retry);
            alert.Child = alertGrid;
            root.Children.Add(alert);

            // Loading message
            var loading = MutedText();
            Localize(loading, TextBlock.TextProperty, "ins.loading");
            // Loading, HasError (48) and HasData (71) are bound separately; nothing here stops two
            // of these sections from showing at once.
            loading.Bind(Visual.IsVisibleProperty, new Binding("Loading"));
            root.Children.Add(loading);

            // Dashboard body
            var body = new StackPanel { Spacing = 16 };
            body.Bind(Visual.IsVisibleProperty, new Binding("HasData"));
            root.Children.Add(body);

            var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var statusText = new TextBlock();
            statusText.Bind(TextBlock.TextProperty, new Binding("CashierText"));
            var statusChip = new Border { Child = statusText };
            statusChip.Classes.Add("chip");
            // BindClass adds the "success" class only while CashierOn is true; the chip text still
            // comes from CashierText.
            statusChip.BindClass("success", new Binding("CashierOn"), null);
            // Only the cashier chip can be hidden; the staff chip beside it has no visibility
            // binding and always shows when the body does.
            statusChip.Bind(Visual.IsVisibleProperty, new Binding("ShowCashier"));
            chips.Children.Add(statusChip);
            var periodText = new TextBlock();
            periodText.Bind(TextBlock.TextProperty, new Binding("StaffText"));
            var periodChip = new Border { Child = periodText };
            periodChip.Classes.Add("chip");
            chips.Children.Add(periodChip);
            body.Children.Add(chips);

            // Main chart row
            var mainRow = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,16,*") };

            // The row grid is "2*,16,*": after the fixed 16-pixel gutter the chart takes two
            // thirds and the side column one third, e.g. 916 px wide gives 600, 16 and 300.
            var chartStack = new StackPanel { Spacing = 14 };
            var chartPanel = new Border { Padding = new Thickness(22), Child = chartStack };
            chartPanel.Classes.Add("panel");

            var metrics = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // All metric buttons share SetMetricCommand and differ only in the string parameter
            // and the flag that highlights them; see MetricButton.
            metrics.Children.Add(MetricButton("IsSales", "Sales", "ins.dash_sales"));
            var profitButton = MetricButton("IsProfit", "Profit", "ins.dash_profit");
            // The profit metric is hidden by the same ShowProfit flag that hides the margin panel
            // at 162, so profit data is offered or withheld in both places together.
            profitButton.Bind(Visual.IsVisibleProperty, new Binding("ShowProfit"));
            metrics.Children.Add(profitButton);
            metrics.Children.Add(MetricButton("IsTransactions", "Transactions", "ins.dash_transactions"));
            chartStack.Children.Add(metrics);

            var metricTitle = Caption();
            metricTitle.Bind(TextBlock.TextProperty, new Binding("MetricLabel"));
            var metricValue = new TextBlock();
            metricValue.Classes.Add("bigvalue");
            metricValue.Bind(TextBlock.TextProperty, new Binding("BigValue"));
            var metricDelta = new ContentControl();
            // Content is bound rather than text, so when the value is a DeltaInfo the template
            // registered at 20 draws it as a toned chip.
            metricDelta.Bind(ContentControl.ContentProperty, new Binding("Delta"));
            var metricSubtitle = Caption();
            metricSubtitle.Bind(TextBlock.TextProperty, new Binding("Compare"));
            chartStack.Children.Add(new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    metricTitle,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { metricValue, metricDelta } },
                    metricSubtitle
                }
            });

            // The chart and its empty note overlap in a fixed 230-pixel Panel; HasTrend and its
            // negation make exactly one of them visible, so the card keeps its height either way.
            var chartHost = new Panel { Height = 230 };
            var chart = new Chart { Kind = ChartKind.Area };
            chart.Bind(Chart.DataProperty, new Binding("Trend"));
            chart.Bind(Visual.IsVisibleProperty, new Binding("HasTrend"));
            chartHost.Children.Add(chart);
            var chartEmptyText = MutedText();
            chartEmptyText.TextWrapping = TextWrapping.Wrap;
            chartEmptyText.Bind(TextBlock.TextProperty, new Binding("TrendNote"));
            var chartEmpty = Inset(chartEmptyText);
            chartEmpty.VerticalAlignment = VerticalAlignment.Center;
            // The leading "!" negates the bound boolean, so the note shows exactly when the chart
            // is hidden.
            chartEmpty.Bind(Visual.IsVisibleProperty, new Binding("!HasTrend"));
            chartHost.Children.Add(chartEmpty);
            chartStack.Children.Add(chartHost);

            var legend = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(BuildLegendPanel),
                ItemTemplate = new FuncDataTemplate<LegendItem>((_, _) => BuildLegendItem())
            };
            legend.Bind(ItemsControl.ItemsSourceProperty, new Binding("Legend"));
            chartStack.Children.Add(legend);

            // Four columns match the four cards, so they fill one row at equal width; only the
            // Average card passes trim=true, because its value may be too long for a quarter of
            // the width.
            var stats = new UniformGrid { Columns = 4, ColumnSpacing = 10 };
            stats.Children.Add(StatCard("ins.dash_transactions", "tip.kpi.transactions", "Transactions", false));
            stats.Children.Add(StatCard("ins.dash_avg", "tip.kpi.avg", "Average", true));
            stats.Children.Add(StatCard("ins.dash_items", "tip.kpi.items", "ItemsSold", false));
            stats.Children.Add(StatCard("ins.dash_new_customers", "tip.kpi.new_customers", "NewCustomers", false));
            chartStack.Children.Add(stats);

            mainRow.Children.Add(chartPanel);

            // Margin column
            var sideColumn = new StackPanel { Spacing = 16 };
            // Column 2 skips the 16-pixel gutter at column 1 of the "2*,16,*" grid.
            Grid.SetColumn(sideColumn, 2);

            var marginStack = new StackPanel { Spacing = 14 };
            var marginPanel = new Border { Padding = new Thickness(22), Child = marginStack };
            marginPanel.Classes.Add("panel");
            // With ShowProfit false the whole margin panel collapses and the side column holds
            // only the Payments content.
            marginPanel.Bind(Visual.IsVisibleProperty, new Binding("ShowProfit"));
            marginStack.Children.Add(Section("ins.dash_margin"));

            var ring = new Ring();
            // Ring draws MarginFraction, and MarginNegative flags a negative margin, which Ring
            // can then draw differently.
            ring.Bind(Ring.FractionProperty, new Binding("MarginFraction"));
            ring.Bind(Ring.NegativeProperty, new Binding("MarginNegative"));
            var marginText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            marginText.Classes.AddRange(new[] { "h2", "num" });
            marginText.Bind(TextBlock.TextProperty, new Binding("MarginText"));
            var ofSales = Caption();
            ofSales.HorizontalAlignment = HorizontalAlignment.Center;
            Localize(ofSales, TextBlock.TextProperty, "ins.dash_of_sales");
            // A 112-pixel square Panel stacks the ring and the centered text on top of each other,
            // so the percentage sits inside the ring.
            var ringHost = new Panel
            {
                Width = 112,
                Height = 112,
                Children =
                {
                    ring,
                    new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { marginText, ofSales } }
                }
            };

            var profitCaption = Caption();
            Localize(profitCaption, TextBlock.TextProperty, "ins.dash_profit");
            var profitValue = StrongNumber("ProfitText");
            var profitDelta = new ContentControl { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
            // Like metricDelta at 110, this shows a DeltaInfo as a chip through the template added
            // at 20.
            profitDelta.Bind(ContentControl.ContentProperty, new Binding("ProfitDelta"));
            var salesCaption = Caption();
            Localize(salesCaption, TextBlock.TextProperty, "ins.dash_sales");
            var salesValue = StrongNumber("SalesText");
            var figures = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 10,
                Children =
                {
                    new StackPanel { Children = { profitCaption, profitValue, profitDelta } },
                    new StackPanel { Children = { salesCaption, salesValue } }
                }
            };

            marginStack.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, Children = { ringHost, figures } });
            sideColumn.Children.Add(marginPanel);

            var sidePanel = new ContentControl();
            // Payments is shown through ContentControl content, so its layout comes from whichever
            // data template matches the bound object's type, not from this method.
            sidePanel.Bind(ContentControl.ContentProperty, new Binding("Payments"));
            sideColumn.Children.Add(sidePanel);

            mainRow.Children.Add(sideColumn);
            body.Children.Add(mainRow);

            // KPI cards
            var kpis = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(BuildKpiPanel),
                ItemTemplate = new FuncDataTemplate<KpiViewModel>((_, _) => BuildKpiItem())
            };
            kpis.Bind(ItemsControl.ItemsSourceProperty, new Binding("Kpis"));
            body.Children.Add(kpis);

            // Peak hours row
            var peakRow = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,16,*") };
            // The peak row reuses the "2*,16,*" split of the main row so its panels line up with
            // the chart and side columns above.
            var peakStack = new StackPanel { Spacing = 14 };
            var peakPanel = new Border { Padding = new Thickness(22), Child = peakStack };
            peakPanel.Classes.Add("panel");

            var peakHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var peakTitle = Section("ins.dash_peak");
            peakTitle.VerticalAlignment = VerticalAlignment.Center;
            peakHeader.Children.Add(peakTitle);
            var peakText = new TextBlock();
            peakText.Bind(TextBlock.TextProperty, new Binding("PeakText"));
            var peakChip = new Border { Child = peakText };
            // Column 1 of the "*,Auto" header puts the accent chip at the right edge at natural
            // width; HasPeak hides it when there is no peak to show.
            Grid.SetColumn(peakChip, 1);
            peakChip.Classes.AddRange(new[] { "chip", "accent" });
            peakChip.Bind(Visual.IsVisibleProperty, new Binding("HasPeak"));
            peakHeader.Children.Add(peakChip);
            peakStack.Children.Add(peakHeader);

            var heat = new HeatGrid();
            heat.Bind(HeatGrid.DataProperty, new Binding("Heat"));
            heat.Bind(Visual.IsVisibleProperty, new Binding("HasHeat"));
            peakStack.Children.Add(heat);

            var heatEmptyText = MutedText();
            Localize(heatEmptyText, TextBlock.TextProperty, "ins.dash_empty_sales");
            var heatEmpty = Inset(heatEmptyText);
            // As with the chart, the negated HasHeat binding shows this inset exactly when the
            // heat grid is hidden.
            heatEmpty.Bind(Visual.IsVisibleProperty, new Binding("!HasHeat"));
            peakStack.Children.Add(heatEmpty);
            peakRow.Children.Add(peakPanel);

            var peakSide = new ContentControl();
            Grid.SetColumn(peakSide, 2);
            // SalesMix, like Payments, gets its look from a data template matched to the bound
            // object's type.
            peakSide.Bind(ContentControl.ContentProperty, new Binding("SalesMix"));
            peakRow.Children.Add(peakSide);
            body.Children.Add(peakRow);

            // Bottom row
            var bottomRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*,16,*") };
            // The bottom grid is "*,16,*,16,*": three equal panels in columns 0, 2 and 4, with
            // 16-pixel gutters at 1 and 3.
            var bottomLeft = new ContentControl();
            bottomLeft.Bind(ContentControl.ContentProperty, new Binding("TopProducts"));
            bottomRow.Children.Add(bottomLeft);

            var lowStack = new StackPanel { Spacing = 14 };
            // Top alignment lets each bottom panel keep its own content height instead of
            // stretching to the tallest cell in the row.
            var lowPanel = new Border { Padding = new Thickness(22), VerticalAlignment = VerticalAlignment.Top, Child = lowStack };
            Grid.SetColumn(lowPanel, 2);
            lowPanel.Classes.Add("panel");
            lowStack.Children.Add(Section("ins.dash_low_stock"));
            var lowEmptyText = MutedText();
            lowEmptyText.TextWrapping = TextWrapping.Wrap;
            Localize(lowEmptyText, TextBlock.TextProperty, "ins.dash_empty_stocks");
            var lowEmpty = Inset(lowEmptyText);
            // The empty inset follows LowEmpty and the rows follow LowStock, two separate
            // bindings; the view does not derive one from the other.
            lowEmpty.Bind(Visual.IsVisibleProperty, new Binding("LowEmpty"));
            lowStack.Children.Add(lowEmpty);
            var lowRows = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(BuildLowStockPanel),
                ItemTemplate = new FuncDataTemplate<LowRow>((_, _) => BuildLowStockItem())
            };
            lowRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("LowStock"));
            lowStack.Children.Add(lowRows);
            bottomRow.Children.Add(lowPanel);

            var activityStack = new StackPanel { Spacing = 14 };
            var activityPanel = new Border { Padding = new Thickness(22), VerticalAlignment = VerticalAlignment.Top, Child = activityStack };
            Grid.SetColumn(activityPanel, 4);
            activityPanel.Classes.Add("panel");
            activityStack.Children.Add(Section("ins.dash_activity"));
            var activityEmptyText = MutedText();
            activityEmptyText.TextWrapping = TextWrapping.Wrap;
            Localize(activityEmptyText, TextBlock.TextProperty, "ins.dash_empty_activity");
            var activityEmpty = Inset(activityEmptyText);
            // ActivityEmpty and the Activity list at 302 are also bound separately, as in the
            // low-stock panel.
            activityEmpty.Bind(Visual.IsVisibleProperty, new Binding("ActivityEmpty"));
            activityStack.Children.Add(activityEmpty);
            var activityRows = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(BuildActivityPanel),
                ItemTemplate = new FuncDataTemplate<ActivityRow>((_, _) => BuildActivityItem())
            };
            activityRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Activity"));
            activityStack.Children.Add(activityRows);
            bottomRow.Children.Add(activityPanel);
            body.Children.Add(bottomRow);

            // Footer
            var footer = new ContentControl();
            footer.Bind(ContentControl.ContentProperty, new Binding("Shifts"));
            // Even when Shifts has content, the footer stays hidden unless HasShifts is true.
            footer.Bind(Visual.IsVisibleProperty, new Binding("HasShifts"));
            body.Children.Add(footer);
        }

        /// <summary>
        /// Builds one toggle-like pill: the "on" class tracks the boolean at activePath and a click
        /// sends parameter to SetMetricCommand. For example ("IsProfit", "Profit", ...) is
        /// highlighted while IsProfit is true and passes "Profit" when pressed; the view model must
        /// flip the flag for the highlight to move.
        /// </summary>
        private static Button MetricButton(string activePath, string parameter, string labelKey)
        {
            var button = new Button { CommandParameter = parameter };
            button.Classes.AddRange(new[] { "pill", "small" });
            button.BindClass("on", new Binding(activePath), null);
            button.Bind(Button.CommandProperty, new Binding("SetMetricCommand"));
            Localize(button, ContentControl.ContentProperty, labelKey);
            return button;
        }

        /// <summary>
        /// Builds a KPI card: a localized caption with an info hint whose tooltip and automation
        /// name come from tipKey, and a value bound to valuePath. With trim set, the value gets the
        /// "trim" class and character ellipsis so a long string cuts off with "…" instead of
        /// widening the card.
        /// </summary>
        private static Border StatCard(string captionKey, string tipKey, string valuePath, bool trim)
        {
            var caption = Caption();
            caption.VerticalAlignment = VerticalAlignment.Center;
            Localize(caption, TextBlock.TextProperty, captionKey);

            // Icon can return null, and then the hint shows an empty icon while its tooltip still
            // works.
            var hint = new Border { Child = new PathIcon { Data = Icon("Icon.CircleInfo") } };
            hint.Classes.Add("hint");
            Localize(hint, ToolTip.TipProperty, tipKey);
            Localize(hint, AutomationProperties.NameProperty, tipKey);

            var value = new TextBlock();
            value.Classes.Add("statvalue");
            if (trim)
            {
                value.Classes.Add("trim");
                value.TextTrimming = TextTrimming.CharacterEllipsis;
            }
            value.Bind(TextBlock.TextProperty, new Binding(valuePath));

            var card = new Border
            {
                Child = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { caption, hint } },
                        value
                    }
                }
            };
            card.Classes.Add("stat");
            return card;
        }

        /// <summary>
        /// Caption, Section, MutedText, StrongNumber and Inset only add style classes and, where
        /// given, a binding or localized text, so the look of each kind stays defined by one class
        /// set.
        /// </summary>
        private static TextBlock Caption()
        {
            var text = new TextBlock();
            text.Classes.Add("caption");
            return text;
        }

        private static TextBlock Section(string key)
        {
            var text = new TextBlock();
            text.Classes.Add("section");
            Localize(text, TextBlock.TextProperty, key);
            return text;
        }

        private static TextBlock MutedText()
        {
            var text = new TextBlock();
            text.Classes.AddRange(new[] { "body", "muted" });
            return text;
        }

        /// <summary>
        /// The "num" class is shared with the margin percentage and activity times, so numeric text
        /// can be styled alike across panels.
        /// </summary>
        private static TextBlock StrongNumber(string path)
        {
            var text = new TextBlock();
            text.Classes.AddRange(new[] { "strong", "num" });
            text.Bind(TextBlock.TextProperty, new Binding(path));
            return text;
        }

        /// <summary>
        /// Each inset gets fixed 16-pixel padding and the "inset" class, so every empty-state box
        /// looks the same.
        /// </summary>
        private static Border Inset(Control child)
        {
            var border = new Border { Padding = new Thickness(16), Child = child };
            border.Classes.Add("inset");
            return border;
        }

        /// <summary>
        /// The chip's bindings resolve against the DeltaInfo it displays: Text gives the label, and
        /// Tone goes through two separate converters, one per class. A tone that neither converter
        /// accepts leaves a plain chip; which tones count is decided in Conv.
        /// </summary>
        private static Control BuildDeltaView()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            var chip = new Border { Child = text, VerticalAlignment = VerticalAlignment.Center };
            chip.Classes.Add("chip");
            chip.BindClass("success", new Binding("Tone") { Converter = Conv.IsSuccess }, null);
            chip.BindClass("danger", new Binding("Tone") { Converter = Conv.IsDanger }, null);
            return chip;
        }

        /// <summary>
        /// These wrappers adapt DashboardTemplates factories to parameterless template delegates,
        /// passing null! as the unused argument; the casts throw InvalidCastException if a factory
        /// returns something other than the expected Panel or Control.
        /// </summary>
        private static Panel BuildLegendPanel() => (Panel)DashboardTemplates.LegendPanel(null!);

        private static Control BuildLegendItem() => (Control)DashboardTemplates.LegendItem(null!);

        private static Panel BuildKpiPanel() => (Panel)DashboardTemplates.KpiPanel(null!);

        private static Control BuildKpiItem() => (Control)DashboardTemplates.KpiItem(null!);

        private static Panel BuildLowStockPanel() => (Panel)DashboardTemplates.LowStockPanel(null!);

        private static Control BuildLowStockItem() => (Control)DashboardTemplates.LowStockItem(null!);

        private static Panel BuildActivityPanel() => (Panel)DashboardTemplates.ActivityPanel(null!);

        /// <summary>
        /// Activity rows are built here as a three-column grid: a tone dot, a stretching title and
        /// status stack, and a right-aligned time. Its bindings (Tone, Ref, Status, Time) resolve
        /// against each ActivityRow item.
        /// </summary>
        private static Control BuildActivityItem()
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            var dot = new Dot { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
            dot.Bind(Dot.ToneProperty, new Binding("Tone"));
            grid.Children.Add(dot);
            var texts = new StackPanel { Margin = new Thickness(10, 0, 10, 0) };
            Grid.SetColumn(texts, 1);
            // Prefix ellipsis cuts off the start of a long Ref, so its distinguishing end stays
            // visible.
            var title = new TextBlock { FontSize = 13, TextTrimming = TextTrimming.PrefixCharacterEllipsis };
            title.Classes.AddRange(new[] { "strong", "trim" });
            title.Bind(TextBlock.TextProperty, new Binding("Ref"));
            texts.Children.Add(title);
            var subtitle = Caption();
            subtitle.Bind(TextBlock.TextProperty, new Binding("Status"));
            texts.Children.Add(subtitle);
            grid.Children.Add(texts);
            var value = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(value, 2);
            value.Classes.AddRange(new[] { "caption", "num" });
            value.Bind(TextBlock.TextProperty, new Binding("Time"));
            grid.Children.Add(value);
            return grid;
        }

        /// <summary>
        /// Null-conditional access and the "as" cast give null when there is no current application
        /// or the resource is not a Geometry, instead of throwing.
        /// </summary>
        private static Geometry Icon(string key) =>
            Application.Current?.FindResource(key) as Geometry;

        /// <summary>
        /// Asks T for the value under key. If it returns a BindingBase, the property is bound and
        /// follows later changes; any other value is set once and does not update afterwards.
        /// </summary>
        private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            var value = new T(key).ProvideValue(null);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
