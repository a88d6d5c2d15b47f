/*
 * Immutable records describing receipt and kitchen-ticket requests; every parameter has a default,
 * so omitted values become null, empty, false, one copy, the "kitchen" station or the "id" locale.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Lorbenia.Driver.Agent;

/// <summary>
/// Fields carries free-form JSON beside the fixed text fields.
/// </summary>
public sealed record WireStyle(
    JsonObject? Fields = null,
    string Address = "",
    string City = "",
    string Country = "",
    string Phone = "",
    string Email = "",
    string TaxName = "",
    string Url = "",
    string LogoUrl = "",
    bool Watermark = false);

public sealed record ReceiptRequest(
    string? Id = null,
    WireReceipt? Receipt = null,
    WireStyle? Style = null,
    string Locale = "id",
    int Copies = 1,
    bool Drawer = false);

/// <summary>
/// Qty is a double, so fractions such as 0.5 fit.
/// </summary>
public sealed record WireKitchenItem(double Qty = 1, string Name = "", string Detail = "", IReadOnlyList<string>? Mods = null);

public sealed record WireKitchen(
    string Table = "",
    string At = "",
    string By = "",
    IReadOnlyList<WireKitchenItem>? Items = null,
    string Note = "");

public sealed record KitchenRequest(
    string? Id = null,
    string Station = "kitchen",
    WireKitchen? Ticket = null,
    string Locale = "id");
