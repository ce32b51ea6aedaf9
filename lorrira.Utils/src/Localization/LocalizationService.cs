using System.Globalization;
using System.Text.Json;

namespace lorrira.Utils.Localization;

/// <summary>
/// Texts of the program in the active language. Each language is one embedded file
/// (Texts/&lt;id&gt;.json) of sections, each section an object of key/text pairs. A key the active
/// language lacks comes from English; a key no language holds gives "".
/// </summary>
public sealed class LocalizationService : INamedObject
{
    public const string FallbackLanguage = "en";
    private const string ResourcePrefix = "lorrira.Utils.Localization.Texts.";
    private const string ResourceSuffix = ".json";

    private static readonly Lazy<LocalizationService> instance = new(() => new LocalizationService());
    public static LocalizationService Instance => instance.Value;

    // language id -> section -> key -> text
    private readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> texts = new();
    private volatile string activeLanguage = FallbackLanguage;

    public sealed class ActiveLanguageChangedEventArgs : EventArgs
    {
        public ActiveLanguageChangedEventArgs(string oldLanguage, string newLanguage)
        {
            OldLanguage = oldLanguage;
            NewLanguage = newLanguage;
        }

        public string OldLanguage { get; }
        public string NewLanguage { get; }
    }

    public event EventHandler<ActiveLanguageChangedEventArgs>? ActiveLanguageChanged;

    private LocalizationService()
    {
        var assembly = typeof(LocalizationService).Assembly;
        foreach (string name in assembly.GetManifestResourceNames())
        {
            if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal) || !name.EndsWith(ResourceSuffix, StringComparison.Ordinal))
                continue;
            string language = name.Substring(ResourcePrefix.Length, name.Length - ResourcePrefix.Length - ResourceSuffix.Length);
            using var stream = assembly.GetManifestResourceStream(name)!;
            texts[language] = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
        }
    }

    public string ObjectName => "LocalizationService";

    /// <summary>
    /// The id of the language texts are given in ("en", "de"...). Setting it stores the choice
    /// (<see cref="PortableSettingsProvider"/>) and raises <see cref="ActiveLanguageChanged"/> when it
    /// differs.
    /// </summary>
    public string ActiveLanguage
    {
        get => activeLanguage;
        set
        {
            string old = activeLanguage;
            activeLanguage = value;
            PortableSettingsProvider.SaveLanguage(value);
            if (old != value)
                ActiveLanguageChanged?.Invoke(this, new ActiveLanguageChangedEventArgs(old, value));
        }
    }

    /// <summary>
    /// The ids of the shipped languages.
    /// </summary>
    public string[] GetLanguages() => texts.Keys.OrderBy(l => l, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The name of a language in that language ("Deutsch"), or the id when it has none.
    /// </summary>
    public string GetLanguageNativeName(string language)
    {
        string? name = GetStringForLanguage(ObjectName, "nativeName", language);
        return string.IsNullOrEmpty(name) ? language : name;
    }

    /// <summary>
    /// The text of a key in the given language only, or null.
    /// </summary>
    public string? GetStringForLanguage(string section, string key, string language)
    {
        if (texts.TryGetValue(language, out var sections) && sections.TryGetValue(section, out var keys) &&
            keys.TryGetValue(key, out string? text))
            return text;
        return null;
    }

    public string GetString(INamedObject namedObject, string key, params object[] args) => GetString(namedObject.ObjectName, key, args);

    /// <summary>
    /// The text of a key in the active language, else in English, else "". Without args the text
    /// comes back as it stands (callers format it or read its placeholders themselves); with args it
    /// is formatted, and a template that does not fit them comes back unformatted.
    /// </summary>
    public string GetString(string section, string key, params object[] args)
    {
        string text = GetStringForLanguage(section, key, activeLanguage) ??
            GetStringForLanguage(section, key, FallbackLanguage) ?? string.Empty;
        if (args == null || args.Length == 0)
            return text;
        try
        {
            return string.Format(CultureInfo.CurrentCulture, text, args);
        }
        catch (FormatException)
        {
            return text;
        }
    }
}
