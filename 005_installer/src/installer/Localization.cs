/*
 * Looks up installer text and legal documents from embedded resources by language. Use picks the
 * language and rebuilds the active table, merging driver-specific entries over the base file when
 * Engine.Driver is set. Translate then searches that table, then English, and otherwise returns
 * the key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Lorbenia.Installer.Infrastructure;

public static class Localization
{
    public static string[] Supported { get; } = ["id", "en"];

    public static string Language { get; private set; } = "en";

    private static Dictionary<string, string> strings = Product("en");
    private static readonly Dictionary<string, string> fallback = Load("en");

    /// <summary>
    /// Codes outside Supported defer to the OS UI language, so Use("fr") on an Indonesian system
    /// selects "id" and elsewhere selects "en".
    /// </summary>
    public static void Use(string language)
    {
        Language = Supported.Contains(language) ? language
                 : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "id" ? "id"
                 : "en";
        strings = Product(Language);
    }

    /// <summary>
    /// A key missing from both tables comes back unchanged, so gaps show the key itself.
    /// </summary>
    public static string Translate(string key) =>
        strings.TryGetValue(key, out var value) ? value
      : fallback.TryGetValue(key, out var backup) ? backup
      : key;

    /// <summary>
    /// Invariant culture keeps numeric arguments stable, so 1.5 renders as "1.5" whatever the OS
    /// locale.
    /// </summary>
    public static string Translate(string key, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, Translate(key), args);

    public static string Legal(string name) => Read($"legal/{name}.{Language}.md");

    public static Dictionary<string, string> Load(string code) =>
        JsonSerializer.Deserialize(Read($"text/{code}.json"), Json.Default.DictionaryStringString)
            ?? [];

    private static Dictionary<string, string> Product(string code)
    {
        var product = Load(code);
        if (Engine.Driver)
            foreach (var (k, v) in Load("driver." + code)) product[k] = v;
        return product;
    }

    private static string Read(string resource)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
        if (stream is null) return "";
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

public enum Kind { Paragraph, Heading, Bullet, Number }

public sealed record Block(Kind Kind, string Text, int Level = 0, int Index = 0);
