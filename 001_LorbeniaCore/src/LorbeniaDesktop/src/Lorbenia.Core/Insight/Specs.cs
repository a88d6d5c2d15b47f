/*
 * Describes each report the insight screens can show as plain data instead of code. Each
 * ReportSpec pairs an id with localization keys, built as "ins.rep_" + id plus a "_hint" variant,
 * and an endpoint path. It then lists cards that read dotted paths such as "widgets.net", charts
 * and tables that each name an array key in the response, and optional filters. Specs also holds
 * two row helpers. StockStatus is wired in as the Inventory report's Prep step. Total sums one
 * column across rows. Analytics and Reports group the specs for the hub and report lists, and All
 * joins both.
 */
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Core.Insight;

/// <summary>
/// All fifteen reports as data: an endpoint plus a recipe of cards and columns.
/// </summary>
public static class Specs
{
    /// <summary>
    /// Shared by the payment-method tables of Z and Sales, so both show the same key, label and
    /// kind.
    /// </summary>
    private static readonly Col Method = new("method", "ins.col_method", Kind.Method, false);
    /// <summary>
    /// Reused as the transaction-count column in Overview, Z, Sales (both tables), Registers and
    /// Staff, so every one reads the "transactions" key the same way.
    /// </summary>
    private static readonly Col Txns = new("transactions", "ins.col_transactions", Kind.Int, true);

    /// <summary>Adds the stock status and the stock value to an inventory row.</summary>
    public static JsonObject StockStatus(JsonObject row)
    {
        // The status check reads both numbers once, before the row is cloned.
        double qty = row.Num("qty"), alert = row.Num("stock_alert");
        // Zero or negative stock is "out" whatever the alert level. "low" applies only when an
        // alert level is set above zero. For example, qty 3 with alert 5 gives "low", qty 3 with
        // alert 0 gives "in", and qty 0 gives "out". These three strings match the values of the
        // Inventory status picker.
        string status = qty <= 0 ? "out" : (alert > 0 && qty <= alert ? "low" : "in");
        // The new fields go onto a deep copy, so the caller's row node keeps only the fields it
        // came with.
        var clone = (JsonObject)row.DeepClone();
        clone["status"] = status;
        // Stock value is quantity times average cost, for example 4 × 2.5 = 10. A negative
        // quantity yields a negative value.
        clone["value"] = qty * row.Num("avg_cost");
        return clone;
    }

    /// <summary>Whether an insight of this kind reveals purchase cost (margin over cost of goods,
    /// capital tied in dead stock).</summary>
    public static bool CostInsight(string kind) => kind is "gross_margin" or "dead_stock_capital";

    /// <summary>
    /// Adds the column's key across all rows, so an empty sequence gives 0.
    /// </summary>
    public static double Total(IEnumerable<JsonObject> rows, Col col) =>
        rows.Sum(r => r.Num(col.Key));

    /// <summary>
    /// Builds the shared recipe behind the Products, Brands and Categories reports. The id supplies
    /// both localization keys, so "brands" yields "ins.rep_brands" and "ins.rep_brands_hint". The
    /// name argument labels the first table column, and widgetLabel labels the count card. The top
    /// chart and the table both read the "rows" array, ranking by "revenue".
    /// </summary>
    private static ReportSpec Items(string id, string path, string name, string widgetLabel) => new(id,
        "ins.rep_" + id, "ins.rep_" + id + "_hint", path)
    {
        Widgets =
        [
            new("widgets.count", widgetLabel, Kind.Int), new("widgets.units", "ins.w_units", Kind.Int),
            new("widgets.revenue", "ins.col_revenue", Kind.Money), new("widgets.cost", "ins.col_cost", Kind.Money),
            new("widgets.profit", "ins.col_profit", Kind.Money), new("widgets.avg_margin", "ins.w_avg_margin", Kind.Pct),
        ],
        Visuals = [new Top("ins.col_revenue", "rows", "name", "revenue", Kind.Money)],
        Tables =
        [
            new(null, "rows",
            [
                new("name", name, Kind.Text, false), new("qty", "ins.col_qty_sold", Kind.Int),
                new("revenue", "ins.col_revenue", Kind.Money), new("cost", "ins.col_cost", Kind.Money),
                new("profit", "ins.col_profit", Kind.Money), new("margin", "ins.col_margin", Kind.Pct, false),
            ]),
        ],
    };

