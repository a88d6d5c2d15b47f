using System.Collections.Generic;

namespace Lorbenia.Driver.Agent;

/// <summary>The receipt payload.</summary>
public sealed record WireReceipt(
    string Business = "",
    string Store = "",
    string Address = "",
    string Phone = "",
    string Footer = "",
    string NoRef = "",
    string At = "",
    string Cashier = "",
    string? Customer = "",
    string? Table = "",
    string? OrderType = "",
    string? SaleId = "",
    IReadOnlyList<WireLine>? Lines = null,
    long Subtotal = 0,
    long Discount = 0,
    long Tax = 0,
    long Shipping = 0,
    long Service = 0,
    string? ServiceLabel = "",
    long Rounding = 0,
    long Total = 0,
    long Paid = 0,
    long Change = 0,
    string Method = "",
    IReadOnlyList<WirePayment>? Payments = null,
    bool Offline = false);
