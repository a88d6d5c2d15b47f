using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Headless.XUnit;
using Lorbenia.Core.Insight;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Lorbenia.Desktop.Views;
using Lorbenia.Tests.Chat;
using Xunit;
using State = Lorbenia.Api.State;

namespace Lorbenia.Tests.Reports;

/// <summary>The dashboard, the reports and the analytics hub as the workspace creates them, signed in as the seed's
/// manager against the API stand-in, over sales each test records through the till's own call.</summary>
[Collection("till")]
public class ReportsTests
{
    /// <summary>Sales of water (p3) at the first outlet, one per quantity, as a till sends them; disposing takes
    /// them and their stock moves back out of the stand-in.</summary>
    sealed class Sold(State api, List<string> ids) : IDisposable
    {
        /// <summary>
        /// Each quantity becomes its own sale, paid qty × 5_000_00. Each sale gets a fresh
        /// client_ref so none is taken as a repeat of another.
        /// </summary>
        public static async Task<Sold> Of(State api, params int[] qtys)
        {
            var ids = new List<string>();
            foreach (var qty in qtys)
                ids.Add((await Services.Api.Post("/pos/sales", new JsonObject
                {
                    ["client_ref"] = Guid.NewGuid().ToString("N"), ["store_id"] = "s1", ["payment_method"] = "cash", ["paid"] = qty * 5_000_00,
                    ["items"] = new JsonArray(new JsonObject { ["product_id"] = "p3", ["qty"] = qty }),
                }))["sale"]!["id"]!.ToString());
            return new(api, ids);
        }

        public void Dispose()
        {
            // Moves are matched by their reference to the sale id. Other tests share this state,
            // so both lists are trimmed under its lock.
            lock (api.Gate)
            {
                api.Sales.RemoveAll(s => ids.Contains(s.Id));
                api.Moves.RemoveAll(m => ids.Contains(m.Reference));
            }
        }
    }

    /// <summary>Signed in, with the theme App.axaml includes: the dashboard's cards take their icons from it.</summary>
    static async Task<State> SignedIn()
    {
        // Every test shares one Application, so the theme is merged only once. Its Icon.Receipt
        // resource tells whether it is already there.
        if (!Application.Current!.TryGetResource("Icon.Receipt", null, out _))
            Application.Current.Resources.MergedDictionaries.Add(
                (IResourceProvider)AvaloniaXamlLoader.Load(new Uri("avares://Lorbenia.Desktop/Themes/Theme.axaml")));
        return await Till.SignedIn();
    }

    static async Task<ReportsViewModel> Open(bool analytics, string id)
    {
        var page = new ReportsViewModel(analytics);
        // Picking only works once the tabs have loaded.
        await Till.Until(() => page.Tabs.Count > 0 && !page.Loading);
        page.PickCommand.Execute(id);
        // A paid report may lock instead of loading, so the wait also ends on Locked.
        await Till.Until(() => !page.Loading && (page.HasContent || page.Locked));
        return page;
    }

    [AvaloniaFact]
    public async Task The_dashboard_reads_the_range_and_outlet_asked_and_switches_its_metric()
    {
        var api = await SignedIn();
        var dash = new DashboardViewModel();
        dash.Filter.PickCommand.Execute("Today");
        await Till.Until(() => dash.HasData && !dash.Loading);
        // The counts are read before and after because earlier sales stay in the shared state.
        // Only the two sales added here are counted: 2 + 3 as quantities, but +2 transactions.
        var before = int.Parse(dash.Transactions);
        using var sold = await Sold.Of(api, 2, 3);
        await dash.Load();
        Assert.Equal((before + 2).ToString(), dash.Transactions);
        Assert.Contains(dash.TopProducts!.Rows, r => r.Name == "Air Mineral 600ml");
        Assert.Equal(dash.SalesText, dash.BigValue);

        dash.SetMetricCommand.Execute("Profit");
        Assert.Equal((L.T("ins.dash_profit"), dash.ProfitText), (dash.MetricLabel, dash.BigValue));

        // The second outlet has no sales today. Its transactions drop to "0" and the big value
        // reads as zero money.
        dash.Filter.Store = dash.Filter.Stores.Single(s => s.Value == "s2");
        await Till.Until(() => dash.Transactions == "0");
        Assert.Equal(InsightFormat.Money(0), dash.BigValue);
    }