    // Analytics hub

    public static readonly ReportSpec Overview = new("overview", "ins.rep_overview",
        "ins.rep_overview_hint", "/reports/overview")
    {
        Visuals = [new Bars("ins.rep_overview", "stores", "name",
            [new Ser("total", "ins.col_total_sales"), new Ser("profit", "ins.col_profit")], Kind.Text, Kind.Money)],
        Tables =
        [
            new(null, "stores", [new("name", "ins.col_store", Kind.Text, false), Txns,
                new("total", "ins.col_total_sales", Kind.Money), new("profit", "ins.col_profit", Kind.Money)]),
        ],
    };

    /// <summary>
    /// Inflow and outflow appear twice: as bars per entry of "groups", and as lines with net per
    /// date of "series". The group_by picker chooses between grouping by payment method and by
    /// store.
    /// </summary>
    public static readonly ReportSpec Cashflow = new("cashflow", "ins.rep_cashflow",
        "ins.rep_cashflow_hint", "/reports/cashflow")
    {
        Widgets =
        [
            new("widgets.inflow", "ins.w_inflow", Kind.Money), new("widgets.outflow", "ins.w_outflow", Kind.Money),
            new("widgets.net", "ins.w_net_cashflow", Kind.Money),
        ],
        Visuals =
        [
            new Bars("ins.rep_inflow_outflow", "groups", "group",
                [new Ser("inflow", "ins.col_inflow"), new Ser("outflow", "ins.col_outflow")], Kind.Method, Kind.Money),
            new Lines("ins.rep_net_over_time", "series", "date",
                [new Ser("inflow", "ins.col_inflow"), new Ser("outflow", "ins.col_outflow"), new Ser("net", "ins.col_net")],
                Kind.Date, Kind.Money),
        ],
        Tables =
        [
            new(null, "groups",
            [
                new("group", "ins.col_group", Kind.Method, false), new("inflow", "ins.col_inflow", Kind.Money),
                new("outflow", "ins.col_outflow", Kind.Money), new("net", "ins.col_net", Kind.Money),
            ]),
        ],
        Choices = [new Picker("group_by", "ins.group_by",
            ("payment_method", "ins.gb_payment"), ("store", "ins.col_store"))],
    };

    /// <summary>
    /// The chart and the table both read the "rows" array keyed by date. The table's money columns
    /// use the constructor's defaults instead of naming a kind.
    /// </summary>
    public static readonly ReportSpec Pnl = new("pnl", "ins.rep_pnl", "ins.rep_pnl_hint", "/reports/pnl")
    {
        Widgets =
        [
            new("widgets.income", "ins.w_income", Kind.Money), new("widgets.cogs", "ins.w_cogs", Kind.Money),
            new("widgets.gross_profit", "ins.w_gross_profit", Kind.Money),
            new("widgets.net_profit", "ins.w_net_profit", Kind.Money),
            new("widgets.expenses", "ins.w_expenses", Kind.Money), new("widgets.refunds", "ins.w_refund_return",
                Kind.Money),
        ],
        Visuals = [new Lines("ins.rep_pnl", "rows", "date", [new Ser("income", "ins.w_income"),
            new Ser("cogs", "ins.w_cogs"), new Ser("gross", "ins.w_gross_profit")], Kind.Date, Kind.Money)],
        Tables =
        [
            new(null, "rows", [new("date", "ins.col_date", Kind.Date, false), new("income", "ins.w_income"),
                new("cogs", "ins.w_cogs"), new("gross", "ins.w_gross_profit")]),
        ],
    };

