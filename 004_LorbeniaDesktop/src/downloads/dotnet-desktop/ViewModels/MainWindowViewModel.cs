/*
 * Defines a row of two texts with Bold and Rule flags, where Line is always the opposite of Rule.
 */
namespace Lorbenia.Desktop.ViewModels;

public sealed record PaperRow(string Left, string Right, bool Bold, bool Rule)
{
    public bool Line => !Rule;
}
