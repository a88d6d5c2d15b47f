using System.Collections.Generic;

namespace Lorbenia.Driver.Agent;

/// <summary>One line of a printable payload.</summary>
public sealed record WireLine(
    string Name = "",
    double Qty = 1,
    string Unit = "",
    long Price = 0,
    long Total = 0,
    long Discount = 0,
    string Note = "",
    IReadOnlyList<WireModifier>? Modifiers = null,
    bool Packed = false);