    /// <summary>
    /// The three item reports differ only in id, endpoint, first-column label and count-card label.
    /// </summary>
    public static readonly ReportSpec Products = Items("products", "/reports/products", "ins.col_product", "ins.w_products_sold");
    public static readonly ReportSpec Brands = Items("brands", "/reports/brands", "ins.col_brand", "ins.w_total_brands");
    /// <summary>
    /// The field is named CategoryReport, but its id is "categories", so its localization keys are
    /// "ins.rep_categories" and "ins.rep_categories_hint".
    /// </summary>
    public static readonly ReportSpec CategoryReport = Items("categories", "/reports/categories", "ins.col_category", "ins.w_categories");

    /// <summary>
    /// Unlike the other specs, the card paths here have no "widgets." prefix and read top-level
    /// fields. The report runs through the "ito" plugin, enables search and a category filter, and
    /// names its store and category parameters "store_id" and "category_id". Its sort picker offers
    /// four orders. The trend chart plots monthly turnover with a text x-axis.
    /// </summary>
    public static readonly ReportSpec Ito = new("ito", "ins.rep_ito", "ins.rep_ito_hint", "/reports/ito")
    {
        Widgets =
        [
            new("avg_turnover", "ins.w_avg_turnover", Kind.Num), new("doi", "ins.w_doi", Kind.Int),
            new("fast_movers", "ins.w_fast_movers", Kind.Int), new("slow_movers", "ins.w_slow_movers", Kind.Int),
            new("dead_stock", "ins.st_dead", Kind.Int),
        ],
        Visuals = [new Lines("ins.rep_turnover_trend", "trend", "month",
            [new Ser("turnover", "ins.col_turnover")], Kind.Text, Kind.Num)],
        Tables =
        [
            new(null, "rows",
            [
                new("name", "ins.col_product", Kind.Text, false), new("category", "ins.col_category", Kind.Text, false),
                new("store", "ins.col_store", Kind.Text, false), new("cogs", "ins.col_cogs", Kind.Money),
                new("avg_inventory_value", "ins.col_avg_inventory", Kind.Money), new("turnover", "ins.col_turnover", Kind.Num, false),
                new("doi", "ins.col_doi", Kind.Int, false), new("movement", "ins.col_movement", Kind.Status, false),
            ], false),
        ],
        Search = true, Categories = true,
        Plugin = "ito", StoreParam = "store_id", CategoryParam = "category_id",
        Choices = [new Picker("sort", "ins.sort_by", ("turnover_desc", "ins.sort_turnover_desc"),
            ("turnover_asc", "ins.sort_turnover_asc"), ("value_desc", "ins.sort_value"), ("name", "ins.sort_name"))],
    };

    // Served by the financial_ai plugin.
    public static readonly ReportSpec Insights = new("insights", "ins.rep_insights",
        "ins.rep_insights_hint", "/insights") { Plugin = "financial_ai", Ranged = false, Stored = false };

    // Reports

    public static readonly ReportSpec Z = new("z", "ins.rep_z", "ins.rep_z_hint", "/reports/zreport")
    {
        Widgets =
        [
            new("summary.transactions", "ins.z_transactions", Kind.Int), new("summary.gross", "ins.z_gross", Kind.Money),
            new("summary.discount", "ins.col_discount", Kind.Money), new("summary.tax", "ins.col_tax", Kind.Money),
            new("summary.net", "ins.z_net", Kind.Money), new("summary.paid", "ins.z_paid", Kind.Money),
            new("summary.change", "ins.z_change", Kind.Money), new("summary.refunds", "ins.w_refunds", Kind.Money),
        ],
        Visuals = [new Mix("ins.by_payment_method", "methods", "method", "total")],
        Tables = [new("ins.by_payment_method", "methods", [Method, Txns, new("total", "ins.col_total")])],
    };

