using Avalonia.Controls;
using Lorbenia.Driver.ViewModels;

namespace Lorbenia.Driver.Views;

/// <summary>
/// &lt;c&gt;PrintersView&lt;/c&gt; — adaptör/yazıcı listesinin ve düzenleyicisinin görünümü.
/// </summary>
public partial class PrintersView : UserControl
{
    /// <summary>
    /// &lt;c&gt;PrintersView.PrintersView()&lt;/c&gt; — parametresiz kurucu.
    /// </summary>
    public PrintersView()
    {
        // Loads the AXAML markup; without this call the view shows no content.
        InitializeComponent();
    }
}
