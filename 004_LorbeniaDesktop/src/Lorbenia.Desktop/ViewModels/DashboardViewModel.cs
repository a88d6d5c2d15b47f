/*
 * Loads a tenant dashboard from the server and turns the JSON into bindable properties for every
 * card. The constructor builds the period/outlet filter, then Start fills it with outlets and
 * calls Load; the filter's callback also starts Load. Load cancels any earlier request, keeps the
 * response in data, and Apply fills all cards from it. Apply ends by calling Hero, which builds
 * the headline figure and trend chart from the same stored data, so SetMetric can redraw them
 * without another request.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Lorbenia.Core.Insight;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Controls;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

public sealed partial class DashboardViewModel : ViewModelBase
{
   private readonly ApiClient api = Services.Api;
   /// <summary>
   /// Source for the newest Load only; each Load cancels the previous one so an older, slower
   /// response cannot overwrite newer data.
   /// </summary>
   private CancellationTokenSource? cts;
   /// <summary>
   /// Last successful response. Apply and Hero both read it, and it stays null until the first load
   /// succeeds.
   /// </summary>
   private JsonObject? data;

   public bool ShowProfit { get; } = Services.ShowCost;

   public DashboardViewModel()
   {
      // Starts on this month; the callback discards the Load task, so its result is not awaited.
      this.Filter = new(Preset.ThisMonth, () => _ = this.Load());
      _ = this.Start();
   }

   public FilterViewModel Filter { get; }

   private async Task Start()
   {
      try
      {
         JsonObject body = await this.api.Get("/stores");
         // The outlet list comes from "/stores" and goes through Opt.Outlet; the second list is
         // always passed empty here.
         this.Filter.Fill(Json.List(body, "stores").Select(Opt.Outlet), []);
      }
      catch (ApiException)
      {
         // On an API failure the filter still gets filled, with no outlets, so the dashboard load
         // below goes ahead.
         this.Filter.Fill([], []);
      }

      // Loading waits until the filter is filled, because the query is built from the filter's
      // span and store.
      await this.Load();
   }

   [ObservableProperty]
   private bool loading = true;

   [ObservableProperty]
   [NotifyPropertyChangedFor(nameof(IsSales), nameof(IsProfit), nameof(IsTransactions))]
   private string metric = "Sales";

   [ObservableProperty]
   [NotifyPropertyChangedFor(nameof(HasData))]
   private bool ready;

   [RelayCommand]
   public async Task Load()
   {
      this.cts?.Cancel();
      // The local copy lets the later checks tell whether this call is still the newest one.
      System.Threading.CancellationTokenSource mine = this.cts = new();
      // The full loading state shows only before any data exists; later refreshes keep the old
      // cards visible.
      this.Loading = this.data is null;
      this.Error = "";
      try
      {
         // The store part is added only when an outlet is picked and is URL-escaped, e.g. a
         // StoreId of "a b" appends "&store=a%20b".
         string query = this.Filter.Span.Query + (this.Filter.StoreId.Length > 0 ? "&store=" + Uri.EscapeDataString(this.Filter.StoreId) : "");
         JsonObject body = await this.api.Get("/dashboard/tenant?" + query, mine.Token);
         // A newer Load may have cancelled this one after the response arrived; its result is then
         // dropped.
         if (mine.IsCancellationRequested) return;
         this.data = body;
         this.Apply();
      }
      catch (OperationCanceledException) { return; }
      catch (ApiException e) { this.Error = e.Message; }
      // Both success and ApiException reach here; only the newest call clears Loading, and a
      // cancelled call leaves it to the newer one.
      if (this.cts == mine) this.Loading = false;
   }

   public bool HasData => this.Ready;
   public bool IsSales => this.Metric == "Sales";
   public bool IsProfit => this.Metric == "Profit";
   public bool IsTransactions => this.Metric == "Transactions";
   public bool HasError => this.Error.Length > 0;

   [RelayCommand]
   private void SetMetric(string value)
   {
      this.Metric = value;
      // Before the first response the choice is only stored; Apply's closing call to Hero then
      // uses it.
      if (this.data is not null) this.Hero();
   }

   [ObservableProperty]
   private string error = "";

   /// <summary>
   /// HasError is computed from Error, so its change is raised by hand here.
   /// </summary>
   partial void OnErrorChanged(string value) => this.OnPropertyChanged(nameof(this.HasError));

   [ObservableProperty]
   private bool showCashier;

   [ObservableProperty]
   private bool cashierOn;

   [ObservableProperty]
   private string cashierText = "";

   [ObservableProperty]
   private string staffText = "";

   [ObservableProperty]
   private string metricLabel = "";

   [ObservableProperty]
   private string bigValue = "";

   [ObservableProperty]
   private DeltaInfo delta = new("-", "neutral");

   [ObservableProperty]
   private string compare = "";

   [ObservableProperty]
   private ChartData? trend;

   [ObservableProperty]
   private bool hasTrend;

   [ObservableProperty]
   private string trendNote = "";

   [ObservableProperty]
   private LegendItem[] legend = [];

   [ObservableProperty]
   private string transactions = "";

   [ObservableProperty]
   private string average = "";

   [ObservableProperty]
   private string itemsSold = "";

   [ObservableProperty]
   private string newCustomers = "";

   [ObservableProperty]
   private string marginText = "";

   [ObservableProperty]
   private double marginFraction;

   [ObservableProperty]
   private bool marginNegative;

   [ObservableProperty]
   private string profitText = "";

   [ObservableProperty]
   private DeltaInfo profitDelta = new("-", "neutral");

   [ObservableProperty]
   private string salesText = "";

   [ObservableProperty]
   private MixCardViewModel? payments;

   [ObservableProperty]
   private KpiViewModel[] kpis = [];

   [ObservableProperty]
   private HeatData? heat;

   [ObservableProperty]
   private bool hasHeat;

   [ObservableProperty]
   private string peakText = "";

   [ObservableProperty]
   private bool hasPeak;

   [ObservableProperty]
   private MixCardViewModel? salesMix;

   [ObservableProperty]
   private BarListCardViewModel? topProducts;

   [ObservableProperty]
   private LowRow[] lowStock = [];

   [ObservableProperty]
   private bool lowEmpty;

   [ObservableProperty]
   private ActivityRow[] activity = [];

   [ObservableProperty]
   private bool activityEmpty;

   [ObservableProperty]
   private BarListCardViewModel? shifts;

   [ObservableProperty]
   private bool hasShifts;

   /// <summary>
   /// Labels "00:00" to "23:00". They are also matched against the "name" of each sales_by_hour
   /// row.
   /// </summary>
   private static readonly string[] hours = Enumerable.Range(0, 24).Select(h => h.ToString("00") + ":00").ToArray();

   /// <summary>
   /// Row 0 maps to Monday ((0+1)%7 = 1) and row 6 to Sunday ((6+1)%7 = 0), in Fmt.Culture's
   /// abbreviated form.
   /// </summary>
   private static string Day(int row) => Fmt.Culture.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)((row + 1) % 7));

   private static Geometry Icon(string key) => (Geometry)Application.Current!.FindResource("Icon." + key)!;

   /// <summary>
   /// Needs data to be set. It fills each card from the stored response.
   /// </summary>
   private void Apply()
   {
      JsonObject body = this.data!;
      JsonObject widgets = Json.Obj(body, "widgets");
      JsonObject sales = Json.Obj(body, "sales");
      JsonObject profit = Json.Obj(widgets, "profit");
      JsonObject transactionsMetric = Json.Obj(widgets, "transactions");
      JsonObject newCustomer = Json.Obj(widgets, "new_customer");
      JsonObject purchases = Json.Obj(widgets, "purchases");
      JsonObject refunds = Json.Obj(widgets, "refunds");
      string active = Json.Str(body, "active_cashier");
      this.ShowCashier = Json.Bool(body, "show_active_cashier");
      this.CashierOn = active.Length > 0;
      this.CashierText = active.Length > 0 ? L.T("ins.dash_active_cashier", active) : L.T("ins.dash_no_cashier");
      this.StaffText = L.T("ins.dash_staff", Json.Long(body, "staff_count"));
      this.Transactions = InsightFormat.Qty(Json.Num(sales, "transactions"));
      this.Average = InsightFormat.Money(Json.Num(sales, "avg"));
      this.ItemsSold = InsightFormat.Qty(Json.Num(sales, "items_sold"));
      this.NewCustomers = InsightFormat.Qty(Json.Num(newCustomer, "value"));
      // Profit over sales, e.g. 250 / 1000 = 0.25, shown as "25%". With zero or negative sales the
      // margin is 0.
      double margin = Json.Num(sales, "total") > 0 ? Json.Num(profit, "value") / Json.Num(sales, "total") : 0;
      // Halves round away from zero: 0.125 gives 12.5 and then "13%", and -0.125 gives "-13%".
      this.MarginText = Math.Round(margin * 100, MidpointRounding.AwayFromZero) + "%";
      // The bar gets the size without the sign, and MarginNegative carries the sign, so -0.1 is a
      // 0.1 bar flagged negative.
      this.MarginFraction = Math.Abs(margin);
      this.MarginNegative = margin < 0;
      this.ProfitText = InsightFormat.Money(Json.Num(profit, "value"));
      this.ProfitDelta = Cards.Delta(Json.Num(profit, "value"), Json.Num(profit, "prev"), false);
      this.SalesText = InsightFormat.Money(Json.Num(sales, "total"));
      this.Payments = Cards.Mix(L.T("ins.dash_payments"), Json.List(body, "payments").Select(p => (InsightFormat.Method(Json.Str(p, "payment_method")), Json.Num(p, "total"))), v => InsightFormat.Money(v), L.T("ins.dash_empty_payments"));
      // Four tiles with tones 0 to 3. Purchases and refunds pass inverse = true to Cards.Delta.
      this.Kpis =
      [
         Kpi("ins.dash_transactions", InsightFormat.Qty(Json.Num(transactionsMetric, "value")), transactionsMetric, false, 0, "Receipt", "tip.kpi.transactions"),
         Kpi("ins.dash_new_customers", InsightFormat.Qty(Json.Num(newCustomer, "value")), newCustomer, false, 1, "Person", "tip.kpi.new_customers"),
         Kpi("ins.dash_purchases", InsightFormat.Money(Json.Num(purchases, "value")), purchases, true, 2, "ShoppingBasket", "tip.kpi.purchases"),
         Kpi("ins.dash_refunds", InsightFormat.Money(Json.Num(refunds, "value")), refunds, true, 3, "Wallet", "tip.kpi.refunds")
      ];
      List<JsonObject> byHour = Json.List(body, "sales_by_hour").ToList();
      this.HasHeat = byHour.Count > 0;
      (int peakRow, int peakCol, double peakValue) = (-1, -1, 0.0);
      // A 7×24 grid of weekday rows by hour columns, each cell read by Cell.
      double[][] cells = Enumerable.Range(0, 7).Select(r => Enumerable.Range(0, 24).Select(k => Cell(byHour, r, k)).ToArray()).ToArray();
      // A strict > keeps the first maximum in row-major order. If no cell is above zero, the peak
      // stays at (-1, -1, 0).
      for (int row = 0; row < 7; row++) for (int col = 0; col < 24; col++) if (cells[row][col] > peakValue) (peakRow, peakCol, peakValue) = (row, col, cells[row][col]);
      // Columns are labelled "00" to "23", and each cell's tooltip reads like "Mon 09:00" plus the
      // money amount on the next line.
      this.Heat = new HeatData(Enumerable.Range(0, 7).Select(Day).ToArray(), hours.Select(h => h[..2]).ToArray(), cells, cells.Select((row, r) => row.Select((v, k) => Day(r) + " " + hours[k] + "\n" + InsightFormat.Money(v)).ToArray()).ToArray());
      this.HasPeak = peakValue > 0;
      // The text is built only when HasPeak is true, so the -1 indices are never used.
      this.PeakText = this.HasPeak ? L.T("ins.dash_peak_at", Day(peakRow), hours[peakCol]) : "";
      this.SalesMix = Cards.Mix(L.T("ins.dash_mix"), Json.List(body, "by_categories").Select(c => (Json.Str(c, "name"), Json.Num(c, "value"))), v => InsightFormat.Money(v), L.T("ins.dash_empty_categories"));
      this.TopProducts = Cards.BarList(L.T("ins.dash_top_products"), Json.List(body, "top_products").Select(p => (Json.Str(p, "name"), Json.Num(p, "value"))), v => InsightFormat.Qty(v), L.T("ins.dash_empty_products"), true);
      // A value of zero or less gives the out-of-stock badge and Out = true. Any other value shows
      // the units left.
      this.LowStock = Json.List(body, "low_stocks").Select(r => new LowRow(Json.Str(r, "name"), Json.Num(r, "value") <= 0 ? L.T("ins.dash_out_of_stock") : L.T("ins.dash_units_left", InsightFormat.Qty(Json.Num(r, "value"))), Json.Num(r, "value") <= 0)).ToArray();
      this.LowEmpty = this.LowStock.Length == 0;
      this.Activity = Json.List(body, "activity").Select(r => new ActivityRow(Json.Str(r, "no_ref"), Status(Json.Str(r, "status")), Lorbenia.Desktop.Infrastructure.Fmt.Time(Json.Str(r, "time")), Tone(Json.Str(r, "status")))).ToArray();
      this.ActivityEmpty = this.Activity.Length == 0;
      (string, double)[] shiftRows = Json.List(body, "shifts").Select(s => (Json.Str(s, "name"), Json.Num(s, "value"))).ToArray();
      this.HasShifts = shiftRows.Length > 0;
      // The card is built even with no rows; HasShifts decides whether it is shown.
      this.Shifts = Cards.BarList(L.T("ins.dash_shift"), shiftRows, v => InsightFormat.Money(v), "", false);
      // Ready turns true before Hero, so HasData is already true while the chart fills.
      this.Ready = true;
      this.Hero();
   }

   /// <summary>
   /// Finds the first row named after the column's hour and reads the field named by the weekday
   /// number. Row 0, col 9 reads field "1" of the "09:00" row, and a missing hour row gives 0.
   /// </summary>
   private static double Cell(List<JsonObject> rows, int row, int col)
   {
      JsonObject? entry = rows.FirstOrDefault(r => Json.Str(r, "name") == hours[col]);
      return entry is null ? 0 : Json.Num(entry, (row + 1).ToString());
   }

   /// <summary>
   /// The delta compares "value" with "prev", and the sparkline takes the "value" of each point in
   /// "series".
   /// </summary>
   private static KpiViewModel Kpi(string label, string value, JsonObject metric, bool inverse, int tone, string icon, string hint) => new(L.T(label), value, Cards.Delta(Json.Num(metric, "value"), Json.Num(metric, "prev"), inverse), Json.List(metric, "series").Select(p => Json.Num(p, "value")).ToArray(), tone, Icon(icon), L.T(hint));

   private static string Status(string status)
   {
      string key = L.T("sale.status." + status);
      // If the lookup hands back the key itself, taken here as no translation, the raw status is
      // shown.
      return key != "sale.status." + status ? key : status;
   }

   /// <summary>
   /// Tone numbers used by the activity rows. Any status not listed gets 5.
   /// </summary>
   private static int Tone(string status) => status switch
   {
      "completed" => 1,
      "voided" or "void" or "canceled" or "refunded" => 3,
      "placed" or "pending" => 2,
      _ => 5,
   };

   /// <summary>
   /// Needs data to be set. It rebuilds the headline value, its delta and comparison, and the trend
   /// chart for the current Metric.
   /// </summary>
   private void Hero()
   {
      JsonObject body = this.data!;
      JsonObject sales = Json.Obj(body, "sales");
      JsonObject profit = Json.Obj(Json.Obj(body, "widgets"), "profit");
      JsonObject transactionsMetric = Json.Obj(Json.Obj(body, "widgets"), "transactions");
      // Transactions are shown as counts, while Sales and Profit are shown as money.
      bool money = this.Metric != "Transactions";
      Func<double, string> fmt = money ? v => InsightFormat.Money(v) : v => InsightFormat.Qty(v);
      // Any Metric other than "Sales" or "Profit" uses the transactions widget.
      JsonObject current = this.Metric switch { "Sales" => sales, "Profit" => profit, _ => transactionsMetric };
      List<JsonObject> series = Json.List(current, "series").ToList();
      // The previous series is always read from sales, and it is used only when the metric is
      // Sales.
      List<JsonObject> prevSeries = Json.List(sales, "prev_series").ToList();
      (double value, double prev) = this.Metric switch
      {
         "Sales" => (Json.Num(sales, "total"), Json.Num(sales, "prev_total")),
         "Profit" => (Json.Num(profit, "value"), Json.Num(profit, "prev")),
         _ => (Json.Num(transactionsMetric, "value"), Json.Num(transactionsMetric, "prev")),
      };

      // The label key is built from the metric, e.g. "ins.dash_sales".
      this.MetricLabel = L.T("ins.dash_" + this.Metric.ToLowerInvariant());
      this.BigValue = fmt(value);
      this.Delta = Cards.Delta(value, prev, false);
      this.Compare = L.T("ins.dash_compare", fmt(prev));

      // With 0 or 1 series points the chart falls back to 24 hourly points. Each point sums all 7
      // weekdays of sales_by_hour, so it shows sales whatever the metric.
      bool hourly = series.Count <= 1;
      List<JsonObject> byHour = Json.List(body, "sales_by_hour").ToList();
      string[] labels = hourly ? hours.Select(h => h[..2]).ToArray() : series.Select(p => InsightFormat.ShortDate(Json.Str(p, "date"))).ToArray();
      double[] now = hourly
         ? Enumerable.Range(0, 24).Select(k => Enumerable.Range(0, 7).Sum(r => Cell(byHour, r, k))).ToArray()
         : series.Select(p => Json.Num(p, "value")).ToArray();
      // The previous-period line is drawn only for Sales, on a daily series, when previous data
      // exists.
      bool withPrev = !hourly && this.Metric == "Sales" && prevSeries.Count > 0;
      // The previous values are aligned to the current series length: missing points become 0 and
      // extra points are dropped. So 31 current points against 30 previous ones end with a 0.
      double[] before = withPrev ? series.Select((_, i) => prevSeries.ElementAtOrDefault(i) is { } p ? Json.Num(p, "value") : 0d).ToArray() : [];
      string thisName = L.T("ins.dash_this_period");
      string lastName = L.T("ins.dash_last_period");
      ChartData chart = new(labels,
         withPrev
            ? new ChartSeries[] { new(thisName, now, 0, false), new(lastName, before, 5, true) }
            : new ChartSeries[] { new(thisName, now, 0, false) },
         labels.Select((label, i) => label + "\n" + thisName + ": " + fmt(now[i]) + (withPrev ? "\n" + lastName + ": " + fmt(before[i]) : "")).ToArray());

      // An hourly chart for Profit or Transactions would only show sales, so it is replaced by a
      // note; otherwise an all-zero series gets the empty note.
      string note = hourly && this.Metric != "Sales"
         ? L.T("ins.dash_trend_needs_range")
         : now.Any(v => v != 0) ? "" : L.T("ins.dash_empty_sales");
      this.Trend = chart;
      // The chart shows only when no note is set.
      this.HasTrend = note.Length == 0;
      this.TrendNote = note;
      // The legend tones 0 and 5 match the tones of the two series.
      this.Legend = withPrev ? [new(thisName, 0), new(lastName, 5)] : [];
   }
}
