namespace Lorbenia.Core.Pos;

// A grocery scale sends kilograms; a unit measured in grams, gr or g keeps
// the gram and is not divided by a thousand.
public static class Weighing
{
    static readonly string[] Grams = ["g", "gr", "gram", "grams"];

    static readonly string[] Kilos = ["kg", "kgs", "kilo", "kilogram", "kilograms"];

    /// <summary>A unit a scale can weigh in: kilograms or grams.</summary>
    public static bool IsWeight(string unit) => ByGram(unit) || Kilos.Contains(unit.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Trimmed and case-insensitive, so " G " counts as grams.
    /// </summary>
    public static bool ByGram(string unit) => Grams.Contains(unit.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both branches round to whole grams. 0.4567 kg gives 457 for a gram unit, otherwise 0.457.
    /// </summary>
    public static double Qty(double kg, string unit) =>
        ByGram(unit) ? Math.Round(kg * 1000, MidpointRounding.AwayFromZero) : Math.Round(kg * 1000, MidpointRounding.AwayFromZero) / 1000;

    /// <summary>
    /// Any unit that is not a gram unit is labelled kg.
    /// </summary>
    public static string UnitLabel(string unit) => ByGram(unit) ? "g" : "kg";
}
