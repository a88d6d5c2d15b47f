/*
 * Drives the adjustments page, switching one screen between a paged list, a read-only detail and
 * an embedded new-adjustment form through the Mode string. Opening a row fetches that document and
 * builds its detail. New creates a form whose callbacks return to the list, and the save callback
 * also refetches it. Submitting a draft from detail posts it, refetches the list and then goes
 * back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Stock;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>Stock adjustments — list, detail, manual form.</summary>
public sealed partial class AdjustmentsViewModel : PagedViewModel<DocRow>
{
    protected override string Path => "/inventory/adjustments";
    protected override string Key => "adjustments";

    /// <summary>
    /// Each change of mode raises change notices for all three flags, so the view can swap screens.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsList), nameof(IsDetail), nameof(IsForm))] private string mode = "list";
    [ObservableProperty] private DocDetail? detail;
    [ObservableProperty] private AdjustmentFormViewModel? form;

    public bool IsList => Mode == "list";
    public bool IsDetail => Mode == "detail";
    public bool IsForm => Mode == "form";
    public bool CanCreate => Services.Can("inventory", "create");
    public bool CanPost => Services.Can("inventory.post", "edit");

    public AdjustmentsViewModel() =>
        SetStatuses([
            new Opt("", L.T("stock.status.all"), false),
            new Opt("draft", L.T("stock.adj.status.draft"), false),
            new Opt("submitted", L.T("stock.adj.status.submitted"), false)
        ]);

    /// <summary>
    /// Only the first call fetches; once a page has loaded, later calls do nothing.
    /// </summary>
    public Task Start() => Loaded ? Task.CompletedTask : Fetch(false);

    protected override DocRow Map(JsonObject row) =>
        new(row, "stock.adj.status.", "date", L.T("stock.reason." + Json.Str(row, "reason")));

    /// <summary>
    /// Limits the list to the currently selected store.
    /// </summary>
    protected override string Filters() => "&store=" + MoneyIn.Esc(MoneyIn.Store);

    /// <summary>Open detail.</summary>
    [RelayCommand]
    private async Task Open(DocRow row)
    {
        // Initialized because the lambda assigns it, and the compiler needs it definitely assigned
        // before it is read below.
        var body = new JsonObject();
        if (!await Run(async () => body = await Services.Api.Get("/inventory/adjustments/" + MoneyIn.Esc(row.Id))))
        {
            return;
        }

        var doc = Json.Obj(body, "adjustment");
        Detail = new DocDetail
        {
            Id = row.Id,
            NoRef = row.NoRef,
            Status = Json.Str(doc, "status"),
            Tag = row.Tag,
            Note = Json.Str(doc, "note"),
            Meta = string.Join(" · ", new[]
            {
                MoneyIn.Day(Json.Str(doc, "date")),
                L.T("stock.reason." + Json.Str(doc, "reason"))
            }.Where(x => x.Length > 0)),
            Items = [.. Json.List(body, "items").Select(i =>
            {
                var s = Json.Str(i, "name");
                // Type subtraction gets a minus sign and any other type a plus, e.g. a subtraction
                // with qty 3 reads "-" followed by the formatted 3.
                var q = (Json.Str(i, "type") == "subtraction" ? "-" : "+")
                    + Fmt.Qty(Json.Num(i, "qty"));
                var serials = Serials.Read(i, "serials");
                return new DocItem(s, q,
                    serials is { Count: > 0 } ? string.Join(", ", serials) : "");
            })]
        };
        Mode = "detail";
    }

    [RelayCommand]
    private void Back()
    {
        Mode = "list";
        Detail = null;
        Form = null;
    }

    [RelayCommand]
    private void New()
    {
        if (!CanCreate) { return; }
        Form = new AdjustmentFormViewModel(
            async () =>
            {
                Form = null;
                Mode = "list";
                await Fetch(false);
            },
            () =>
            {
                Form = null;
                Mode = "list";
            });
        Mode = "form";
    }


    /// <summary>Post a draft from detail.</summary>
    [RelayCommand]
    private async Task Submit()
    {
        // Only a draft open in detail can be posted, and only with post rights and while saving is
        // allowed.
        if (!CanPost || Detail is not { IsDraft: true } d || !CanSave) { return; }
        if (!await Run(() => Services.Api.Post("/inventory/adjustments/" + MoneyIn.Esc(d.Id) + "/submit")))
        {
            return;
        }

        Services.Toasts.Success(L.T("stock.toast.posted"), "");
        // The list is refetched before leaving detail, so the posted status shows on return.
        await Fetch(false);
        Back();
    }
}
