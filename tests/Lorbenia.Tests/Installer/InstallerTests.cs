using Lorbenia.Installer.Infrastructure;
using Lorbenia.Installer.ViewModels;
using Xunit;

namespace Lorbenia.Tests.Installer;

// One class: Localization is static and the tests switch its language.
public class InstallerTests
{
    [Fact]
    public async Task Wizard_walks_to_install_and_reports_a_missing_payload()
    {
        var model = new InstallerViewModel();
        var exited = false;
        model.Exit = () => exited = true;

        // The first Next leaves the welcome page.
        await model.NextCommand.ExecuteAsync(null);
        Assert.Equal(Phase.License, model.Page);
        // Next stays off until the licence is accepted.
        Assert.False(model.NextEnabled);
        model.Accepted = true;
        Assert.True(model.NextEnabled);

        await model.NextCommand.ExecuteAsync(null);
        // License, then Options, then Ready. The fourth step becomes active and the third is
        // marked done.
        await model.NextCommand.ExecuteAsync(null);
        Assert.Equal(Phase.Ready, model.Page);
        Assert.Equal("Install", model.NextText);
        Assert.True(model.Steps[2].Done);
        Assert.True(model.Steps[3].Active);
        model.BackCommand.Execute(null);
        Assert.Equal(Phase.Options, model.Page);

        // Closing mid-wizard asks for confirmation instead of exiting.
        model.RequestClose();
        Assert.True(model.ConfirmCancel);
        model.KeepCommand.Execute(null);
        Assert.False(model.ConfirmCancel);

        await model.NextCommand.ExecuteAsync(null);
        // Back from Ready then forward twice reaches Install. With no payload present, installing
        // fails there.
        await model.NextCommand.ExecuteAsync(null);
        Assert.Equal(Phase.Install, model.Page);
        Assert.True(model.Failed);
        Assert.Equal(Localization.Translate("install.error.payload"), model.Error);
        Assert.Equal("Close", model.CancelText);

        // After a failure, close exits with no confirmation.
        model.RequestClose();
        Assert.True(exited);
    }

    [Fact]
    public void Setup_log_lines_map_to_progress()
    {
        var total = 0;
        // Until the file count is known, bundle lines yield no progress.
        Assert.Null(Engine.Read("bundle: 0 Extracting: lib/a.dll", ref total));
        Assert.Null(Engine.Read("[INFO] Extracting 3 app files to current", ref total));
        Assert.Equal(3, total);
        // Files map onto 6–84%: file 1 of 3 gives 32, file 3 of 3 gives 84.
        Assert.Equal(32, Engine.Read("bundle: 0 Extracting: lib/a.dll", ref total)!.Percent);
        Assert.Equal(84, Engine.Read("bundle: 2 Skipped: lib/c.dll", ref total)!.Percent);
        // An index past the count stays at 84.
        Assert.Equal(84, Engine.Read("bundle: 9 Extracting: extra.dll", ref total)!.Percent);
        // The steps after extraction have fixed percentages: 88, 92 and 96.
        Assert.Equal(88, Engine.Read("Creating Shortcut: Desktop", ref total)!.Percent);
        Assert.Equal(92, Engine.Read("Running Lorbenia.Desktop.exe --veloapp-install 2.0.0", ref total)!.Percent);
        Assert.Equal(96, Engine.Read("Writing uninstall registry key", ref total)!.Percent);
        Assert.Null(Engine.Read("[INFO] Starting setup", ref total));
    }

    [Theory]
    [InlineData(null, "install")]
    [InlineData("1.9.3", "update")]
    [InlineData("2.0.0", "repair")]
    [InlineData("", "repair")]
    public void Verb_follows_the_installed_version(string? installed, string verb) =>
        Assert.Equal(verb, Engine.Verb(installed is null ? null : new Existing(installed, @"C:\Lorbenia")));

    [Theory]
    [InlineData(@"C:\Lor*benia")]
    [InlineData(@"C:\Lor?benia")]
    [InlineData(@"C:\Lorbenia:x")]
    [InlineData(@"Lorbenia")]
    public void Validate_rejects_malformed_paths(string path) =>
        Assert.Equal("options.error.invalid", Engine.Validate(path, null));

    [Fact]
    public void Validate_keeps_data_and_full_folders_out()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "drive-letter paths");
        var full = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(full, "note.txt"), "");
        // A new folder inside a non-empty one is allowed.
        Assert.Null(Engine.Validate(Path.Combine(full, "new"), null));
        Assert.Equal("options.error.full", Engine.Validate(full, null));
        // A non-empty folder is allowed only if it holds the existing install.
        Assert.Null(Engine.Validate(full, new Existing("1.0.0", full)));
        Assert.Equal("options.error.data", Engine.Validate(Engine.DataDir, null));
        // Both the data folder and its parent are refused.
        Assert.Equal("options.error.data", Engine.Validate(Path.GetDirectoryName(Engine.DataDir)!, null));
    }

    [Fact]
    public void Suggest_installs_into_a_subfolder_of_a_used_folder()
    {
        var picked = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(picked, Engine.Suggest(picked));
        File.WriteAllText(Path.Combine(picked, "note.txt"), "");
        Assert.Equal(Path.Combine(picked, "LorbeniaDesktop"), Engine.Suggest(picked));
    }

    [Fact]
    public void Markdown_parses_headings_lists_and_bold()
    {
        // Consecutive lines join with a space. A table row becomes a bullet of cells joined by ";
        // ", and the separator row is dropped.
        var blocks = Markdown.Parse("# Terms\n\n## Use\nFirst line\nsecond line\n\n- a **bold** point\n12. twelfth\n| a | b |\n|---|---|");
        Assert.Equal(
            [new Block(Kind.Heading, "Terms", Level: 1), new Block(Kind.Heading, "Use", Level: 2),
             new Block(Kind.Paragraph, "First line second line"), new Block(Kind.Bullet, "a **bold** point"),
             new Block(Kind.Number, "twelfth", Index: 12), new Block(Kind.Bullet, "a; b")],
            blocks);
        // Italic markers are dropped and a link keeps only its text. Both merge into the plain
        // span.
        Assert.Equal([("a ", false), ("bold", true), (" see site", false)],
            Markdown.Spans("a **bold** *see* [site](https://example.com)").ToArray());
    }

    [Fact]
    public void Texts_fall_back_from_indonesian_to_english_to_the_key()
    {
        // The language is static, so English is restored even if an assert fails.
        try
        {
            Localization.Use("id");
            Assert.Equal("Lanjut", Localization.Translate("btn.next"));
            // A key with no Indonesian text takes the English one. A key unknown to both comes
            // back as itself.
            Assert.Equal("Lorbenia", Localization.Translate("welcome.hero"));
            Assert.Equal("no.such.key", Localization.Translate("no.such.key"));
            Assert.Equal("Versi 2.0.0", Localization.Translate("side.version", "2.0.0"));
            Assert.StartsWith("# Ketentuan penggunaan", Localization.Legal("eula"));
        }
        finally
        {
            Localization.Use("en");
        }
    }
}
