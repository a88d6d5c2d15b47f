using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// Stock transfers between outlets: a paged list, one transfer's detail
/// (dispatch, receive, cancel) and the transfer form. Back-office only.
/// </summary>
public sealed partial class TransfersViewModel : PagedViewModel<DocRow>
{
    protected override string Path => "/inventory/transfers";
    protected override string Key => "transfers";

    /// <summary>
    /// The meta column reads "origin &gt; destination".
    /// </summary>
    protected override DocRow Map(JsonObject row) => new(
        row,
        "stock.tr.status.",
        "transfer_date",
        Json.Str(row, "from_store") + " > " + Json.Str(row, "to_store"));

    /// <summary>
    /// The empty value lists every status.
    /// </summary>
    public TransfersViewModel() => SetStatuses([
        new Opt("", L.T("stock.status.all")),
        new Opt("draft", L.T("stock.tr.status.draft")),
        new Opt("sent", L.T("stock.tr.status.sent")),
        new Opt("received", L.T("stock.tr.status.received")),
        new Opt("canceled", L.T("stock.tr.status.canceled"))]);

    /// <summary>Which view is active: list / detail / form.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsList), nameof(IsDetail), nameof(IsForm))]
    public partial string Mode { get; set; } = "list";

    public bool IsList => Mode == "list";
    public bool IsDetail => Mode == "detail";
    public bool IsForm => Mode == "form";

    /// <summary>The transfer opened in the detail view, with its lines.</summary>
    [ObservableProperty]
    public partial DocDetail? Detail { get; set; }

    /// <summary>The transfer form while it is open.</summary>
    [ObservableProperty]
    public partial TransferFormViewModel? Form { get; set; }

    /// <summary>Loads the first page unless already loaded.</summary>
    public Task Start() => Loaded ? Task.CompletedTask : Fetch(false);

    [RelayCommand]
    async Task Open(DocRow row) => await OpenId(row);

    async Task OpenId(DocRow row)
    {
        var body = new JsonObject();
        // On failure Run shows the error and the list stays active.
        if (!await Run(async () => body = await Services.Api.Get(
            "/inventory/transfers/" + MoneyIn.Esc(row.Id)), quiet: false))
            return;
        // The header sits under "transfer", while the lines sit beside it at the top level of the
        // response.
        var t = Json.Obj(body, "transfer");
        Detail = new DocDetail
        {
            Id = row.Id,
            NoRef = row.NoRef,
            Status = Json.Str(t, "status"),
            Tag = row.Tag,
            Note = Json.Str(t, "note"),
            Meta = row.Meta,
            Items = [.. Json.List(body, "items").Select(i =>
            {
                // Lines without serials show an empty cell rather than a separator.
                var serials = Serials.Read(i, "serials");
                return new DocItem(
                    Json.Str(i, "name"),
                    Fmt.Qty(Json.Num(i, "qty")),
                    serials is { Count: > 0 } ? string.Join(", ", serials) : "");
            })],
        };
        // Mode switches last, so the detail view shows only once Detail is filled.
        Mode = "detail";
    }

    /// <summary>Back to the list.</summary>
    [RelayCommand]
    void Back()
    {
        // Clearing Detail and Form drops the open transfer so nothing stale shows on the next
        // open.
        Mode = "list";
        Detail = null;
        Form = null;
    }

    /// <summary>The form for a new transfer.</summary>
    [RelayCommand]
    void New()
    {
        if (!CanCreate) return;
        // After a save the list is refetched so the new transfer appears; cancelling only closes
        // the form.
        Form = new TransferFormViewModel(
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

    /// <summary>Run a transfer verb, then return to the list on success.</summary>
    async Task Act(string path, string toast)
    {
        // Runs only with a transfer open in detail and when CanSave allows it.
        if (Detail is not { } d || !CanSave) return;
        if (!await Do(() => Services.Api.Post(
            "/inventory/transfers/" + MoneyIn.Esc(d.Id) + "/" + path))) return;
        Services.Toasts.Success(L.T(toast));
        // The list is refetched before leaving the detail, so the row shows the new status.
        await Fetch(false);
        Back();
    }

    /// <summary>Dispatch — the origin's stock drops now.</summary>
    [RelayCommand]
    Task Dispatch() => CanCreate ? Act("dispatch", "stock.toast.sent") : Task.CompletedTask;

    /// <summary>Receive — the destination's stock rises now.</summary>
    [RelayCommand]
    Task Receive() => CanReceive ? Act("receive", "stock.toast.received") : Task.CompletedTask;

    /// <summary>Cancel the transfer.</summary>
    [RelayCommand]
    Task Cancel() => CanCreate ? Act("cancel", "stock.toast.canceled") : Task.CompletedTask;

    public bool CanCreate => Services.Can("inventory", "create");

    public bool CanReceive => Services.Can("inventory.post", "edit");
}
