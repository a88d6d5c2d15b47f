using System.Text.Json.Nodes;
using Lorbenia.Core.Insight;
using Lorbenia.Desktop.ViewModels;
using Xunit;

namespace Lorbenia.Tests.Reports;

/// <summary>The rules the reports rest on: date spans, the query a report sends, its tables, the figures'
/// comparison and tone, and what a role without cost is left with.</summary>
public class InsightRulesTests
{
    /// <summary>
    /// A fixed day keeps every span exact: 2026 is not a leap year, so last month ends on 28
    /// February, and 14 February to 15 March counts 15 + 15 = 30 days.
    /// </summary>
    static readonly DateOnly Day = new(2026, 3, 15);

    [Theory]
    [InlineData(Preset.Today, "2026-03-15", "2026-03-15")]
    [InlineData(Preset.Yesterday, "2026-03-14", "2026-03-14")]
    [InlineData(Preset.Last7, "2026-03-09", "2026-03-15")]
    [InlineData(Preset.Last30, "2026-02-14", "2026-03-15")]
    [InlineData(Preset.ThisMonth, "2026-03-01", "2026-03-15")]
    [InlineData(Preset.LastMonth, "2026-02-01", "2026-02-28")]
    public void A_preset_spans_its_days_both_ends_included(Preset preset, string from, string to) =>
        Assert.Equal($"from={from}&to={to}", DateSpan.Of(preset, Day).Query);

    [Fact]
    public void A_custom_span_typed_backwards_is_the_span_meant_and_without_dates_is_today()
    {
        // The dates are given as 9 January then 2 January. The span comes out as 2 to 9 January,
        // not as an empty span.
        Assert.Equal("from=2026-01-02&to=2026-01-09", DateSpan.Of(Preset.Custom, Day, (new(2026, 1, 9), new(2026, 1, 2))).Query);
        // A custom preset given no dates falls back to the single day, exactly as Today does.
        Assert.Equal(DateSpan.Of(Preset.Today, Day).Query, DateSpan.Of(Preset.Custom, Day).Query);
    }

    [Fact]
    public void A_report_sends_only_what_it_uses_under_its_own_names()
    {
        var span = DateSpan.Of(Preset.Today, Day);
        // sort=turnover_desc is sent even though no choice was passed. The search is trimmed from
        // " kopi " to "kopi", and the outlet goes out as store_id.
        Assert.Equal("from=2026-03-15&to=2026-03-15&store_id=s1&sort=turnover_desc&search=kopi&category_id=c1",
            Specs.Ito.Query(span, "s1", new Dictionary<string, string>(), " kopi ", "c1"));
        // Inventory sends no dates, names the outlet "store", and passes the status choice under
        // its own key.
        Assert.Equal("store=s1&status=low", Specs.Inventory.Query(span, "s1", new Dictionary<string, string> { ["status"] = "low" }, "", ""));
        Assert.Equal("", Specs.Insights.Query(span, "s1", new Dictionary<string, string>(), "", ""));
        // An empty outlet is left out, not sent as "store_id=".
        Assert.Equal("from=2026-03-15&to=2026-03-15", Specs.Z.Query(span, "", new Dictionary<string, string>(), "", ""));
    }

    [Fact]
    public void Table_columns_are_money_and_summed_unless_said_otherwise()
    {
        var sales = Specs.Sales.Tables[0];
        Assert.True(sales.Totals);
        Assert.All(sales.Cols.Skip(2), c => Assert.Equal((Kind.Money, true), (c.Kind, c.Sum)));
        Assert.False(Specs.Inventory.Tables[0].Totals);
        // Text amounts are summed as numbers: 3 + "4" gives 7.
        Assert.Equal(7, Specs.Total([new JsonObject { ["qty"] = 3 }, new JsonObject { ["qty"] = "4" }], new Col("qty", "")));
    }

    [Theory]
    [InlineData(0, 5, "out", 0)]
    [InlineData(3, 5, "low", 300)]
    [InlineData(8, 5, "in", 800)]
    [InlineData(8, 0, "in", 800)]
    public void A_stock_row_gets_its_status_and_value_at_cost(double qty, double alert, string status, double value)
    {
        // Value is qty × avg_cost, so 3 × 100 = 300. A zero quantity is "out" whatever the alert
        // level, and an alert of 0 never marks a row "low".
        var row = Specs.StockStatus(new JsonObject { ["qty"] = qty, ["stock_alert"] = alert, ["avg_cost"] = 100 });
        Assert.Equal(status, row["status"]!.ToString());
        Assert.Equal(value, (double)row["value"]!);
    }

    [Theory]
    [InlineData(0, 0, null, "-", "neutral", "neutral")]
    [InlineData(150, 0, 100, "+100%", "success", "danger")]
    [InlineData(169.49, 100, 69, "+69%", "success", "danger")]
    [InlineData(30.51, 100, -69, "-69%", "danger", "success")]
    public void A_change_is_rounded_half_up_and_its_tone_follows_whether_more_is_better(double now, double before, int? pct, string text, string tone, string inverse)
    {
        // Growth from 0 has no percentage and caps at +100%. 169.49 against 100 is 69.49%, which
        // shows as 69. A fall gives -69, and inverse swaps the tones.
        Assert.Equal(pct, Change.Delta(now, before));
        Assert.Equal(new DeltaInfo(text, tone), Cards.Delta(now, before));
        Assert.Equal(inverse, Cards.Delta(now, before, inverse: true).Tone);
    }

    [Fact]
    public void Without_cost_a_report_loses_its_cost_widgets_series_columns_and_emptied_charts()
    {
        var items = Specs.Products.WithoutCost();
        Assert.DoesNotContain(items.Widgets, w => ReportSpec.CostLabels.Contains(w.Label));
        Assert.Equal(["name", "qty", "revenue"], items.Tables[0].Cols.Select(c => c.Key));
        Assert.Equal(["total"], Assert.IsType<Bars>(Assert.Single(Specs.Overview.WithoutCost().Visuals)).Series.Select(s => s.Key));
        Assert.Equal(["income"], Specs.Pnl.WithoutCost().Visuals.OfType<Lines>().SelectMany(l => l.Series).Select(s => s.Key));
        // Only insights built on cost are dropped for a role without cost. A revenue insight
        // stays.
        Assert.True(Specs.CostInsight("gross_margin") && Specs.CostInsight("dead_stock_capital") && !Specs.CostInsight("revenue_trend"));
    }
}
