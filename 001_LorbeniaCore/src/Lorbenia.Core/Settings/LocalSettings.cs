/*
 * Holds a cashier device's settings and turns them into display text. The constructor reads field
 * definitions from the embedded settings.json resource, then loads two JSON dictionaries from
 * disk: option values, and machine flags that are never validated. The indexer resolves each
 * option through four layers: tenant values, the local file, branding defaults, then the field
 * default. Number, Money, Date, Grouped and ParseMinor all read the resolved number, currency and
 * date formats. Save, SetFlag and Reset write the whole dictionary through Write and then raise
 * PropertyChanged with the key id, or with an empty name for Reset.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Core.Settings;

/// <summary>
/// The cashier's local settings: plain JSON under LocalApplicationData.
/// Categories come from the embedded settings.json resource. A stored value
/// that no longer fits its field falls back to the next source or the default.
/// </summary>
public sealed class LocalSettings : ObservableObject
{
    /// <summary>
    /// SpecialFolderOption.Create only makes sure LocalApplicationData exists; the Lorbenia
    /// subfolder is created by Write on the first save.
    /// </summary>
    public static readonly string Directory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Lorbenia");

    private readonly string file;
    private readonly string flagsFile;
    public SettingCategory[] Categories { get; }
    public bool LoadFailed { get; }
    /// <summary>
    /// Save and SetFlag give values and flags a new copied dictionary instead of changing the old
    /// one, and UseTenant swaps tenant whole.
    /// </summary>
    private Dictionary<string, string> values = new();
    private Dictionary<string, string> flags = new(); // machine-owned state, never a settings option
    private Dictionary<string, string> tenant = new(); // store_settings win over the local file
    // Branding defaults: used only when neither the tenant nor the local file holds a valid value.
    private Dictionary<string, string> soft = new();

    public LocalSettings(string? directory = null)
    {
        // A caller-supplied directory replaces the shared per-user folder for both files.
        string dir = directory ?? Directory;
        file = Path.Combine(dir, "settings-v1.json");
        flagsFile = Path.Combine(dir, "desktop-v1.json"); // unknown keys kept on rewrite
        using Stream stream = typeof(LocalSettings).Assembly
            .GetManifestResourceStream("settings.json")!;
        using JsonDocument doc = JsonDocument.Parse(stream);
        // A field missing "type" becomes a select, a missing "maxLength" becomes 160, and a
        // missing "options" becomes an empty array, so a select with no options rejects every
        // value and always shows its default.
        Categories = doc.RootElement.GetProperty("categories").EnumerateArray()
            .Select(c => new SettingCategory(
                c.GetProperty("id").GetString()!,
                c.GetProperty("label").GetString()!,
                c.GetProperty("fields").EnumerateArray().Select(f => new SettingField(
                    f.GetProperty("id").GetString()!,
                    f.GetProperty("label").GetString()!,
                    f.GetProperty("default").GetString()!,
                    f.TryGetProperty("type", out var type) ? type.GetString()! : "select",
                    f.TryGetProperty("description", out var hint) ? hint.GetString()! : "",
                    f.TryGetProperty("options", out var options)
                        ? options.EnumerateArray()
                            .Select(o => o.EnumerateArray().Select(v => v.GetString()!).ToArray()).ToArray()
                        : [],
                    f.TryGetProperty("maxLength", out var max) ? max.GetInt32() : 160)).ToArray()))
            .ToArray();
        // Values are read before flags, so if only the flags file fails, the loaded values stay in
        // effect while LoadFailed is still set.
        try
        {
            if (File.Exists(file))
                values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
                         ?? new();
            if (File.Exists(flagsFile))
                flags = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(flagsFile))
                        ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            LoadFailed = true; // corrupt or locked: defaults for this session
        }
    }

    /// <summary>
    /// An id that settings.json does not declare makes First throw InvalidOperationException, so
    /// the indexer, Save and Enabled all throw for it.
    /// </summary>
    private SettingField Field(string id) =>
        Categories.SelectMany(c => c.Fields).First(f => f.Id == id);

    /// <summary>
    /// A toggle needs exactly "true" or "false", and text is limited to MaxLength, so a
    /// 161-character text under the default limit fails. Any other type must match the first
    /// element, the stored value, of one of its option pairs.
    /// </summary>
    private static bool Valid(SettingField field, string? value) =>
        value is not null && field.Type switch
        {
            "toggle" => value is "true" or "false",
            "text" => value.Length <= field.MaxLength,
            _ => field.Options.Any(o => o[0] == value),
        };

    public string this[string id]
    {
        get
        {
            SettingField field = Field(id);
            // An invalid value in a layer is skipped rather than shown. For example, a tenant
            // number_format that is not among the options falls through to the local file, then to
            // branding, then to the default.
            return tenant.TryGetValue(id, out string? t) && Valid(field, t)
                   ? t                       // store_settings format_* rows
                   : values.TryGetValue(id, out string? v) && Valid(field, v)
                   ? v
                   : soft.TryGetValue(id, out string? b) && Valid(field, b)
                   ? b                       // tenant default until saved locally
                   : field.Default;
        }
    }
    /// <summary>The tenant rounding policy (operator-owned): auto | top | bottom | nearest.</summary>
    public string Rounding => tenant.GetValueOrDefault("rounding_mode", "auto");
    /// <summary>The tenant free-text formatter switch.</summary>
    public bool AutoFormat => tenant.GetValueOrDefault("auto_format_number", "true") == "true";

    /// <summary>
    /// Reports only that the key is present, even when its value would fail validation.
    /// </summary>
    public bool Tenant(string id) => tenant.ContainsKey(id);

    /// <summary>Workspace policy over defaults: the store format_* rows win
    /// unconditionally; branding supplies a theme/motion default only. Each
    /// call replaces the previous tenant values with the keys present.</summary>
    public void UseTenant(JsonObject? system, JsonObject? branding = null)
    {
        // Branding defaults are rebuilt on every call, so passing null branding clears them. Trim
        // strips the JSON quotes from strings, while booleans and numbers already serialize bare,
        // for example true becomes "true".
        soft = new Dictionary<string, string>();
        JsonNode? theme = branding?["default_theme"];
        if (theme is not null) soft["theme"] = theme.ToJsonString().Trim('"');
        if (branding?["reduced_motion"] is JsonNode motion)
            soft["reduced_motion"] = motion.ToJsonString().Trim('"');
        // Only these five keys are copied from the system object; any other key in it is ignored.
        string[] known = ["date_format", "number_format", "currency_format",
                          "rounding_mode", "auto_format_number"];
        Dictionary<string, string> next = new();
        foreach (string key in known)
            if (system?[key] is JsonNode node)
                next[key] = node.ToJsonString().Trim('"');
        // PropertyChanged is raised only for the keys in the new tenant set.
        tenant = next;
        foreach (string key in next.Keys)
            OnPropertyChanged(key);
    }

    public bool Enabled(string id) => this[id] == "true";
    /// <summary>
    /// A stored ui_scale of "125" gives 1.25.
    /// </summary>
    public double Scale => double.Parse(this["ui_scale"], System.Globalization.CultureInfo.InvariantCulture) / 100;

    public void Save(string id, string value)
    {
        // An invalid value throws ArgumentException with the id as its message, before anything is
        // written.
        if (!Valid(Field(id), value)) throw new ArgumentException(id);
        values = new(values) { [id] = value };
        Write(file, values);
        OnPropertyChanged(id);
    }

    public string Flag(string id, string fallback = "") => flags.TryGetValue(id, out string? v) ? v : fallback;
    public bool Is(string id) => Flag(id) == "true";
    /// <summary>
    /// Flags take any string; no field definition is consulted.
    /// </summary>
    public void SetFlag(string id, string value)
    {
        flags = new(flags) { [id] = value };
        Write(flagsFile, flags);
        OnPropertyChanged(id);
    }
    public void SetFlag(string id, bool value) => SetFlag(id, value ? "true" : "false");

    /// <summary>
    /// Clears only the local values, so tenant values, branding defaults and flags still apply. The
    /// empty property name tells listeners that every property may have changed.
    /// </summary>
    public void Reset()
    {
        values = new();
        Write(file, values);
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Writes to a .tmp file with WriteThrough and flushes it to disk before the overwriting move,
    /// so an interrupted write leaves the previous file whole.
    /// </summary>
    private static void Write(string path, Dictionary<string, string> next)
    {
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, next);
            stream.Flush(true);
        }
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// The "id" and "dot_plain" styles group with dots and use a decimal comma; every other style
    /// does the reverse.
    /// </summary>
    private bool DotGroups => this["number_format"] is "id" or "dot_plain";
    private static readonly string[] Months =
        ["January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December"];
    private static readonly string[] Bulan =
        ["Januari", "Februari", "Maret", "April", "Mei", "Juni", "Juli", "Agustus", "September", "Oktober", "November", "Desember"];

    public string Number(decimal value, int? digits = null)
    {
        var culture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        culture.NumberFormat.NumberGroupSeparator = DotGroups ? "." : ",";
        culture.NumberFormat.NumberDecimalSeparator = DotGroups ? "," : ".";
        // With no digits given, the fraction digits are optional '#' characters: "id" formats
        // 1234.5 as "1.234,5". With digits given they are fixed zeros: digits 2 gives "1.234,50".
        // Midpoints round away from zero, so 2.005 shows as "2.01".
        int places = digits ?? (this["number_format"].EndsWith("_plain", StringComparison.Ordinal) ? 0 : 2);
        string pattern = "#,##0" + (places > 0 ? "." + new string(digits is null ? '#' : '0', places) : "");
        return Math.Round(value, places, MidpointRounding.AwayFromZero).ToString(pattern, culture);
    }

    /// <summary>A quantity in the number format: whole counts plain, weights to three places
    /// without trailing zeros.</summary>
    public string Quantity(double value)
    {
        char point = DotGroups ? ',' : '.';
        string text = Number((decimal)value, 3);
        // Number gives three fixed places, so trailing zeros and then a bare point are trimmed: in
        // dot grouping 2.5 becomes "2,500" and then "2,5", and 1000 becomes "1.000,000" and then
        // "1.000".
        return text.Contains(point) ? text.TrimEnd('0').TrimEnd(point) : text;
    }

    /// <summary>Minor-unit exponent per currency as displayed.</summary>
    public static int Decimals(string currency) => currency is "IDR" or "" ? 0 : 2;

    /// <summary>
    /// The minor amount is always in hundredths. For IDR and the empty currency, the amount is
    /// divided by 100 with the tenant rounding mode: 123450 is 1234.50 and shows as "Rp1.235" under
    /// auto. An unknown code is used as its own symbol with two decimals.
    /// </summary>
    public string Money(long minor, string currency = "IDR")
    {
        string symbol = currency switch { "IDR" => "Rp", "USD" => "$", "MYR" => "RM", "SGD" => "S$", "EUR" => "€", _ => currency };
        int exponent = Decimals(currency);
        decimal major = exponent < 2
            ? (decimal)DivRound(minor, (long)Math.Pow(10, 2 - exponent), Rounding) / (decimal)Math.Pow(10, exponent)
            : minor / 100m;
        // The sign is added outside the symbol, so a negative amount reads "-Rp1.235".
        string value = Number(Math.Abs(major), exponent);
        string sign = major < 0 ? "-" : "";
        string style = this["currency_format"];
        string amount = style == "after"
            ? value + symbol
            : style == "before_space" ? symbol + " " + value
            : style == "dot" ? symbol + ". " + value
            : symbol + value;
        return sign + amount;
    }

    /// <summary>
    /// C# division truncates toward zero and r takes the sign of num. "top" rounds up, "bottom"
    /// rounds down, and any other mode rounds halves away from zero. For -150/100, q is -1 and r is
    /// -50, so top gives -1, bottom gives -2 and auto gives -2.
    /// </summary>
    private static long DivRound(long num, long den, string mode)
    {
        long q = num / den, r = num - q * den;
        if (r == 0) return q;
        return mode == "top" ? (num >= 0 ? q + 1 : q)
             : mode == "bottom" ? (num >= 0 ? q : q - 1)
             : 2 * Math.Abs(r) >= den ? (num >= 0 ? q + 1 : q - 1) : q; // auto/nearest
    }

    public string Date(DateTime at)
    {
        // Only the Indonesian interface language gets Indonesian month names; every other language
        // gets English ones.
        string month = Lorbenia.Core.Text.L.Language == "id" ? Bulan[at.Month - 1] : Months[at.Month - 1];
        // MMMM is parked as a placeholder so the following MM pass cannot split it into two month
        // numbers. For example, "dd MMMM yyyy" on day 5 of month 3 becomes "05 Maret" followed by
        // the year.
        return this["date_format"]
            .Replace("yyyy", at.Year.ToString("0000", System.Globalization.CultureInfo.InvariantCulture))
            .Replace("MMMM", "\u0001")                 // month name contains no date tokens; placeholder survives the ordinal replaces
            .Replace("MM", at.Month.ToString("00", System.Globalization.CultureInfo.InvariantCulture))
            .Replace("dd", at.Day.ToString("00", System.Globalization.CultureInfo.InvariantCulture))
            .Replace("\u0001", month);
    }

    /// <summary>DateTimeText honours the tenant date format; time stays as the
    /// cashier's OS clock (not operator policy).</summary>
    public string DateTimeText(DateTime at) => Date(at) + " " + at.ToString("HH:mm",
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Reformats typed text in the store's style when AutoFormat is on. In "id", "1234567,891"
    /// becomes "1.234.567,89".
    /// </summary>
    public string Grouped(string input)
    {
        if (!AutoFormat) return input;
        char group = DotGroups ? '.' : ',', sep = DotGroups ? ',' : '.';
        // A plain (no separator) style keeps no fraction at all.
        bool plain = this["number_format"].EndsWith("_plain", StringComparison.Ordinal);
        // Everything except digits is dropped, as is the decimal separator in plain styles. Only
        // the first separator splits whole from fraction, and the fraction keeps two digits.
        string cleaned = new(input.Where(c => char.IsDigit(c) || (!plain && c == sep)).ToArray());
        int cut = cleaned.IndexOf(sep);
        string whole = (cut < 0 ? cleaned : cleaned[..cut]).TrimStart('0');
        string fraction = cut < 0 ? "" : sep + new string(cleaned[(cut + 1)..].Where(char.IsDigit).Take(2).ToArray());
        // Leading zeros are trimmed, so "000" becomes "0", an input of only "," becomes "0,", and
        // an empty input stays empty.
        if (whole.Length == 0) whole = cleaned.Length > 0 ? "0" : "";
        // (length + 2) / 3 chunks are cut from the right and then reversed, so "1234567" becomes 1
        // | 234 | 567.
        return string.Join(group, Enumerable.Range(0, (whole.Length + 2) / 3)
            .Select(i => whole[Math.Max(0, whole.Length - 3 * (i + 1))..(whole.Length - 3 * i)]).Reverse()) + fraction;
    }

    /// <summary>The whole minor units of what the cashier typed. Refuses rather
    /// than guessing when the text does not match the store's style.</summary>
    public long ParseMinor(string input)
    {
        // The pattern accepts either bare digits or correctly placed thousands groups, plus an
        // optional separator with one or two digits. Signs, spaces inside the number and misplaced
        // groups throw FormatException, and plain styles still accept a fraction here.
        string group = DotGroups ? "." : ",", sep = group == "." ? "," : ".";
        string text = input.Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(text,
            $@"^(?:[0-9]+|[0-9]{{1,3}}(?:{System.Text.RegularExpressions.Regex.Escape(group)}[0-9]{{3}})+)(?:{System.Text.RegularExpressions.Regex.Escape(sep)}[0-9]{{1,2}})?$"))
            throw new FormatException();
        // In comma grouping, "1,234.5" becomes "1234.5" and then 123450 hundredths, the same unit
        // that Money expects.
        return (long)(decimal.Parse(text.Replace(group, "").Replace(sep, "."),
            System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture) * 100m);
    }
}

/// <summary>A group of options, as settings.json lists them.</summary>
public sealed record SettingCategory(string Id, string Label, SettingField[] Fields);

/// <summary>One option: a select (value/label pairs), a toggle or free text.</summary>
public sealed record SettingField(string Id, string Label, string Default, string Type, string Description,
    string[][] Options, int MaxLength);