    /// <summary>
    /// Two tables come from one response. "rows" holds the daily totals behind the line chart, and
    /// "by_method" holds the payment split behind the mix chart and the second table.
    /// </summary>
    public static readonly ReportSpec Sales = new("sales", "ins.rep_sales", "ins.rep_sales_hint", "/reports/sales")
    {
        Widgets =
        [
            new("widgets.gross_profit", "ins.w_gross_profit", Kind.Money),
            new("widgets.transactions", "ins.col_transactions", Kind.Int),
            new("widgets.avg_receipt", "ins.w_avg_receipt", Kind.Money),
            new("widgets.discount", "ins.col_discount", Kind.Money),
            new("widgets.refunds", "ins.w_refunds", Kind.Money),
        ],
        Visuals =
        [
            new Lines("ins.rep_net_sales", "rows", "date", [new Ser("total", "ins.col_grand_total")], Kind.Date, Kind.Money),
            new Mix("ins.by_payment_method", "by_method", "method", "total"),
        ],
        Tables =
        [
            new(null, "rows", [new("date", "ins.col_date", Kind.Date, false), Txns,
                new("subtotal", "ins.col_subtotal"), new("discount", "ins.col_discount"),
                new("tax", "ins.col_tax"), new("total", "ins.col_grand_total")]),
            new("ins.by_payment_method", "by_method", [Method, Txns, new("total", "ins.col_total")]),
        ],
    };

    /// <summary>
    /// Only a table is defined, with one row per register session. The opening balance, cash
    /// movements, expected closing, counted amount and difference are all shown side by side.
    /// </summary>
    public static readonly ReportSpec Registers = new("registers", "ins.rep_registers",
        "ins.rep_registers_hint", "/reports/registers")
    {
        Tables =
        [
            new(null, "rows",
            [
                new("biller", "ins.col_biller", Kind.Text, false), new("store", "ins.col_store", Kind.Text, false),
                new("register", "ins.col_register", Kind.Text, false), new("status", "ins.col_status", Kind.Status, false),
                new("opened", "ins.col_opened", Kind.DateTime, false), new("closed", "ins.col_closed", Kind.DateTime, false),
                new("opening_balance", "ins.col_opening"), new("cash_in", "ins.col_cash_in"),
                new("cash_out", "ins.col_cash_out"), Txns, new("total", "ins.col_total_sales"),
                new("closing", "ins.col_closing", Kind.Money, false), new("counted", "ins.col_counted", Kind.Money, false),
                new("difference", "ins.col_difference"),
            ]),
        ],
    };

    /// <summary>
    /// The bar chart and the single table both read the "series" array keyed by date. The refund
    /// ratio card is the only percentage.
    /// </summary>
    public static readonly ReportSpec Refunds = new("refunds", "ins.rep_refunds", "ins.rep_refunds_hint",
        "/reports/refunds")
    {
        Widgets =
        [
            new("widgets.sales", "ins.w_sales", Kind.Money), new("widgets.purchases", "ins.w_purchases", Kind.Money),
            new("widgets.refunded", "ins.w_total_refunded", Kind.Money), new("widgets.returned", "ins.w_total_returned", Kind.Money),
            new("widgets.ratio", "ins.w_refund_ratio", Kind.Pct),
        ],
        Visuals = [new Bars("ins.rep_returns_refunds", "series", "date",
            [new Ser("refunded", "ins.col_refunded"), new Ser("returned", "ins.col_returned")], Kind.Date, Kind.Money)],
        Tables = [new(null, "series", [new("date", "ins.col_date", Kind.Date, false),
            new("refunded", "ins.col_refunded"), new("returned", "ins.col_returned")])],
    };

