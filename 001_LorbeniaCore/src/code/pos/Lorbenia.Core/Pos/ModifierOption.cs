using System.Text.Json;

namespace Lorbenia.Core.Pos;

/// <summary>One chosen modifier. <c>Price</c> is the delta, signed: a negative discount lowers the line.</summary>
public sealed record ModifierOption(string Id = "", string Name = "", long Price = 0, bool IsDefault = false);
