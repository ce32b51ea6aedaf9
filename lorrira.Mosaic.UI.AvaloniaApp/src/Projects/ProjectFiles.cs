using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;

namespace lorrira.Mosaic.UI.AvaloniaApp.Projects;

/// <summary>
/// Ablage der Projektdateien: <c>&lt;Motiv&gt; &lt;Datum und Zeit&gt;.rap</c>
/// im Projektordner — eine Datei pro Projekt.
/// </summary>
public static partial class ProjectFiles
{
  public const string Extension = ".rap";
  private const string LocSection = "Rapid.Pages.Create";
  private const int MaxMotifLength = 80;

  /// <summary>
  /// Projektordner: im Installationsbetrieb unter Dokumente,
  /// im Portabelbetrieb im portablen Stammordner.
  /// </summary>
  public static string Folder
  {
    get
    {
      // Ist der Datenordner umgeleitet, liegen die Projekte darunter.
      if (MosaicDefines.AppDataFolderOverride != null)
        return Path.Combine(MosaicDefines.AppDataFolderOverride, "Projects");
      // A language-independent folder named after the app under Documents is used when installed.
      return MosaicDefines.IsInPortableEnvironment ? PortableFolder() : Path.Combine(DocumentsFolder(), MosaicDefines.AppName);
    }
  }

  public static string EnsureFolder()
  {
    var folder = Folder;
    Directory.CreateDirectory(folder);
    return folder;
  }

  /// <summary>
  /// Vollständiger Pfad eines neuen Projekts: Motiv- (Collage: übersetzter
  /// Name „Collage") und Datumsanteil — <c>2026-07-15_14-30</c>.
  /// Existiert der Pfad schon, kommt ein <c> (2)</c> usw. dazu;
  /// so bleiben beide Projekte erhalten.
  /// </summary>
  public static string NewProjectPath(string motifPath, bool collage,
    DateTime time)
  {
    var name = collage
      ? LocalizationService.Instance.GetString(
          "Rapid.Pages.Setup", "tabPageCollage").Trim() : CleanName(
        Path.GetFileNameWithoutExtension(motifPath));
    // A motif name that cleans down to nothing, or an empty collage text, falls back to the app
    // name.
    if (name.Length == 0) name = MosaicDefines.AppName;
    var folder = Folder;
    // Invariant culture keeps the date part free of locale digits and separators.
    var baseName = name + " " + time.ToString("yyyy-MM-dd_HH-mm",
      CultureInfo.InvariantCulture);
    var path = Path.Combine(folder, baseName + Extension);
    // The first duplicate gets " (2)", then " (3)" and so on until a free name is found.
    for (int copy = 2; File.Exists(path); copy++)
      path = Path.Combine(folder, $"{baseName} ({copy}){Extension}");
    return path;
  }

  /// <summary>Ordner der letzten Verwendung, sonst <see cref="Folder"/>.</summary>
  public static string StartFolder(ProgramConfig config)
  {
    var last = config?.LastProjectFolder;
    // A remembered folder that no longer exists is ignored.
    if (!string.IsNullOrEmpty(last) && Directory.Exists(last))
      return last;
    try
    {
      return EnsureFolder();
    }
    catch (Exception ex)
    {
      Logger.Log(LogType.Error, "ProjectFiles",
        "Projektordner nicht anlegbar: " + ex.Message);
      // If the project folder cannot be created, Documents is offered instead so the dialog still
      // has a start point.
      return DocumentsFolder();
    }
  }

  public static void RememberFolder(ProgramConfig config, string filePath)
  {
    var folder = Path.GetDirectoryName(filePath);
    if (config == null || string.IsNullOrEmpty(folder)) return;
    config.LastProjectFolder = folder;
    config.Save();
  }

  /// <summary>
  /// Dateinamen-fest machen: verbotene Zeichen und Steuerzeichen werden zu
  /// Leerzeichen, Leerräume zusammengefasst, nachgestellte Punkte fallen weg,
  /// die Länge wird begrenzt.
  /// </summary>
  private static string CleanName(string name)
  {
    if (string.IsNullOrWhiteSpace(name)) return string.Empty;
    var chars = name.Select(c =>
        InvalidNameChars.Contains(c) || char.IsControl(c) ? ' ' : c).ToArray();
    var cleaned = Whitespace().Replace(new string(chars), " ")
      .Trim().TrimEnd('.');
    return cleaned.Length <= MaxMotifLength
      ? cleaned : cleaned[..MaxMotifLength].TrimEnd();
  }

  /// <summary>
  /// Im Portabelbetrieb der übersetzte Ordnername — findet sich auch wieder,
  /// wenn inzwischen in einer anderen Sprache gearbeitet wird, und
  /// nimmt sonst den der gewählten Sprache.
  /// </summary>
  private static string PortableFolder()
  {
    var root = MosaicDefines.PortableRootFolder;
    var localization = LocalizationService.Instance;
    // A folder in any language that already exists wins over creating one in the current language.
    foreach (var language in localization.GetLanguages())
    {
      var candidate = localization.GetStringForLanguage(LocSection,
        "folderProjects", language)?.Trim();
      if (string.IsNullOrEmpty(candidate)) continue;
      if (Directory.Exists(Path.Combine(root, candidate)))
        return Path.Combine(root, candidate);
    }
    return Path.Combine(root,
      localization.GetString(LocSection, "folderProjects").Trim());
  }

  /// <summary>
  /// Dokumente-Ordner: unter Linux aus den XDG-Benutzerordnern, sonst der
  /// Systemordner; fehlt beides, gilt ~/Documents.
  /// </summary>
  private static string DocumentsFolder()
  {
    var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    if (OperatingSystem.IsLinux())
      return XdgDocumentsFolder(home) ?? Path.Combine(home, "Documents");
    var windows = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    if (!string.IsNullOrEmpty(windows)) return windows;
    return Path.Combine(home, "Documents");
  }

  /// <summary>
  /// XDG_DOCUMENTS_DIR aus user-dirs.dirs; "$HOME" wird vor Gebrauch
  /// eingesetzt. Zeigt der Eintrag auf das Heimatverzeichnis selbst, gilt er nicht.
  /// </summary>
  private static string XdgDocumentsFolder(string home)
  {
    try
    {
      var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
      var path = Path.Combine(
        config is { Length: > 0 } ? config : Path.Combine(home, ".config"),
        "user-dirs.dirs");
      if (!File.Exists(path)) return null;
      foreach (var line in File.ReadLines(path))
      {
        var match = XdgDocuments().Match(line);
        if (!match.Success) continue;
        // Only the literal $HOME is replaced; other variables stay as written.
        var value = match.Groups[1].Value.Replace("$HOME", home);
        // The first matching line decides; an entry equal to home itself yields null so projects
        // never land directly in home.
        return value.TrimEnd('/') == home.TrimEnd('/') ? null : value;
      }
    }
    catch (Exception ex)
    {
      Logger.Log(LogType.Error, "ProjectFiles",
        "user-dirs.dirs nicht lesbar: " + ex.Message);
    }
    return null;
  }

  private static readonly char[] InvalidNameChars =
    ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

  [GeneratedRegex(@"\s+")]
  private static partial Regex Whitespace();

  [GeneratedRegex(@"^\s*XDG_DOCUMENTS_DIR\s*=\s*""([^""]*)""")]
  private static partial Regex XdgDocuments();
}