    /// <summary>
    /// Reads stock from "/inventory/stock" instead of a reports endpoint and takes no date range.
    /// Each row passes through StockStatus, which supplies the "status" and "value" columns the
    /// table expects. The picker's empty value means all statuses.
    /// </summary>
    public static readonly ReportSpec Inventory = new("inventory", "ins.rep_inventory",
        "ins.rep_inventory_hint", "/inventory/stock")
    {
        Widgets = [new("widgets.valuation", "ins.w_valuation", Kind.Money), new("widgets.low", "ins.st_low", Kind.Int),
            new("widgets.products", "ins.w_products", Kind.Int)],
        Tables =
        [
            new(null, "stock",
            [
                new("name", "ins.col_product", Kind.Text, false), new("code", "ins.col_code", Kind.Text, false),
                new("store", "ins.col_store", Kind.Text, false), new("qty", "ins.col_qty", Kind.Int, false),
                new("reserved", "ins.col_reserved", Kind.Int, false), new("avg_cost", "ins.col_unit_cost", Kind.Money, false),
                new("value", "ins.col_stock_value"), new("stock_alert", "ins.col_reorder", Kind.Int, false),
                new("status", "ins.col_status", Kind.Status, false),
            ], false),
        ],
        Search = true, Categories = true, Ranged = false,
        Prep = StockStatus,
        Choices = [new Picker("status", "ins.col_status", ("", "ins.all"), ("in", "ins.st_in"), ("low", "ins.st_low"), ("out", "ins.st_out"))],
    };

    /// <summary>
    /// The top-customer card is text, not a number. The ranking chart orders rows by "spent".
    /// </summary>
    public static readonly ReportSpec Customers = new("customers", "ins.rep_customers",
        "ins.rep_customers_hint", "/reports/customers")
    {
        Widgets =
        [
            new("widgets.top", "ins.w_top_customer", Kind.Text), new("widgets.total", "ins.w_total_customers", Kind.Int),
            new("widgets.outstanding", "ins.w_outstanding", Kind.Money), new("widgets.avg_value", "ins.w_avg_value", Kind.Money),
        ],
        Visuals = [new Top("ins.col_spent", "rows", "name", "spent", Kind.Money)],
        Tables =
        [
            new(null, "rows", [new("name", "ins.col_customer", Kind.Text, false), new("visits", "ins.col_visits", Kind.Int),
                new("spent", "ins.col_spent"), new("avg_cart", "ins.col_avg_cart", Kind.Money, false), new("outstanding", "ins.col_outstanding")]),
        ],
    };

    /// <summary>
    /// The top chart and the table both read "rows", ranking staff by their "total" sales.
    /// </summary>
    public static readonly ReportSpec Staff = new("staff", "ins.rep_staff", "ins.rep_staff_hint",
        "/reports/staff")
    {
        Widgets = [new("widgets.total_staff", "ins.w_total_staff", Kind.Int), new("widgets.top_staff", "ins.w_staff_month", Kind.Text),
            new("widgets.avg_per_staff", "ins.w_avg_per_staff", Kind.Money), new("widgets.total_sales", "ins.w_total_sales", Kind.Money)],
        Visuals = [new Top("ins.col_total_sales", "rows", "name", "total", Kind.Money)],
        Tables =
        [
            new(null, "rows", [new("name", "ins.col_staff", Kind.Text, false), Txns, new("total", "ins.col_total_sales"),
                new("profit", "ins.col_profit"), new("avg_basket", "ins.col_avg_basket", Kind.Money, false)]),
        ],
    };

    /// <summary>
    /// The five analytics-hub entries, with Insights listed last.
    /// </summary>
    public static readonly ReportSpec[] Analytics = [Overview, Cashflow, Pnl, Ito, Insights];
    /// <summary>
    /// The ten entries of the reports list, in display order.
    /// </summary>
    public static readonly ReportSpec[] Reports =
        [Z, Sales, Products, Brands, CategoryReport, Registers, Refunds, Inventory, Customers, Staff];

    /// <summary>
    /// Builds a new sequence on each access, analytics first and then reports, 15 specs in all.
    /// </summary>
    public static IEnumerable<ReportSpec> All => [.. Analytics, .. Reports];
}
