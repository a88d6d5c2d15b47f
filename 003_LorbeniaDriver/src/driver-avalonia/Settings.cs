using Lorbenia.Hardware;
using Lorbenia.Core.Shell;

namespace Lorbenia.Driver.Services;

/// <summary>
/// This station's settings on disk: which device lives where.
/// </summary>
public sealed class DriverConfig
{
    public Dictionary<string, PrinterConfig> Printers { get; set; } = new();
    public DevicePort Scale { get; set; } = new();
    public DevicePort Scanner { get; set; } = new();
    public DevicePort Display { get; set; } = new();
    public string DefaultTemplate { get; set; } = "50x30";
    public MoneyFormat Money { get; set; } = new("IDR", "Rp", 0, ".", ",", "before", "");
    public int TenantPaper { get; set; }
    public bool AutostartAsked { get; set; }

    /// <summary>
    /// Language as an explicit choice written down. Empty means follow the
    /// operating system.
    /// </summary>
    public string Language { get; set; } = "";

    // Tenant and channel last seen. Empty until known.
    public string Tenant { get; set; } = "";
    public string Channel { get; set; } = "";
}

public sealed class LabelBook
{
    public List<LabelTemplate> Templates { get; set; } = new();
}

/// <summary>
/// Device settings and label templates, saved to disk on every change.
/// </summary>
public sealed class Settings
{
    /// <summary>
    /// These are the printer functions this station knows about.
    /// </summary>
    public static readonly string[] Functions = ["receipt", "kitchen", "bar", "label"];
    private readonly JsonFile<DriverConfig> file = new("settings.json");
    private readonly JsonFile<LabelBook> labels = new("labels.json");
    private readonly object gate = new();
    private DriverConfig config;
    private List<LabelTemplate> templates;

    public Settings()
    {
        config = file.Load();
        LoadError = file.Error;
        var book = labels.Load();
        // When both files fail, the settings.json error is the one reported.
        if (LoadError is null) LoadError = labels.Error;
        // If labels.json is missing or empty, the presets are used. Loaded templates are
        // normalised first.
        templates = book.Templates.Count > 0 ? [.. book.Templates.Select(t => t.Normalize())] : [.. LabelTemplate.Presets];
    }

    /// <summary>
    /// Set when settings.json or labels.json could not be read and was set
    /// aside; null when the file was absent or loaded cleanly.
    /// </summary>
    public string? LoadError { get; }

    public event Action? Changed;

    public DriverConfig Config
    {
        // This returns the live object, not a copy. Edit it through Update so the change is saved
        // and Changed fires.
        get { lock (gate) return config; }
    }

    public IReadOnlyList<LabelTemplate> Templates
    {
        get { lock (gate) return [.. templates]; }
    }

    public PrinterConfig Printer(string function)
    {
        // An unconfigured function yields a fresh default whose first field is "none" rather than
        // null. That default is not stored.
        lock (gate) return config.Printers.GetValueOrDefault(function)
            ?? new PrinterConfig("none", "", 0, 9600, true, true, true);
    }

    public void Update(Action<DriverConfig> change)
    {
        lock (gate) { change(config); file.Save(config); }
        Changed?.Invoke();
    }

    public void SetPrinter(string function, PrinterConfig printer) => Update(c => c.Printers[function] = printer);

    public LabelTemplate Template(string id)
    {
        // The fallback order is the requested id, then the configured default, then the first
        // template.
        lock (gate) return templates.FirstOrDefault(t => t.Id == id)
            ?? templates.FirstOrDefault(t => t.Id == config.DefaultTemplate)
            ?? templates[0];
    }

    public void SaveTemplate(LabelTemplate template)
    {
        var clean = template.Normalize();
        lock (gate)
        {
            var i = templates.FindIndex(t => t.Id == clean.Id);
            if (i >= 0) templates[i] = clean; else templates.Add(clean);
            labels.Save(new LabelBook { Templates = templates });
        }
        Changed?.Invoke();
    }

    public void DeleteTemplate(string id)
    {
        lock (gate)
        {
            // Template relies on templates[0], so the last template is never deleted.
            if (templates.Count <= 1) return;
            templates.RemoveAll(t => t.Id == id);
            labels.Save(new LabelBook { Templates = templates });
            // If the default pointed at the removed template, it moves to the first remaining one.
            if (config.DefaultTemplate == id) { config.DefaultTemplate = templates[0].Id; file.Save(config); }
        }
        Changed?.Invoke();
    }
}
