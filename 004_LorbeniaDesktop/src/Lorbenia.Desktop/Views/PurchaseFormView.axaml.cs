using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Lorbenia.Core.Stock;
using Lorbenia.Desktop.ViewModels;
namespace Lorbenia.Desktop.Views;
public partial class PurchaseFormView : UserControl
{
    public PurchaseFormView()
    {
        InitializeComponent(true);
    }
}
