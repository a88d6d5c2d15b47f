using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Lorbenia.Core.Text;
using static Lorbenia.Desktop.Infrastructure.Services;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>One page of the welcome tour: a caption, a screenshot and its key points.</summary>
public sealed record Slide(string Eyebrow, string Title, string Body, Bitmap? Shot, string[] Points);

public sealed record Choice(string Value, string Label, string Hint = "");

public sealed partial class OnboardingViewModel : ViewModelBase
{
    private readonly Action done;

    public OnboardingViewModel(Action done, int start = 0)
    {
        this.done = done;
        // A start of Slides.Length opens the tour directly on personalization.
        index = start;
        Slides =
        [
            new(L.T("onboarding.s1.eyebrow"), L.T("onboarding.s1.title"), L.T("onboarding.s1.body"),
                Shot("pos-general"), [L.T("onboarding.s1.p1"), L.T("onboarding.s1.p2"), L.T("onboarding.s1.p3")]),
            new(L.T("onboarding.s2.eyebrow"), L.T("onboarding.s2.title"), L.T("onboarding.s2.body"),
                Shot("pos-restaurant"), [L.T("onboarding.s2.p1"), L.T("onboarding.s2.p2"), L.T("onboarding.s2.p3")]),
            new(L.T("onboarding.s3.eyebrow"), L.T("onboarding.s3.title"), L.T("onboarding.s3.body"),
                Shot("dashboard"), [L.T("onboarding.s3.p1"), L.T("onboarding.s3.p2"), L.T("onboarding.s3.p3")]),
        ];
    }

    // Slides are real application captures, so the tour shows the screens the way they look.
    public Slide[] Slides { get; }

    /// <summary>A shot from Assets/Shots, shipped as WebP. A missing shot yields no image.</summary>
    private static Bitmap? Shot(string name)
    {
        // Any failure to open or decode the asset gives null, so the slide shows without an image.
        try
        {
            return new Bitmap(AssetLoader.Open(new Uri($"avares://Lorbenia.Desktop/Assets/Shots/{name}.webp")));
        }
        catch (Exception) { return null; }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Current), nameof(IsPersonalize), nameof(IsSlide), nameof(NextLabel), nameof(CanBack), nameof(Dots))]
    private int index;

    /// <summary>
    /// Clamped so that on the personalization step, where Index equals Slides.Length, this still
    /// returns the last slide instead of indexing past the array.
    /// </summary>
    public Slide Current => Slides[Math.Min(Index, Slides.Length - 1)];
    /// <summary>True on the personalization step, after the last tour slide.</summary>
    public bool IsPersonalize => Index >= Slides.Length;
    public bool IsSlide => !IsPersonalize;
    public bool CanBack => Index > 0;
    public string NextLabel => IsPersonalize ? L.T("onboarding.start") : L.T("common.next");

    /// <summary>
    /// One step per slide plus the personalization step: three slides give four steps and four
    /// dots.
    /// </summary>
    public int Total => Slides.Length + 1;
    /// <summary>
    /// Exactly one flag is true, the one for Index. The array is rebuilt each time Index changes.
    /// </summary>
    public bool[] Dots => Enumerable.Range(0, Total).Select(i => i == Index).ToArray();

    [RelayCommand]
    private void Next()
    {
        // The personalization step is the last one, so Next ends the tour through the callback
        // instead of moving Index further.
        if (IsPersonalize) { done(); return; }
        Index++;
    }

    [RelayCommand]
    private void Back()
    {
        if (Index > 0) Index--;
    }

    /// <summary>
    /// Jumps to the personalization step, leaving the tour open rather than ending it.
    /// </summary>
    [RelayCommand]
    private void Skip() => Index = Slides.Length;

    [RelayCommand]
    private void Go(string step) => Index = int.Parse(step);

    // Personalization. Appearance applies live as it is chosen; language moves through
    // L.Use (no restart) and asks the shell to translate itself.
    public Choice[] Themes { get; } =
    [
        new("light", L.T("theme.light"), L.T("theme.light.hint")),
        new("dark", L.T("theme.dark"), L.T("theme.dark.hint")),
        new("system", L.T("theme.system"), L.T("theme.system.hint")),
    ];

    public Choice[] Scales { get; } =
    [
        new("100", "100%", L.T("scale.normal")), new("110", "110%", ""),
        new("125", "125%", L.T("scale.large")), new("150", "150%", ""),
    ];

    /// <summary>
    /// Field initializers bypass the generated setters, so building the view saves nothing.
    /// </summary>
    [ObservableProperty] private string theme = Settings["theme"];
    [ObservableProperty] private string scale = Settings["ui_scale"];
    [ObservableProperty] private bool touch = Settings.Is("touch_mode");
    [ObservableProperty] private bool motion = !Settings.Enabled("reduced_motion");
    [ObservableProperty] private string language = L.Language;

    public Choice[] Languages { get; } = L.Choices.Select(c => new Choice(c.Code, c.Name, c.Code.ToUpperInvariant())).ToArray();

    // These change the product itself, not this one view: appearance is reapplied at once,
    // scale, touch and reduced motion are saved, and a language change retranslates the
    // chrome from the core. Each one persists as it is chosen.
    partial void OnThemeChanged(string value)
    {
        if (value is null) return;
        Settings.Save("theme", value); App.ApplyTheme();
    }

    partial void OnScaleChanged(string value)
    {
        if (value is not null) Settings.Save("ui_scale", value);
    }

    partial void OnTouchChanged(bool value) => Settings.SetFlag("touch_mode", value);
    /// <summary>
    /// The setting is stored inverted: motion on saves reduced_motion as "false".
    /// </summary>
    partial void OnMotionChanged(bool value) => Settings.Save("reduced_motion", value ? "false" : "true");

    partial void OnLanguageChanged(string value)
    {
        // Re-selecting the current language skips the save, L.Use and the Relocalized event.
        if (value is null || value == L.Language) return;
        Settings.SetFlag("language", value);
        L.Use(value);
        // Posted rather than invoked, so handlers run on the UI thread after this change handler
        // returns.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Relocalized?.Invoke());
    }

    /// <summary>Raised on the UI thread after the language changes.</summary>
    public event Action? Relocalized;
}
