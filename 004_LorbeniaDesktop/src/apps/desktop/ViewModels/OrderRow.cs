namespace Lorbenia.Desktop.ViewModels;

/// <summary>One row on an order list: enough to recognise the order, small enough to render cheaply.</summary>
public sealed record OrderRow(
    string Id,
    string SaleId,
    string Ref,
    string Customer,
    string Total,
    long Amount,
    string Status,
    bool Paid,
    string Time);
