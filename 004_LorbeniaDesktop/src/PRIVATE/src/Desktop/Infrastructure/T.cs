using Avalonia.Markup.Xaml;
using Lorbenia.Core.Text;

namespace Lorbenia.Desktop.Infrastructure;

// {t:key} in views - the localized text for the key
public sealed class T : MarkupExtension
{
    public T(string key) => Key = key;

    public string Key { get; set; }

    /// <summary>
    /// The text is looked up once when the markup loads and comes back as a plain string, not a
    /// binding.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Key);
}
