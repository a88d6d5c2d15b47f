using Avalonia.Controls.ApplicationLifetimes;
using Lorbenia.Core.Domain;
using Lorbenia.Desktop.ViewModels.Pos;
using Avalonia.Controls;
using Avalonia.Input;
using Lorbenia.Core.Services;
using Lorbenia.Desktop.Infrastructure;
using Avalonia;
using Avalonia.Threading;

namespace Lorbenia.Desktop.Views.Pos;

public partial class OrderPanel : UserControl
{
    public OrderPanel()
    {
        InitializeComponent();
    }
}
