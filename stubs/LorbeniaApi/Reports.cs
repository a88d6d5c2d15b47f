using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Api;

/// <summary>The owner's dashboard, the reports and the insights: read-only sums over the recorded sales, purchases,
/// registers and the stock ledger, for the days (both ends, in the tenant's zone) and the outlet asked.</summary>
public static class ReportEndpoints
{
    /// <summary>One sold line: its sale, product, base quantity, revenue and cost at the product's average cost.</summary>
    sealed record Line(Sale Sale, Product? Product, string Name, double Qty, long Revenue, long Cost)
    {
        public long Profit => Revenue - Cost;
    }

    /// <summary>What happened in a span at an outlet ("" for all): the sales not voided and their lines, the refunds
    /// and item returns paid back, purchases, and the tills' shifts.</summary>
    sealed class Facts
    {
        public required DateOnly From, To;
        public required string Store;
        public required TimeZoneInfo Zone;
        public required State State;
        public List<Sale> Sales = [];
        public List<(Refund Refund, Sale Sale)> Returns = [];
        public List<Line> Lines = [];
        public List<Purchase> Purchases = [];
        public List<RegisterSession> Shifts = [];
        /// <summary>The cost of the goods the span's refunds and returns put back in stock.</summary>
        public long CostBack;

        public DateOnly Day(DateTimeOffset at) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, Zone).DateTime);
        public bool In(DateOnly d) => d >= From && d <= To;
        public bool At(string store) => Store.Length == 0 || store == Store;
        public IEnumerable<DateOnly> Dates => Enumerable.Range(0, To.DayNumber - From.DayNumber + 1).Select(From.AddDays);
        public long Total => Sales.Sum(s => s.Total);
        public long Profit => Lines.Sum(l => l.Profit);
        public long Refunds => Returns.Sum(r => r.Refund.Amount);
        public long Bought => Purchases.Sum(p => p.Total);
        public long ProfitOf(Sale s) => Lines.Where(l => l.Sale == s).Sum(l => l.Profit);
    }

    static Facts Of(State state, DateOnly from, DateOnly to, string store)
    {
        var f = new Facts { From = from, To = to, Store = store, Zone = TimeZoneInfo.FindSystemTimeZoneById(state.Tenant.Timezone), State = state };
        f.Sales = [.. state.Sales.Where(s => s.Status != "void" && f.At(s.StoreId) && f.In(f.Day(s.CreatedAt)))];
        f.Returns = [.. from r in state.Refunds where r.Kind != "void" && f.In(f.Day(r.CreatedAt))
                        join s in state.Sales on r.SaleId equals s.Id where f.At(s.StoreId) select (r, s)];
        f.Lines = [.. f.Sales.SelectMany(s => s.Items.Select(i =>
        {
            var p = state.Product(i.Str("product_id"));
            var qty = i["unit_qty"] is null ? i.Num("qty") : i.Num("unit_qty");
            return new Line(s, p, p?.Name ?? i.Str("name"), qty, i.Long("total"), (long)Math.Round(qty * CostOf(p, i.Str("variant_id"))));
        }))];
        f.CostBack = (from m in state.Moves where m.Kind == "return" && f.In(f.Day(m.At))
                      join s in state.Sales on m.Reference equals s.Id where s.Status != "void" && f.At(s.StoreId)
                      select (long)Math.Round(m.Qty * CostOf(state.Product(m.ProductId), m.VariantId))).Sum();
        f.Purchases = [.. state.Purchases.Where(p => p.Status is not ("draft" or "canceled") && f.At(p.StoreId)
            && DateOnly.TryParse(p.Date, CultureInfo.InvariantCulture, out var d) && f.In(d))];
        f.Shifts = [.. state.Registers.Where(r => f.At(r.StoreId) && f.In(f.Day(r.OpenedAt)))];
        return f;
    }

    static long CostOf(Product? p, string variant) => p?.Variants.FirstOrDefault(v => v.Id == variant)?.Cost ?? p?.Cost ?? 0;
    static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    static double Pct(double part, double whole) => whole == 0 ? 0 : Math.Round(part / whole * 100, 1);
    static string Name(State state, string userId) => state.Users.FirstOrDefault(u => u.Id == userId)?.Name ?? "";

    /// <summary>Sales of one group, as the overview, staff, customer and shift rows read them.</summary>
    static (int Transactions, long Total, long Profit) Sum(Facts f, IEnumerable<Sale> sales)
    {
        var list = sales.ToList();
        return (list.Count, list.Sum(s => s.Total), list.Sum(f.ProfitOf));
    }

    /// <summary>Each tender of the live sales, and each payment settled later against a live sale on its own day, with
    /// its group (the payment method, or the outlet) and day.</summary>
    static IEnumerable<(string Group, Sale Sale, DateOnly Day, long Amount)> Tenders(State state, Facts f, bool byStore = false) =>
        f.Sales.SelectMany(s => s.Payments.Select(p => (Sale: s, Pay: p, Day: f.Day(s.CreatedAt))))
            .Concat(from p in state.Settlements join s in state.Sales on p.Str("sale_id") equals s.Id
                    let day = f.Day(DateTimeOffset.Parse(p.Str("paid_at"), CultureInfo.InvariantCulture))
                    where s.Status != "void" && f.At(s.StoreId) && f.In(day) select (Sale: s, Pay: p, Day: day))
            .Select(t => (byStore ? state.StoreName(t.Sale.StoreId) : t.Pay.Str("method"), t.Sale, t.Day, t.Pay.Long("amount")));

    static object Methods(State state, Facts f) => Tenders(state, f).GroupBy(t => t.Group)
        .Select(g => new { method = g.Key, transactions = g.Select(t => t.Sale).Distinct().Count(), total = g.Sum(t => t.Amount) });

    /// <summary>Products, brands or categories: what each sold, earned and cost.</summary>
    static object Items(Facts f, Func<Line, string> key)
    {
        var rows = f.Lines.Where(l => key(l).Length > 0).GroupBy(key).Select(g => new
        {
            name = g.Key, qty = g.Sum(l => l.Qty), revenue = g.Sum(l => l.Revenue), cost = g.Sum(l => l.Cost),
            profit = g.Sum(l => l.Profit), margin = Pct(g.Sum(l => l.Profit), g.Sum(l => l.Revenue)),
        }).OrderByDescending(r => r.revenue).ToList();
        var revenue = rows.Sum(r => r.revenue);
        var profit = rows.Sum(r => r.profit);
        return new
        {
            widgets = new { count = rows.Count, units = rows.Sum(r => r.qty), revenue, cost = rows.Sum(r => r.cost), profit, avg_margin = Pct(profit, revenue) },
            rows,
        };
    }

    /// <summary>The days of the span that had any of these figures, oldest first.</summary>
    static IEnumerable<T> Days<T>(State state, Facts f, Func<Facts, T> row, Func<Facts, bool> any) =>
        f.Dates.Select(d => Of(state, d, d, f.Store)).Where(any).Select(row);

    /// <summary>A figure now, in the span before of the same length, and day by day.</summary>
    static object Metric(State state, Facts f, Facts before, Func<Facts, double> value) => new
    {
        value = value(f), prev = value(before),
        series = f.Dates.Select(d => new { date = Iso(d), value = value(Of(state, d, d, f.Store)) }),
    };

    /// <summary>Petty cash paid out of the drawers of the span's shifts.</summary>
    static long Petty(Facts f) => f.Shifts.Sum(r => f.State.CashMoves.Where(m => m.Str("session_id") == r.Id && m.Str("kind") == "petty").Sum(m => m.Long("amount")));

    static double OnHand(State state, Product p, string store) =>
        p.Variants.Count > 0 ? p.Variants.Sum(v => state.Qty(store, p.Id, v.Id)) : state.Qty(store, p.Id);

    static object Dashboard(State state, Facts f, Facts before)
    {
        var firstVisit = state.Sales.Where(s => s.CustomerId.Length > 0).GroupBy(s => s.CustomerId).ToDictionary(g => g.Key, g => f.Day(g.Min(s => s.CreatedAt)));
        double NewCustomers(Facts x) => x.Sales.Select(s => s.CustomerId).Where(c => c.Length > 0).Distinct().Count(c => x.In(firstVisit[c]));
        var open = state.Registers.FirstOrDefault(r => r.ClosedAt is null && f.At(r.StoreId));
        var local = f.Sales.Select(s => (Sale: s, At: TimeZoneInfo.ConvertTime(s.CreatedAt, f.Zone))).ToList();
        var goods = state.Products.Where(p => p.Type is not ("service" or "digital")).Select(p => (p.Name, Qty: OnHand(state, p, f.Store), p.StockAlert));
        return new
        {
            widgets = new
            {
                profit = Metric(state, f, before, x => x.Profit), transactions = Metric(state, f, before, x => x.Sales.Count),
                new_customer = Metric(state, f, before, NewCustomers), purchases = Metric(state, f, before, x => x.Bought),
                refunds = Metric(state, f, before, x => x.Refunds),
            },
            sales = new
            {
                transactions = f.Sales.Count, avg = f.Sales.Count == 0 ? 0 : f.Total / f.Sales.Count, items_sold = f.Lines.Sum(l => l.Qty),
                total = f.Total, prev_total = before.Total,
                series = f.Dates.Select(d => new { date = Iso(d), value = Of(state, d, d, f.Store).Total }),
                prev_series = before.Dates.Select(d => new { value = Of(state, d, d, f.Store).Total }),
            },
            active_cashier = open is null ? "" : Name(state, open.UserId), show_active_cashier = true,
            staff_count = state.Operators.Count,
            payments = Tenders(state, f).GroupBy(t => t.Group).Select(g => new { payment_method = g.Key, total = g.Sum(t => t.Amount) }),
            // One row an hour, one column a weekday (1 Monday … 7 Sunday).
            sales_by_hour = local.GroupBy(x => x.At.Hour).OrderBy(g => g.Key).Select(g =>
            {
                var row = new Dictionary<string, object> { ["name"] = $"{g.Key:00}:00" };
                foreach (var day in g.GroupBy(x => ((int)x.At.DayOfWeek + 6) % 7 + 1)) row[day.Key.ToString()] = day.Sum(x => x.Sale.Total);
                return row;
            }),
            by_categories = f.Lines.GroupBy(l => state.Categories.FirstOrDefault(c => c.Id == l.Product?.CategoryId)?.Name ?? "")
                .Where(g => g.Key.Length > 0).Select(g => new { name = g.Key, value = g.Sum(l => l.Revenue) }).OrderByDescending(r => r.value),
            top_products = f.Lines.GroupBy(l => l.Name).Select(g => new { name = g.Key, value = g.Sum(l => l.Qty) }).OrderByDescending(r => r.value).Take(5),
            low_stocks = goods.Where(g => g.Qty <= 0 || g.Qty <= g.StockAlert).OrderBy(g => g.Qty).Take(8).Select(g => new { name = g.Name, value = g.Qty }),
            activity = state.Sales.Where(s => f.At(s.StoreId) && f.In(f.Day(s.CreatedAt))).OrderByDescending(s => s.CreatedAt).Take(8)
                .Select(s => new { no_ref = s.NoRef, status = s.Status, time = s.CreatedAt.ToString("O") }),
            shifts = f.Shifts.GroupBy(r => Name(state, r.UserId))
                .Select(g => new { name = g.Key, value = f.Sales.Where(s => g.Any(r => r.Id == s.RegisterSessionId)).Sum(s => s.Total) }),
        };
    }

    /// <summary>Stock turnover of each product at each outlet: the cost of what sold over its average stock value.</summary>
    static object Turnover(State state, Facts f, HttpContext http)
    {
        string Q(string key) => http.Request.Query[key].ToString();
        var start = TimeZoneInfo.ConvertTimeToUtc(f.From.ToDateTime(TimeOnly.MinValue), f.Zone);
        var end = TimeZoneInfo.ConvertTimeToUtc(f.To.AddDays(1).ToDateTime(TimeOnly.MinValue), f.Zone);
        double Held(string store, Product p, DateTime at) => state.Moves.Where(m => m.ProductId == p.Id && m.StoreId == store && m.At < at).Sum(m => m.Qty);
        var days = f.To.DayNumber - f.From.DayNumber + 1;
        var rows = (from p in state.Products.Where(p => p.Type is not ("service" or "digital"))
                    from s in state.Stores.Where(s => f.At(s.Id))
                    where (Q("category_id").Length == 0 || p.CategoryId == Q("category_id")) && p.Name.Contains(Q("search"), StringComparison.OrdinalIgnoreCase)
                    let cogs = f.Lines.Where(l => l.Product == p && l.Sale.StoreId == s.Id).Sum(l => l.Cost)
                    let stock = (Held(s.Id, p, start) + Held(s.Id, p, end)) / 2 * p.Cost
                    let turnover = stock <= 0 ? 0 : Math.Round(cogs / stock, 2)
                    where cogs > 0 || stock > 0
                    select new
                    {
                        name = p.Name, category = state.Categories.FirstOrDefault(c => c.Id == p.CategoryId)?.Name ?? "", store = s.Name, cogs,
                        avg_inventory_value = Math.Round(stock), turnover, doi = turnover == 0 ? 0 : Math.Round(days / turnover),
                        movement = cogs == 0 ? "dead" : turnover >= 1 ? "fast" : "slow",
                    }).ToList();
        rows = Q("sort") switch
        {
            "turnover_asc" => [.. rows.OrderBy(r => r.turnover)],
            "value_desc" => [.. rows.OrderByDescending(r => r.avg_inventory_value)],
            "name" => [.. rows.OrderBy(r => r.name)],
            _ => [.. rows.OrderByDescending(r => r.turnover)],
        };
        var avg = rows.Sum(r => r.avg_inventory_value) is > 0 and var v ? Math.Round(rows.Sum(r => r.cogs) / v, 2) : 0;
        return new
        {
            avg_turnover = avg, doi = avg == 0 ? 0 : Math.Round(days / avg), fast_movers = rows.Count(r => r.movement == "fast"),
            slow_movers = rows.Count(r => r.movement == "slow"), dead_stock = rows.Count(r => r.movement == "dead"),
            trend = f.Dates.GroupBy(d => d.ToString("yyyy-MM", CultureInfo.InvariantCulture)).Select(m =>
            {
                var x = Of(state, m.First(), m.Last(), f.Store);
                var held = x.Lines.Select(l => l.Product).Distinct().Sum(p => p is null ? 0 : state.Stores.Where(s => f.At(s.Id)).Sum(s => Held(s.Id, p, end)) * p.Cost);
                return new { month = m.Key, turnover = held <= 0 ? 0 : Math.Round(x.Lines.Sum(l => l.Cost) / held, 2) };
            }),
            rows,
        };
    }

    /// <summary>What the numbers of the last 30 days say against the 30 before.</summary>
    static object Insights(State state, Facts now, Facts before)
    {
        var list = new List<object>();
        void Add(string kind, bool good, object p) => list.Add(new { kind, severity = good ? "good" : "warn", @params = p });
        if (now.Total > 0 || before.Total > 0)
            Add("revenue_trend", now.Total >= before.Total, new { change_pct = Pct(now.Total - before.Total, before.Total), current = now.Total, previous = before.Total });
        var revenue = now.Lines.Sum(l => l.Revenue);
        if (revenue > 0)
        {
            Add("gross_margin", Pct(now.Profit, revenue) >= 20, new { margin_pct = Pct(now.Profit, revenue), revenue, cogs = now.Lines.Sum(l => l.Cost) });
            var top = now.Lines.GroupBy(l => l.Name).OrderByDescending(g => g.Sum(l => l.Revenue)).First();
            Add("top_product", true, new { name = top.Key, revenue = top.Sum(l => l.Revenue) });
        }
        var idle = state.Products.Where(p => p.Type is not ("service" or "digital") && OnHand(state, p, "") > 0 && now.Lines.All(l => l.Product != p)).ToList();
        if (idle.Count > 0) Add("dead_stock_capital", false, new { products = idle.Count, value = idle.Sum(p => (long)Math.Round(OnHand(state, p, "") * p.Cost)) });
        if (now.Bought > before.Bought * 1.2 && before.Bought > 0)
            Add("expense_spike", false, new { change_pct = Pct(now.Bought - before.Bought, before.Bought), current = now.Bought, previous = before.Bought });
        var owed = now.Sales.Sum(s => Math.Max(0, s.Total - s.Paid));
        if (owed > 0) Add("receivables", false, new { outstanding = owed });
        return new { insights = list };
    }

    /// <summary>The next days' sales from the daily sales of the last 90 days: their mean, with a band of two deviations.</summary>
    static object Forecast(State state, Facts past, int horizon)
    {
        const int minDays = 14;
        var daily = past.Dates.Select(d => Of(state, d, d, "")).Where(x => x.Sales.Count > 0).Select(x => (Sales: (double)x.Total, Net: (double)x.Profit)).ToList();
        if (daily.Count < minDays) return new { confidence = "insufficient", data_days = daily.Count, min_days = minDays, totals = Array.Empty<object>() };
        var mean = daily.Average(d => d.Sales);
        var spread = Math.Sqrt(daily.Average(d => (d.Sales - mean) * (d.Sales - mean)));
        return new
        {
            confidence = daily.Count >= 60 ? "high" : daily.Count >= 30 ? "medium" : "low", data_days = daily.Count, min_days = minDays,
            totals = new[] { 7, horizon }.Distinct().Select(days => new
            {
                days, sales = new { value = Math.Round(mean * days), low = Math.Round(Math.Max(0, mean * days - 2 * spread * Math.Sqrt(days))), high = Math.Round(mean * days + 2 * spread * Math.Sqrt(days)) },
                net = new { value = Math.Round(daily.Average(d => d.Net) * days) },
            }),
        };
    }

    public static void MapReports(this WebApplication app, State state)
    {
        // Every report reads the span and outlet of its query; an answer is computed under the one lock.
        void Report(string path, Func<HttpContext, Facts, object> answer, string plugin = "") =>
            app.MapGet(path, (HttpContext http) =>
            {
                lock (state.Gate)
                {
                    if (AuthEndpoints.Who(state, http, out _) is { } refused) return refused;
                    if (plugin.Length > 0 && !state.Entitlements.GetValueOrDefault(plugin)) return Api.Error(403, "plan_feature_unavailable", "plugin not active: " + plugin);
                    string Q(string key) => http.Request.Query[key].ToString();
                    var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(state.Tenant.Timezone)));
                    var from = DateOnly.TryParse(Q("from"), CultureInfo.InvariantCulture, out var a) ? a : today.AddDays(-29);
                    var to = DateOnly.TryParse(Q("to"), CultureInfo.InvariantCulture, out var b) ? b : today;
                    if (to < from) (from, to) = (to, from);
                    return Results.Ok(answer(http, Of(state, from, to, Q("store") is { Length: > 0 } s ? s : Q("store_id"))));
                }
            });
        Facts Before(Facts f) => Of(state, f.From.AddDays(f.From.DayNumber - f.To.DayNumber - 1), f.From.AddDays(-1), f.Store);

        Report("/dashboard/tenant", (_, f) => Dashboard(state, f, Before(f)));

        Report("/reports/overview", (_, f) => new
        {
            stores = state.Stores.Where(s => f.At(s.Id)).Select(s =>
            {
                var (transactions, total, profit) = Sum(f, f.Sales.Where(x => x.StoreId == s.Id));
                return new { name = s.Name, transactions, total, profit };
            }),
        });

        Report("/reports/cashflow", (http, f) =>
        {
            var byStore = http.Request.Query["group_by"] == "store";
            List<(string Group, DateOnly Day, long In, long Out)> flows = [.. Tenders(state, f, byStore).Select(t => (t.Group, t.Day, t.Amount, 0L))
                .Concat(f.Returns.Select(r => (byStore ? state.StoreName(r.Sale.StoreId) : r.Refund.Cash > 0 ? "cash" : r.Sale.PaymentMethod, f.Day(r.Refund.CreatedAt), 0L, r.Refund.Amount)))
                .Concat(state.Purchases.Where(p => f.At(p.StoreId)).SelectMany(p => p.Payments.Select(m => (Purchase: p, Pay: m)))
                    .Where(x => DateOnly.TryParse(x.Pay.Date, CultureInfo.InvariantCulture, out var d) && f.In(d))
                    .Select(x => (byStore ? state.StoreName(x.Purchase.StoreId) : x.Pay.Method, DateOnly.Parse(x.Pay.Date, CultureInfo.InvariantCulture), 0L, x.Pay.Amount)))
                ];
            JsonObject Row(IEnumerable<(string, DateOnly, long In, long Out)> rows, string key = "", string name = "")
            {
                var row = new JsonObject { ["inflow"] = rows.Sum(r => r.In), ["outflow"] = rows.Sum(r => r.Out), ["net"] = rows.Sum(r => r.In - r.Out) };
                if (key.Length > 0) row[key] = name;
                return row;
            }
            return new
            {
                widgets = Row(flows),
                groups = flows.GroupBy(x => x.Group).Select(g => Row(g, "group", g.Key)),
                series = flows.GroupBy(x => x.Day).OrderBy(g => g.Key).Select(g => Row(g, "date", Iso(g.Key))),
            };
        });

        Report("/reports/pnl", (_, f) => new
        {
            widgets = new
            {
                // The cost of sales leaves out the goods that came back into stock; expenses are the petty cash paid out
                // of the drawers; net profit is what the value of refunds and returns and the expenses leave.
                income = f.Lines.Sum(l => l.Revenue), cogs = f.Lines.Sum(l => l.Cost) - f.CostBack, gross_profit = f.Profit + f.CostBack,
                expenses = Petty(f), refunds = f.Returns.Sum(r => r.Refund.Total), net_profit = f.Profit + f.CostBack - f.Returns.Sum(r => r.Refund.Total) - Petty(f),
            },
            rows = Days(state, f, d => new { date = Iso(d.From), income = d.Lines.Sum(l => l.Revenue), cogs = d.Lines.Sum(l => l.Cost) - d.CostBack, gross = d.Profit + d.CostBack },
                d => d.Sales.Count > 0 || d.CostBack > 0),
        });

        Report("/reports/products", (_, f) => Items(f, l => l.Name));
        Report("/reports/brands", (_, f) => Items(f, l => state.Brands.FirstOrDefault(b => b.Id == l.Product?.BrandId)?.Name ?? ""));
        Report("/reports/categories", (_, f) => Items(f, l => state.Categories.FirstOrDefault(c => c.Id == l.Product?.CategoryId)?.Name ?? ""));
        Report("/reports/ito", (http, f) => Turnover(state, f, http), "ito");

        Report("/reports/zreport", (_, f) => new
        {
            summary = new
            {
                transactions = f.Sales.Count, gross = f.Lines.Sum(l => l.Revenue), discount = f.Sales.Sum(s => s.Discount), tax = f.Sales.Sum(s => s.Tax),
                net = f.Total, paid = Tenders(state, f).Sum(t => t.Amount), change = f.Sales.Sum(s => s.Change), refunds = f.Refunds,
            },
            methods = Methods(state, f),
        });

        Report("/reports/sales", (_, f) => new
        {
            widgets = new
            {
                gross_profit = f.Profit, transactions = f.Sales.Count, avg_receipt = f.Sales.Count == 0 ? 0 : f.Total / f.Sales.Count,
                discount = f.Sales.Sum(s => s.Discount), refunds = f.Refunds,
            },
            rows = Days(state, f, d => new
            {
                date = Iso(d.From), transactions = d.Sales.Count, subtotal = d.Lines.Sum(l => l.Revenue), discount = d.Sales.Sum(s => s.Discount),
                tax = d.Sales.Sum(s => s.Tax), total = d.Total,
            }, d => d.Sales.Count > 0),
            by_method = Methods(state, f),
        });

        // A shift's drawer: what it should hold at close, and what the cashier counted once it closed.
        Report("/reports/registers", (_, f) => new
        {
            rows = f.Shifts.OrderBy(r => r.OpenedAt).Select(r =>
            {
                var sales = f.Sales.Where(s => s.RegisterSessionId == r.Id).ToList();
                var drawer = state.DrawerOf(r);
                long? counted = state.Closings.TryGetValue(r.Id, out var c) ? c.Long("counted") : null;
                return new
                {
                    biller = Name(state, r.UserId), store = state.StoreName(r.StoreId), register = r.RegisterCode, status = r.ClosedAt is null ? "open" : "closed",
                    opened = r.OpenedAt.ToString("O"), closed = r.ClosedAt?.ToString("O") ?? "", opening_balance = r.OpeningBalance,
                    cash_in = drawer.Tendered - drawer.Change + drawer.Settled + drawer.Added, cash_out = drawer.Removed + drawer.Petty + drawer.Refunded,
                    transactions = sales.Count, total = sales.Sum(s => s.Total), closing = drawer.Expected, counted, difference = counted - drawer.Expected,
                };
            }),
        });

        Report("/reports/refunds", (_, f) =>
        {
            long Returned(Facts x) => state.Purchases.Where(p => x.At(p.StoreId)).SelectMany(p => p.Returns)
                .Where(r => x.In(DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(r.CreatedAt, x.Zone)))).Sum(r => r.Total);
            return new
            {
                widgets = new { sales = f.Total, purchases = f.Bought, refunded = f.Refunds, returned = Returned(f), ratio = Pct(f.Refunds, f.Total) },
                series = Days(state, f, d => new { date = Iso(d.From), refunded = d.Refunds, returned = Returned(d) }, d => d.Refunds > 0 || Returned(d) > 0),
            };
        });

        Report("/reports/customers", (_, f) =>
        {
            var rows = f.Sales.Where(s => s.CustomerId.Length > 0).GroupBy(s => s.CustomerId).Select(g => new
            {
                name = state.Customers.FirstOrDefault(c => c.Id == g.Key)?.Name ?? "", visits = g.Count(), spent = g.Sum(s => s.Total),
                avg_cart = g.Sum(s => s.Total) / g.Count(), outstanding = g.Sum(s => Math.Max(0, s.Total - s.Paid)),
            }).OrderByDescending(r => r.spent).ToList();
            return new
            {
                widgets = new
                {
                    top = rows.FirstOrDefault()?.name ?? "", total = rows.Count, outstanding = rows.Sum(r => r.outstanding),
                    avg_value = rows.Sum(r => r.visits) == 0 ? 0 : rows.Sum(r => r.spent) / rows.Sum(r => r.visits),
                },
                rows,
            };
        });

        Report("/reports/staff", (_, f) =>
        {
            var rows = f.Sales.GroupBy(s => s.CashierId).Select(g =>
            {
                var (transactions, total, profit) = Sum(f, g);
                return new { name = Name(state, g.Key), transactions, total, profit, avg_basket = total / transactions };
            }).OrderByDescending(r => r.total).ToList();
            return new
            {
                widgets = new
                {
                    total_staff = rows.Count, top_staff = rows.FirstOrDefault()?.name ?? "", total_sales = f.Total,
                    avg_per_staff = rows.Count == 0 ? 0 : f.Total / rows.Count,
                },
                rows,
            };
        });

        // The insights read the last 30 days whatever the query says.
        Report("/insights", (_, f) =>
        {
            var now = Of(state, f.To.AddDays(-29), f.To, "");
            return Insights(state, now, Before(now));
        }, "financial_ai");
        Report("/insights/forecast", (http, f) => Forecast(state, Of(state, f.To.AddDays(-89), f.To, ""),
            int.TryParse(http.Request.Query["horizon"], out var h) ? h : 30), "financial_ai");

        // Stands in for the outside AI service that writes the insights' summary (same add-on): plain sentences composed
        // from the period's recorded figures, the sales against the period before, the top product, low stock and the forecast.
        Report("/insights/ai/summary", (http, f) =>
        {
            var days = int.TryParse(http.Request.Query["period"].ToString().TrimEnd('d'), out var n) && n > 0 ? n : 7;
            var now = Of(state, f.To.AddDays(1 - days), f.To, "");
            var before = Before(now);
            string Money(double v) => $"{state.Tenant.Symbol} {(v / 100).ToString("N0", CultureInfo.GetCultureInfo("id-ID"))}";
            var top = now.Lines.GroupBy(l => l.Name).MaxBy(g => g.Sum(l => l.Revenue));
            var low = state.Products.Where(p => p.Type is not ("service" or "digital") && OnHand(state, p, "") <= Math.Max(0, p.StockAlert)).Select(p => p.Name).ToList();
            var fc = JsonSerializer.SerializeToNode(Forecast(state, Of(state, f.To.AddDays(-89), f.To, ""), 30))!;
            var next = fc["totals"]!.AsArray().LastOrDefault()?["sales"];
            var tips = new List<string>();
            if (low.Count > 0) tips.Add($"Restock {string.Join(", ", low.Take(3))}: {low.Count} product(s) at or below their alert level.");
            if (now.Total < before.Total) tips.Add($"Sales fell {Money(before.Total - now.Total)} against the {days} days before: look at what sold less.");
            if (top is not null) tips.Add($"Keep {top.Key} in stock and in view: it made {Pct(top.Sum(l => l.Revenue), now.Lines.Sum(l => l.Revenue))}% of the period's sales.");
            return new
            {
                summary = new
                {
                    summary = $"The last {days} days sold {Money(now.Total)} in {now.Sales.Count} transaction(s), against {Money(before.Total)} in the {days} days before"
                        + (before.Total > 0 ? $" ({Pct(now.Total - before.Total, before.Total):+0.#;-0.#;0}%)." : ".")
                        + (top is null ? "" : $" {top.Key} sold most, {Money(top.Sum(l => l.Revenue))}."),
                    recommendations = tips,
                    forecast_note = next is null ? $"Too few days of sales to forecast yet: {fc["data_days"]} of the {fc["min_days"]} needed."
                        : $"The next 30 days may bring {Money((double)next["value"]!)} ({Money((double)next["low"]!)} to {Money((double)next["high"]!)}), {fc["confidence"]} confidence.",
                },
            };
        }, "financial_ai");
    }
}
