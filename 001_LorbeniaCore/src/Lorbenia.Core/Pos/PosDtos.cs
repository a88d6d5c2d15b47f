/*
 * Immutable records for point-of-sale tables, the order open at a table, and loyalty settings;
 * every parameter has a default, so each can be built with no arguments.
 */
namespace Lorbenia.Core.Pos;

public sealed record TableOrderInfo(
    string Id = "", long Version = 0, int Guests = 0, int Items = 0, double Qty = 0,
    long Total = 0, string OpenedByName = "", string OpenedAt = "", string UpdatedAt = "");

/// <summary>
/// Order is null unless a TableOrderInfo is supplied.
/// </summary>
public sealed record PosTable(
    string Id = "", string StoreId = "", string Floor = "Main", string Name = "",
    int Seats = 2, string Status = "available", TableOrderInfo? Order = null);

public sealed record Loyalty(bool Enabled = false, long EarnRate = 0, long RedeemValue = 0, long MinRedeem = 0);
