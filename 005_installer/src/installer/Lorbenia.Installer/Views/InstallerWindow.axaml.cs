/*
 * Hosts a ShellView bound to the installer view model and wires the model's callbacks for exiting,
 * language changes and folder picking. Every close attempt passes through the model unless the
 * model itself asked to exit.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Lorbenia.Installer.Infrastructure;
using Lorbenia.Installer.ViewModels;

namespace Lorbenia.Installer.Views;

public partial class InstallerWindow : Window
{
    private readonly InstallerViewModel model;
    private bool leaving;

    public InstallerWindow()
        : this(new InstallerViewModel(Engine.Find())) { }

    public InstallerWindow(InstallerViewModel model)
    {
        InitializeComponent();
        this.model = model;
        model.Exit = () => { leaving = true; Close(); };
        model.LanguageChanged = Mount;
        model.PickFolder = async () =>
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(
                new Avalonia.Platform.Storage.FolderPickerOpenOptions
                {
                    Title = Localization.Translate("options.location"),
                    AllowMultiple = false,
                });
            // Null when the picker is cancelled or the chosen folder has no local path.
            return folders.Count > 0
                ? folders[0].TryGetLocalPath() : null;
        };
        Mount();

        // Title-bar closes are cancelled and handed to RequestClose; only Exit sets leaving, which
        // lets its own Close go through.
        Closing += (_, e) =>
        {
            if (leaving) return;
            e.Cancel = true;
            model.RequestClose();
        };

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) model.RequestClose();
        };
    }

    /// <summary>
    /// Runs at construction and on each language change, replacing the whole view with a new
    /// ShellView.
    /// </summary>
    private void Mount()
    {
        Title = Localization.Translate("app.title");
        Content = new ShellView { DataContext = model };
    }
}
