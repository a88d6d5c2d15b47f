using Avalonia.Markup.Xaml;

using Lorbenia.Core.Text;

namespace Lorbenia.Driver.Views;

/// <summary>
///
/// Looks a text key up from XAML, so every visible string stays translated.
/// </summary>
/// <param name="key">
/// A key in the core's text table.
/// </param>
public sealed class T(string key) : MarkupExtension
{
    /// <summary>
    /// A text key, e.g. <c>driver.state.none</c>.
    /// </summary>
    public string Key { get; set; } = key;

    /// <inheritdoc/>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        L.T(Key);
}
