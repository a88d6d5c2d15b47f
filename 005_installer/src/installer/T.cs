/*
 * Lets XAML fetch a translated string by Key, resolved once when markup loads.
 */
using System;
using Avalonia.Markup.Xaml;

namespace Lorbenia.Installer.Infrastructure;

public sealed class TranslateExtension(string key) : MarkupExtension
{
    public string Key { get; set; } = key;

    public override object ProvideValue(IServiceProvider serviceProvider) => Localization.Translate(Key);
}
