/*
 * Immutable snapshot of an in-progress point-of-sale order: cart lines, optional customer, table,
 * order type, note, discount, redeemed points, held orders, a pending payment intent, register and
 * configuration.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace Lorbenia.Core.Pos;

public sealed record PosDraft {
  /// <summary>
  /// Lists and strings default to empty, so only Customer, Intent and Cfg can be null on a fresh
  /// draft.
  /// </summary>
  public IReadOnlyList<CartLine> Lines { get; init; } = [];
  public CustomerRow? Customer { get; init; }
  public string TableId { get; init; } = "";
  public string TableName { get; init; } = "";
  public string OrderType { get; init; } = "";
  public string Note { get; init; } = "";
  public long Discount { get; init; }
  public long RedeemPoints { get; init; }
  public IReadOnlyList<HeldOrder> Held { get; init; } = [];
  public PayIntent? Intent { get; init; }
  public string RegisterId { get; init; } = "";
  public PosCfg? Cfg { get; init; }
}