    [AvaloniaFact]
    public async Task A_report_reads_its_range_outlet_pickers_and_search()
    {
        var api = await SignedIn();
        using var sold = await Sold.Of(api, 4);
        var page = await Open(false, "products");
        page.Filter.PickCommand.Execute("Today");
        // A filter change reloads without blocking, so the rows are polled for.
        await Till.Until(() => page.Tables.Single().Rows.Any(r => r.Cells[0].Text == "Air Mineral 600ml"));
        Assert.Contains(page.Tables[0].Header.Cells, c => c.Text == L.T("ins.col_cost"));
        page.Filter.Store = page.Filter.Stores.Single(s => s.Value == "s2");
        await Till.Until(() => page.Tables.Single().IsEmpty);

        page.Filter.Store = page.Filter.Stores.Single(s => s.Value == "s1");
        page.PickCommand.Execute("inventory");
        await Till.Until(() => page.Tables.Count == 1 && page.Tables[0].Rows.Length > 2);
        // Inventory has a single picker, and its "low" option filters the status.
        page.Filter.Choices.Single().Selected = page.Filter.Choices[0].Options.Single(o => o.Value == "low");
        // The last cell is the status column, so every row must read as low.
        await Till.Until(() => page.Tables.Count == 1 && page.Tables[0].Rows.All(r => r.Cells[^1].Text == L.T("ins.st_low")));
        page.Filter.Search = "Roti";
        await Till.Until(() => page.Tables.Count == 1 && page.Tables[0].Rows.Length == 1);
        Assert.Equal("Roti Bakar Cokelat", page.Tables[0].Rows[0].Cells[0].Text);
    }

    [AvaloniaFact]
    public async Task A_role_that_may_not_see_cost_gets_its_reports_without_cost()
    {
        var api = await SignedIn();
        // The grant is flipped under the lock and restored in finally. Otherwise later tests in
        // the collection would lose cost as well.
        lock (api.Gate) api.Roles["manager"].Grants["catalog.cost"] = false;
        try
        {
            // Forced, so the session drops the permissions it already holds.
            await Services.Session.RefreshPermissions(force: true);
            var page = await Open(false, "products");
            Assert.DoesNotContain(page.Tables[0].Header.Cells, c => c.Text == L.T("ins.col_cost") || c.Text == L.T("ins.col_profit"));
            Assert.DoesNotContain(page.Widgets, w => w.Label == L.T("ins.w_avg_margin"));
        }
        finally
        {
            lock (api.Gate) api.Roles["manager"].Grants["catalog.cost"] = true;
        }
    }

    [AvaloniaFact]
    public async Task The_analytics_hub_shows_its_reports_and_locks_the_paid_ones_until_the_add_on_is_on()
    {
        var api = await SignedIn();
        using var sold = await Sold.Of(api, 1);
        var hub = await Open(true, "overview");
        Assert.Equal(["Sinar Jaya Pusat", "Sinar Jaya Cabang Timur"], hub.Tables[0].Rows.Select(r => r.Cells[0].Text));
        hub.PickCommand.Execute("cashflow");
        // The cashflow report is done loading once it shows three widgets.
        await Till.Until(() => hub.Widgets.Count == 3);
        hub.PickCommand.Execute("ito");
        await Till.Until(() => hub.Locked);
        Assert.Equal(L.T("ins.rep_locked_body", L.T("ins.rep_ito")), hub.LockedBody);

        // Both add-ons are turned on together. The finally clears every entitlement, leaving none
        // on.
        lock (api.Gate) (api.Entitlements["financial_ai"], api.Entitlements["ito"]) = (true, true);
        try
        {
            var ito = await Open(true, "ito");
            Assert.Contains(ito.Tables[0].Rows, r => r.Cells[0].Text == "Air Mineral 600ml" && r.Cells[^1].Text == L.T("ins.st_slow"));
            var insights = await Open(true, "insights");
            Assert.True(insights.IsInsights);
            Assert.Contains(insights.Insights, i => i.Title.StartsWith(L.T("ins.top_title", ""), StringComparison.Ordinal));
            // The forecast insight arrives after the others, so it is waited for, not asserted
            // straight away.
            await Till.Until(() => insights.Insights.Any(i => i.Title == L.T("ins.fc_title", 30)));
            Assert.Contains(insights.Insights, i => i.Title == L.T("ins.ai_title") && i.Detail.Contains("Rp"));
        }
        finally
        {
            lock (api.Gate) api.Entitlements.Clear();
        }
    }

    [AvaloniaFact]
    public async Task The_z_reports_method_table_sums_to_its_paid_figure_after_a_due_is_settled()
    {
        var api = await SignedIn();
        // Settles 45_000_00 of sale2's due by QRIS. The finally puts Paid back to 30_000_00 and
        // removes the settlement so reruns start alike.
        await Services.Api.Post("/sales/sale2/payments", new JsonObject { ["method"] = "qris", ["amount"] = 45_000_00, ["client_ref"] = Guid.NewGuid().ToString("N") });
        try
        {
            var page = await Open(false, "z");
            // The method table's totals row must equal the paid widget, settlements included.
            Assert.Equal(page.Widgets.Single(w => w.Label == L.T("ins.z_paid")).Value, page.Tables[0].Totals!.Cells[^1].Text);
            Assert.Contains(page.Tables[0].Rows, r => r.Cells[^1].Text == InsightFormat.Money(45_000_00));
        }
        finally
        {
            lock (api.Gate)
            {
                api.Sales.Single(s => s.Id == "sale2").Paid = 30_000_00;
                api.Settlements.RemoveAll(p => p["sale_id"]?.ToString() == "sale2");
            }
        }
    }

