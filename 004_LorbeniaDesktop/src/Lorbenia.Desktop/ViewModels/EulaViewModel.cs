using System.Diagnostics;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// Shows the EULA and records the user's acceptance before the app continues.
/// </summary>
public sealed partial class EulaViewModel(Action accepted) : ViewModelBase
{
    public string Title => L.T("eula.title");

    /// The full EULA text shown on the screen.
    public string Body => L.T("eula.body");

    [RelayCommand] private void Read()
    {
        // The page opens only on Windows; elsewhere the command does nothing. UseShellExecute
        // hands the URL to the shell to open.
        if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo("https://pos-vendor.example/legal/eula") { UseShellExecute = true });
    }

    [RelayCommand] private void Accept()
    {
        LegalSync.Accept();
        accepted();
    }
}
