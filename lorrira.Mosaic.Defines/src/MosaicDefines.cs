/*
 * Works out the app's version strings and where its per-user data and cache folders live.
 * AppDataFolderOverride, when set, replaces both folders. Otherwise GetDataFolder uses a "Data"
 * folder under the portable root if a ".portable" marker exists there, or else a folder named
 * after AppName under an OS-specific user base. Each read recomputes the path, so set AppName
 * before reading these folders.
 */
using System;
using System.IO;

namespace lorrira.Mosaic.Defines;

public static class MosaicDefines
{
    public static readonly string CommandLineUtilsVersion = typeof(MosaicDefines).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
    public static readonly string GuiVersion = CommandLineUtilsVersion;
    public static readonly string LibraryVersion = CommandLineUtilsVersion;

    public static string AppDataFolder => AppDataFolderOverride??GetDataFolder(AppName);
    /// <summary>
    /// With the override set, the cache and data folders are the same directory.
    /// </summary>
    public static string CacheFolder => AppDataFolderOverride??GetDataFolder(AppName, true);
    public static string? AppDataFolderOverride { get; set; } = null;
    public static string AppFolder
    {
        get
        {
            var path=AppContext.BaseDirectory;
            return path.TrimEnd(Path.DirectorySeparatorChar);
        }
    }

    private static string appName = "Foto-Mosaik-Edda";
    public static string AppName { get => appName; set => appName = value; }
    public static bool IsInPortableEnvironment => File.Exists(Path.Combine(PortableRootFolder, ".portable"));
    public static string PortableRootFolder => Path.GetFullPath(Path.Combine(AppFolder, ".."));

    /// <summary>
    /// Unlike CommandLineUtilsVersion, this reads the entry assembly, or this assembly when there
    /// is no entry assembly.
    /// </summary>
    public static string GetActualAssemblyVersion()
        => (System.Reflection.Assembly.GetEntryAssembly() ??
            System.Reflection.Assembly.GetExecutingAssembly())
            .GetName().Version?.ToString() ?? "0.0.0.0";

    private static string GetDataFolder(string appName, bool cache = false)
    {
        // Portable mode ignores both appName and cache, so data and cache share one folder. On
        // Linux, "Foto-Mosaik-Edda" becomes "foto-mosaik-edda".
        var dir = IsInPortableEnvironment ?
            Path.Combine(PortableRootFolder, "Data") :
            Path.Combine(GetUserBaseFolder(cache), OperatingSystem.IsLinux() ? appName.ToLowerInvariant() : appName);
        if (!Directory.Exists(dir))
            try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    }

    private static string GetUserBaseFolder(bool cache)
    {
        if (OperatingSystem.IsWindows())
            return cache ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
            return Path.Combine(home, "Library", cache ? "Caches" : "Application Support");

        // On Linux and other non-Windows, non-macOS systems, a non-empty XDG variable wins;
        // otherwise the default is ~/.cache or ~/.config.
        var xdg = Environment.GetEnvironmentVariable(cache ? "XDG_CACHE_HOME" : "XDG_CONFIG_HOME");
        return string.IsNullOrEmpty(xdg) ? Path.Combine(home, cache ? ".cache" : ".config") : xdg;
    }
    /// <summary>
    /// The default is 98, and the setter does no range check.
    /// </summary>
    private static int jpgQuality = 98;
    public static int JpgQuality
    { get => jpgQuality; set => jpgQuality = value; }
}
