/*
 * Backs the stock-take screens: a paged list of takes, a form for starting a new take, and a count
 * sheet for one take. The list view model fetches pages from "/inventory/stock-takes", filtered by
 * the current store. It switches among its three screens by setting Mode. Child view models report
 * back through callbacks: the form hands over the new take's id, which is then opened in the count
 * sheet, and the count sheet asks to be closed and the list refreshed. Leave clears both children
 * and returns to the list.
 */
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Stock;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

public sealed partial class StockTakesViewModel : PagedViewModel<DocRow> {
  public bool IsList => Mode == "list";
  public bool IsForm => Mode == "form";
  public bool IsCount => Mode == "count";
  public bool CanCreate => Services.Can("inventory", "create");

  protected override string Path => "/inventory/stock-takes";
  protected override string Key => "stock_takes";
  /// <summary>
  /// Empty parts are dropped before joining, so store "Main" with no name gives "Main", with no
  /// stray separator.
  /// </summary>
  protected override DocRow Map(JsonObject row) => new(row, "stock.take.status.", "count_date",
    string.Join(" · ", new[] { Json.Str(row, "store"), Json.Str(row, "name") }.Where(x => x.Length > 0)));
  /// <summary>
  /// The store value is escaped before it is appended to the query string.
  /// </summary>
  protected override string Filters() => "&store=" + MoneyIn.Esc(MoneyIn.Store);

  /// <summary>
  /// Setting Mode raises change notices for IsList, IsForm and IsCount, so the view swaps screens.
  /// </summary>
  [ObservableProperty, NotifyPropertyChangedFor(nameof(IsList), nameof(IsForm), nameof(IsCount))]
  string mode = "list";

  [ObservableProperty] TakeFormViewModel? form;
  [ObservableProperty] TakeCountViewModel? count;

  public StockTakesViewModel()
    => SetStatuses(new[] { new Opt("", L.T("stock.status.all")), new("draft", L.T("stock.take.status.draft")), new("posted", L.T("stock.take.status.posted")) });

  /// <summary>
  /// Only the first call fetches. Later calls do nothing, so a loaded list keeps its page and
  /// filters.
  /// </summary>
  public Task Start() => Loaded ? Task.CompletedTask : Fetch(false);

  [RelayCommand]
  void Open(DocRow row) => OpenId(row.Id);

  void OpenId(string id) {
    // The done callback closes the sheet and then refetches, so the list shows the new status. The
    // back callback only closes.
    Count = new TakeCountViewModel(id, async () => { Leave(); await Fetch(false); }, Leave);
    Mode = "count";
  }

  void Leave() { Form = null; Count = null; Mode = "list"; }

  [RelayCommand]
  void New() {
    // The command is ignored without create rights, even if the view still offers it.
    if (!CanCreate) return;
    // Once the form creates a take, the list is refreshed and the new take opens straight in count
    // mode.
    Form = new TakeFormViewModel(async id => { Form = null; await Fetch(false); OpenId(id); }, Leave);
    Mode = "form";
  }
}

/// The count sheet of an open take.
public sealed partial class TakeCountViewModel : DocForm {
  public bool IsDraft => Status == "draft";
  public bool CanPost => IsDraft && Services.Can("inventory.post", "edit");
  string store = "";
  [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDraft), nameof(CanPost))] string status = "";
  [ObservableProperty] string title = "";
  [ObservableProperty] string summary = "";

  readonly Func<Task> done;
  readonly Action back;
  readonly string id;

  public TakeCountViewModel(string id, Func<Task> done, Action back) {
    this.id = id; this.done = done; this.back = back;
    // Load is started but not awaited, so the sheet's fields fill in when the request completes.
    Load();
  }

  protected override string StoreFor() => store;
  protected override void Changed() => Summary = SummaryText.Of(Lines);

  async Task Load() {
    var body = new JsonObject();
    // If the request fails, the method returns before store, status or lines are changed.
    if (!await Run(async () => body = await Services.Api.Get("/inventory/stock-takes/" + MoneyIn.Esc(id)))) return;
    var take = Json.Obj(body, "stock_take");
    store = Json.Str(take, "store_id");
    Status = Json.Str(take, "status");
    Title = Json.Str(take, "no_ref") + (Json.Str(take, "name").Length > 0 ? " · " + Json.Str(take, "name") : "");
    // The lines are cleared first so that a reload replaces them rather than appending duplicates.
    Lines.Clear();
    foreach (var item in Json.List(body, "items")) Lines.Add(StockPayload.TakeItem(item));
  }

  protected override Task Take(ProductHit hit) {
    Error = "";
    // Scans are ignored once a take is no longer a draft. A product not on the sheet is reported
    // by name rather than added.
    if (!IsDraft) return Task.CompletedTask;
    var line = Counting.Scan(Lines, hit);
    Last = line is null ? L.T("stock.take.unknown", hit.Name) : L.T("stock.scan.last", line.Name, line.Qty);
    return Task.CompletedTask;
  }

  [RelayCommand] void Back() => back();

  /// <summary>
  /// A negative count stops the request and shows an error. Both saving and posting go through this
  /// check.
  /// </summary>
  async Task<bool> Patch() => Lines.All(l => l.Count >= 0)
    ? await Do(() => Services.Api.Patch("/inventory/stock-takes/" + MoneyIn.Esc(id), StockPayload.Counts(Lines)))
    : Fail("stock.err.qty");

  bool Fail(string key) { Error = L.T(key); return false; }

  [RelayCommand]
  async Task SaveCounts() {
    if (!IsDraft || !CanSave || !await Patch()) return;
    Services.Toasts.Success(L.T("stock.toast.saved"));
    await done();
  }

  [RelayCommand]
  async Task PostTake() {
    // Counts are saved before posting, and the post is not sent if that save fails.
    if (!CanPost || !CanSave || !await Patch()) return;
    if (!await Do(() => Services.Api.Post("/inventory/stock-takes/" + MoneyIn.Esc(id) + "/post"))) return;
    Services.Toasts.Success(L.T("stock.toast.posted"));
    await done();
  }
}
