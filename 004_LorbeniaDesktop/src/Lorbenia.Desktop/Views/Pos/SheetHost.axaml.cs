using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorbenia.Desktop.Views.Pos;

/// <summary>
/// Overlay pane that hosts the active feature sheet. A scrim dims the area and a
/// centred card shows the sheet; the card's maximum height is bound against the
/// scrim panel's <see cref="Avalonia.Visual.Bounds"/> through <c>SheetHeight</c>
/// because XAML MarkupExtensions can't do arithmetic. The sheet swaps by DataType
/// off its <c>Sheet</c> via the DataTemplates in SheetHost.axaml; nothing lives in
/// this code-behind.
/// </summary>
public partial class SheetHost : UserControl
{
    /// <summary>
    /// Builds the scrim, card and sheet templates from SheetHost.axaml; without this call the
    /// control stays empty.
    /// </summary>
    public SheetHost() => AvaloniaXamlLoader.Load(this);
}