    [AvaloniaFact]
    public async Task Net_profit_after_a_sale_returned_in_full_is_the_profit_of_the_sales_kept_and_the_widgets_add_up_to_it()
    {
        var api = await SignedIn();
        using var kept = await Sold.Of(api, 1);
        var page = await Open(true, "pnl");
        string Widget(string label) => page.Widgets.Single(w => w.Label == L.T(label)).Value;
        var (net, income) = (Widget("ins.w_net_profit"), Widget("ins.w_income"));
        // This sale is returned in full below. Income moves, but net profit must stay at what the
        // kept sale alone gave.
        using var back = await Sold.Of(api, 2);
        string id;
        lock (api.Gate) id = api.Sales.Last().Id;
        await Services.Api.Post($"/sales/{id}/refund", new JsonObject { ["reason"] = "Returned", ["cash_outside"] = true });
        await page.Load();
        Assert.NotEqual(income, Widget("ins.w_income"));
        Assert.Equal(net, Widget("ins.w_net_profit"));
        // Only the digits are kept, with the sign taken from a minus. Grouping and currency text
        // then don't matter, since every figure shares one unit.
        long Rp(string label) => (Widget(label).Contains('-') ? -1 : 1) * long.Parse(string.Concat(Widget(label).Where(char.IsDigit)));
        // Gross profit is income − COGS, and net profit is gross profit − refunds/returns −
        // expenses.
        Assert.Equal(Rp("ins.w_income") - Rp("ins.w_cogs"), Rp("ins.w_gross_profit"));
        Assert.Equal(Rp("ins.w_gross_profit") - Rp("ins.w_refund_return") - Rp("ins.w_expenses"), Rp("ins.w_net_profit"));
    }

    [AvaloniaFact]
    public async Task An_empty_range_shows_the_empty_state()
    {
        await SignedIn();
        var page = await Open(false, "sales");
        page.Filter.PickCommand.Execute("Custom");
        // A month with no sales, so every table, chart and count must show empty.
        page.Filter.From = new DateTime(2020, 1, 1);
        page.Filter.To = new DateTime(2020, 1, 31);
        // The sales report has two tables, and both must be empty before the checks.
        await Till.Until(() => page.Tables.Count == 2 && page.Tables.All(t => t.IsEmpty));
        Assert.All(page.Visuals, v => Assert.True(Assert.IsType<BarListCardViewModel>(v).IsEmpty));
        Assert.Equal("0", page.Widgets.Single(w => w.Label == L.T("ins.col_transactions")).Value);
    }

    [AvaloniaFact]
    public async Task The_owner_home_shows_the_dashboard_and_leads_to_analytics_and_reports()
    {
        await SignedIn();
        // The owner's PIN, which makes the owner home appear.
        await Services.Session.LoginPin("999999");
        await Branding.Use(Services.Session.TenantSettings);   // as App does when the tenant's settings arrive
        var workspace = new WorkspaceViewModel();
        try
        {
            await Till.Until(() => workspace.Home is OwnerHomeViewModel { Dashboard.HasData: true });
            var home = (OwnerHomeViewModel)workspace.Home!;
            var view = new OwnerHomeView { DataContext = home };
            var window = new Window { Content = view };
            // The window is shown so the view builds its logical tree, which the TextBlock search
            // below walks.
            window.Show();
            Assert.Contains(view.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == home.Dashboard.BigValue && t.Text.Length > 0);
            window.Close();
            home.GoCommand.Execute("analytics");
            Assert.Equal("analytics", workspace.Screen);
            workspace.GoHomeCommand.Execute(null);
            home.GoCommand.Execute("reports");
            Assert.Equal("reports", workspace.Screen);
            Assert.IsType<ReportsViewModel>(workspace.Page);
        }
        finally { workspace.Close(); }
    }

    [AvaloniaFact]
    public async Task Report_cells_are_written_by_their_kind_and_a_table_totals_its_summed_columns()
    {
        await SignedIn();
        Assert.Equal("-" + InsightFormat.Money(1_500_00), InsightFormat.Money(-1_500_00));
        Assert.Equal(L.T("pay.qris"), InsightFormat.Cell(Kind.Method, JsonValue.Create("qris")));
        // A method with no label is shown as its raw key.
        Assert.Equal("bank_x", InsightFormat.Cell(Kind.Method, JsonValue.Create("bank_x")));
        Assert.Equal(L.T("ins.st_low"), InsightFormat.Cell(Kind.Status, JsonValue.Create("low")));
        var rows = new JsonArray(new JsonObject { ["method"] = "cash", ["transactions"] = 2, ["total"] = 100_00 },
            new JsonObject { ["method"] = "qris", ["transactions"] = 1, ["total"] = 50_00 });
        var table = new TableViewModel(Specs.Sales.Tables[1], r => r, new JsonObject { ["by_method"] = rows });
        // Transactions 2 + 1 = 3 and totals 100_00 + 50_00 = 150_00. The method column carries the
        // totals label instead of a sum.
        Assert.Equal([L.T("ins.rep_totals"), "3", InsightFormat.Money(150_00)], table.Totals!.Cells.Select(c => c.Text));
        // The text column is left-aligned and the summed columns are right-aligned.
        Assert.Equal([false, true, true], table.Header.Cells.Select(c => c.Right));
    }
}
