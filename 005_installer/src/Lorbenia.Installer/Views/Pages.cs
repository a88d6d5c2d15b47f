/*
 * Maps a wizard Phase to a newly created page view on each call, and returns that view with the
 * given model set as its data context.
 */
using Lorbenia.Installer.ViewModels;

namespace Lorbenia.Installer.Views;

// Every wizard page View is bound to the shared InstallerViewModel.
public static class Pages
{
    public static Avalonia.Controls.Control For(Phase page, InstallerViewModel model)
    {
        // Any Phase value not listed falls through to FinishPage.
        Avalonia.Controls.UserControl view = page switch
        {
            Phase.Welcome => new WelcomePage(),
            Phase.License => new LicensePage(),
            Phase.Options => new OptionsPage(),
            Phase.Ready => new ReadyPage(),
            Phase.Install => new InstallPage(),
            _ => new FinishPage(),
        };
        view.DataContext = model;
        return view;
    }
}
