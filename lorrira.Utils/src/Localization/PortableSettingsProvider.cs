using System.Text.Json;

namespace lorrira.Utils.Localization;

/// <summary>
/// The settings file in the app data folder (beside the program's settings.json, which holds no
/// language). It holds the language chosen last, so the system language is taken only while no
/// such file exists.
/// </summary>
public static class PortableSettingsProvider
{
    public const string FileName = "language.json";
    private static string? fileName;

    private sealed class Settings
    {
        public string? Language { get; set; }
    }

    /// <summary>
    /// True when the settings file exists, i.e. a language has been fixed before.
    /// </summary>
    public static bool FileNameExists => fileName != null && File.Exists(fileName);

    /// <summary>
    /// Sets the folder of the settings file and applies the language stored there.
    /// </summary>
    public static void SetAppDataFolder(string folder)
    {
        string file = Path.Combine(folder, FileName);
        fileName = null;    // applying the stored language must not write it back
        if (File.Exists(file))
        {
            try
            {
                string? language = JsonSerializer.Deserialize<Settings>(File.ReadAllText(file))?.Language;
                if (language != null && Array.IndexOf(LocalizationService.Instance.GetLanguages(), language) >= 0)
                    LocalizationService.Instance.ActiveLanguage = language;
            }
            catch (JsonException)
            {
                // an unreadable file keeps the current language and is overwritten on the next choice
            }
        }
        fileName = file;
    }

    /// <summary>
    /// Stores the language; does nothing before <see cref="SetAppDataFolder"/>. A file that can't be
    /// written leaves the language active for this run only.
    /// </summary>
    internal static void SaveLanguage(string language)
    {
        if (fileName == null)
            return;
        try
        {
            File.WriteAllText(fileName, JsonSerializer.Serialize(new Settings { Language = language }));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }
}
