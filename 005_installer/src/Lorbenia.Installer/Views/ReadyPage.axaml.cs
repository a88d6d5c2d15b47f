using Avalonia.Controls;

namespace Lorbenia.Installer.Views;

public partial class ReadyPage : UserControl
{
    public ReadyPage() => InitializeComponent();
}
