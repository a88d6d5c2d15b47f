namespace Lorbenia.Driver.Agent;

/// <summary>A modifier on the wire — name and price.</summary>
public record WireModifier(string Name = "", long Price = 0);
