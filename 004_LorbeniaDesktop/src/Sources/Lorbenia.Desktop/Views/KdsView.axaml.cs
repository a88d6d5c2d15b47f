using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorbenia.Desktop.Views;

/// <summary>
/// Kitchen/bar display: live tickets with per-line cook status.
/// </summary>
public partial class KdsView : UserControl
{
    public KdsView()
    {
        InitializeComponent();
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
