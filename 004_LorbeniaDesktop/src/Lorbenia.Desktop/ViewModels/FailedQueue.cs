/*
 * Lists the failed sales kept in the local database and lets the user retry or discard each one.
 * Reload turns every stored sale into a FailedRow, reading the reference, date and paid amount
 * from its JSON body and the reason through FailedRow.Why. Retry and Discard change the sale in
 * the database, refresh the outbox and then rebuild the rows.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

public sealed record FailedRow(
    FailedSale Sale,
    string Ref,
    string Detail,
    string Reason,
    bool Conflict,
    string Hint = "")
{
    public bool HasHint => Hint.Length > 0;

    /// The exception turns the stored server answer into a readable sentence.
    /// A serial reason is enriched with the serials listed in the message.
    public static string Why(FailedSale sale)
    {
        var friendly = new ApiException(sale.Status, sale.Code, L.T("error.invalid"), sale.Error).Friendly;
        // Only codes starting with "serial_" get the serial list, and only when the message names
        // at least one serial.
        return sale.Code.StartsWith("serial_", StringComparison.Ordinal)
               && Serials.FromMessage(sale.Error) is { Count: > 0 } listed
            ? Serials.Listed(friendly, listed)
            : friendly;
    }
}

public sealed partial class FailedQueue : ObservableObject
{
    private readonly LocalDb db;
    private readonly Outbox outbox;

    public ObservableCollection<FailedRow> Rows { get; } = [];
    public bool Empty => Rows.Count == 0;
    [ObservableProperty] private bool busy;

    public FailedQueue(LocalDb db, Outbox outbox)
    {
        this.db = db;
        this.outbox = outbox;
        Reload();
    }

    private void Reload()
    {
        Rows.Clear();
        foreach (var sale in db.FailedSales())
        {
            var body = JsonNode.Parse(sale.Body) as JsonObject;
            var date = Json.Str(body, "date");
            // A date of 16 or more characters is cut to its first 16 with 'T' made a space; a
            // shorter date drops the date prefix entirely.
            Rows.Add(new FailedRow(
                sale,
                Json.Str(body, "no_ref"),
                (date.Length >= 16 ? date[..16].Replace('T', ' ') + " · " : "")
                    + L.T("sales.failed.paid", Fmt.Money(Json.Long(body, "paid"))),
                FailedRow.Why(sale),
                sale.ConflictId.Length > 0,
                sale.Code.StartsWith("serial_", StringComparison.Ordinal) ? L.T("serial.failed.hint") : ""));
        }
        // Empty is computed from Rows, so its change must be raised by hand after the rebuild.
        OnPropertyChanged(nameof(Empty));
    }

    [RelayCommand] private async Task Retry(FailedRow row)
    {
        Busy = true;
        db.Retry(row.Sale.Id);
        outbox.Refresh();
        // The drain is awaited before Reload so the rebuilt list shows the retry's outcome, and
        // Busy stays true until then.
        await outbox.Drain(CancellationToken.None);
        Reload();
        Busy = false;
    }

    [RelayCommand] private void Discard(FailedRow row)
    {
        db.Discard(row.Sale.Id);
        outbox.Refresh();
        Reload();
    }
}
