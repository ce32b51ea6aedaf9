using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.Licensing;
using lorrira.Mosaic.UI.AvaloniaApp.Diagnostics;
using lorrira.Mosaic.UI.AvaloniaApp.Updates;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;

namespace lorrira.Mosaic.UI.AvaloniaApp.Backend;

/// <summary>
/// Talks to the desktop endpoints of the backend. Everything is
/// best-effort: on any failure the callers use built-in or cached data, the app never waits on it.
/// </summary>
public static class DesktopApi
{
    /// <summary>
    /// Used whenever the build metadata carries no ApiHost.
    /// </summary>
    public const string DefaultHost = "https://shop.example";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive matching, which the DTOs rely on.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private const string Subsystem = nameof(DesktopApi);

    /// <summary>False while unit tests run.</summary>
    public static bool IsEnabled { get; set; } = true;

    /// <summary>Base url without a trailing slash, e.g. "https://dev.shop.example". Taken from the assembly metadata at build time - empty means the default host. Tests point it at a local peer.</summary>
    public static string Host { get; internal set; } = (BuildMetadata("ApiHost") ?? DefaultHost).TrimEnd('/');

    /// <summary>The build stage ("dev", ...; empty and "prod" are both production).</summary>
    public static string Stage { get; } = BuildMetadata("Stage") ?? string.Empty;

    /// <summary>Any stage but production.</summary>
    public static bool IsNonProductionStage => Stage.Length > 0 && Stage != "prod";

    /// <summary>True for the dev stage.</summary>
    public static bool IsDevStage => Stage == "dev";

    /// <summary>
    /// Reads the entry assembly, so under a test runner this metadata comes from the runner and is
    /// usually absent.
    /// </summary>
    private static string? BuildMetadata(string key) =>
        Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;

    /// <summary>
    /// Platform part of the User-Agent - the build channel.
    /// </summary>
    public static string Package
    {
        get
        {
            // Checked first: a mac build never reports portable or installer.
            if (OperatingSystem.IsMacOS())
                return RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "mac-intel" : "mac";
            if (MosaicDefines.IsInPortableEnvironment)
                return "portable";
            // Only Velopack installs count as installer or linux; everything else without the
            // portable marker reports "dev".
            if (AppUpdater.IsVelopackInstalled)
                return OperatingSystem.IsWindows() ? "installer" : "linux";
            // No Velopack installation and no portable marker: a source/dev build.
            return "dev";
        }
    }

    /// <summary>Suffix added to the app's User-Agent: edition (std/pro, from the PRO license) and channel (installer, mac, ...).</summary>
    public static string UserAgentSuffix() => "/" + (LicenseManager.IsProfessional ? "pro" : "std") + "/" + Package.Replace("mac-intel", "mac");

    /// <summary>Raised after the selected country changed - views pick up the new country.</summary>
    public static event EventHandler? CountryChanged;

    public static void RaiseCountryChanged() => CountryChanged?.Invoke(null, EventArgs.Empty);

    /// <summary>Raised after the HasPrintProducts flag changed.</summary>
    public static event EventHandler? HasPrintProductsChanged;

    /// <summary>
    /// Sets the flag and raises <see cref="HasPrintProductsChanged"/> when it changed.
    /// </summary>
    public static void SetHasPrintProducts(bool value)
    {
        // Raises only on a real change, so repeated sets don't make views reload.
        if (HasPrintProducts == value)
            return;
        HasPrintProducts = value;
        HasPrintProductsChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>True unless the currently selected shop is known to have no print products.</summary>
    public static bool HasPrintProducts { get; private set; } = true;

    /// <summary>Web link with the shared query: guid, language, selected country.</summary>
    public static string LinkUrl(string target, ProgramConfig? config)
    {
        List<string> parts = [
            "guid=" + Uri.EscapeDataString(config?.Guid ?? string.Empty),
            "lang=" + Uri.EscapeDataString(LocalizationService.Instance.ActiveLanguage ?? string.Empty),
        ];
        // Only a country code is passed as a country; other values such as a unit are left out.
        if (SelectedCountry(config) is string country)
            parts.Add("country=" + Uri.EscapeDataString(country));
        return $"{Host}/app/{target}?{string.Join("&", parts)}";
    }

    /// <summary>Opens the web link in the default browser; failures (no browser, no handler) are swallowed.</summary>
    public static void OpenLink(string target, ProgramConfig? config) => OpenUrl(LinkUrl(target, config));

    public static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute is the cross-platform way to open the default browser (and mailto:)
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception)
        {
            // best-effort: no browser or no registered handler
        }
    }

    public static async Task<PrintFormatsResponse?> GetPrintFormatsAsync(ProgramConfig? config)
    {
        string? country = config?.DesktopCountry;
        // A country code is sent as a country, any other non-empty value as the unit; empty
        // sends neither.
        string query = SelectedCountry(config) != null ? "country=" + country : country?.Length > 0 ? "unit=" + country : string.Empty;
        return await GetAsync<PrintFormatsResponse>("print-formats?" + query + "&lang=" + Lang, config);
    }

    /// <summary>Iso codes, names and detected default of the shop selection - null when offline.</summary>
    public static async Task<CountriesResponse?> GetCountriesAsync(ProgramConfig? config) => await GetAsync<CountriesResponse>("countries?lang=" + Lang, config);

    /// <summary>Release record incl. the current price.</summary>
    public static async Task<ReleaseResponse?> GetLatestReleaseAsync(ProgramConfig? config) => await GetAsync<ReleaseResponse>("releases/latest?package=" + (Package == "dev" ? string.Empty : Package), config);

    /// <summary>Current pro/result upgrade prices for the selected country.</summary>
    public static async Task<PurchaseOfferData?> GetPurchaseOfferAsync(ProgramConfig? config)
    {
        string? country = SelectedCountry(config);
        return (await GetAsync<PurchaseOfferResponse>("purchase-offer" + (country != null ? "?country=" + country : string.Empty), config))?.Data;
    }

    /// <summary>
    /// Null for anything but a two-letter country code (not the unit "cm"), so the server then
    /// picks the country.
    /// </summary>
    private static string? SelectedCountry(ProgramConfig? config) => config?.DesktopCountry is { Length: 2 } code and not "cm" ? code : null;

    /// <summary>Creates the hosted purchase transaction - the backend owns the product catalog and its prices. Null on any failure.</summary>
    public static async Task<PurchaseCreatedData?> CreatePurchaseAsync(string product, string resultId, ProgramConfig? config)
    {
        // Disabled under tests, so no request leaves the machine.
        if (!IsEnabled)
            return null;
        try
        {
            using HttpClient client = new() { Timeout = Timeout };
            // TryAddWithoutValidation because a custom User-Agent may not parse under the strict
            // header rules.
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", config?.UserAgent ?? "Rapid-Mosaic");
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            HttpResponseMessage response = await client.PostAsJsonAsync(Host + "/api/v1/mosaic/desktop/purchases",
                new { product, resultId, language = LocalizationService.Instance.ActiveLanguage, country = SelectedCountry(config) }, JsonOptions);
            // Non-success status ends up in the catch and returns null like a network failure.
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<PurchaseCreatedResponse>(JsonOptions))?.Data;
        }
        catch (Exception e)
        {
            Logger.Log(LogType.Debug, Subsystem, "Could not create purchase: " + e.Message);
            return null;
        }
    }

    /// <summary>Purchase transaction state.</summary>
    public static async Task<PurchaseStatusData?> GetPurchaseStatusAsync(string token, ProgramConfig? config) => (await GetAsync<PurchaseStatusResponse>("purchases/" + Uri.EscapeDataString(token), config))?.Data;

    /// <summary>
    /// Sends a support request with the simplified crash report attached.
    /// Logs and returns false on any failure - the caller shows a plain failure message.
    /// </summary>
    public static async Task<bool> SendErrorReportAsync(ErrorReport report, string name, string email, string description, ProgramConfig? config)
    {
        if (!IsEnabled)
            return false;
        try
        {
            using HttpClient client = new() { Timeout = Timeout };
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", config?.UserAgent ?? "Rapid-Mosaic");
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            HttpResponseMessage response = await client.PostAsJsonAsync(Host + "/api/v1/mosaic/desktop/error-reports", new
            {
                name = string.IsNullOrEmpty(name) ? null : name,
                email = string.IsNullOrEmpty(email) ? null : email,
                description = string.IsNullOrEmpty(description) ? null : description,
                reportId = report.Id,
                exception = report.ExceptionType,
                version = report.Version,
                log = report.Text,
                language = LocalizationService.Instance.ActiveLanguage
            }, JsonOptions);
            response.EnsureSuccessStatusCode();
            return true;
        }
        catch (Exception e)
        {
            Logger.Log(LogType.Debug, Subsystem, "Could not send error report: " + e.Message);
            return false;
        }
    }

    private static string Lang => Uri.EscapeDataString(LocalizationService.Instance.ActiveLanguage ?? "en");

    /// <summary>
    /// Null on any failure, including a timeout after 15 seconds, a non-success status or
    /// unparsable JSON, so callers fall back to cached or built-in data.
    /// </summary>
    private static async Task<T?> GetAsync<T>(string path, ProgramConfig? config) where T : class
    {
        if (!IsEnabled)
            return null;
        try
        {
            using HttpClient client = new() { Timeout = Timeout };
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", config?.UserAgent ?? "Rapid-Mosaic");
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            return await client.GetFromJsonAsync<T>(Host + "/api/v1/mosaic/desktop/" + path, JsonOptions);
        }
        catch (Exception e)
        {
            Logger.Log(LogType.Debug, Subsystem, $"Request '{path}' failed: {e.Message}");
            return null;
        }
    }

    // Local cache so the print formats are available at a repeated start without a network round trip
    private static string CacheFile => Path.Combine(MosaicDefines.CacheFolder, "print-formats.json");

    public static PrintFormatsResponse? LoadCachedPrintFormats()
    {
        try
        {
            return File.Exists(CacheFile) ? JsonSerializer.Deserialize<PrintFormatsResponse>(File.ReadAllText(CacheFile), JsonOptions) : null;
        }
        catch (Exception e)
        {
            Logger.Log(LogType.Debug, Subsystem, "Cached print formats unreadable: " + e.Message);
            return null;
        }
    }

    public static void SaveCachedPrintFormats(PrintFormatsResponse formats)
    {
        try
        {
            // Written to a temp file and then moved over the old one, so an interrupted write
            // never leaves a truncated cache.
            string tmp = CacheFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(formats, JsonOptions));
            File.Move(tmp, CacheFile, overwrite: true);
        }
        catch (Exception e)
        {
            Logger.Log(LogType.Debug, Subsystem, "Could not cache print formats: " + e.Message);
        }
    }
}

// --- DTOs of the desktop endpoints ----------------------------------------------

public sealed class PrintFormatsResponse
{
    /// <summary>
    /// The DTOs read camelCase through the web serializer defaults; this property also names it
    /// explicitly.
    /// </summary>
    [JsonPropertyName("data")]
    public PrintFormatsData? Data { get; set; }
    /// <summary>
    /// No attribute: with web defaults this maps "requestedCountry".
    /// </summary>
    public string? RequestedCountry { get; set; }
}

public sealed class PrintFormatsData
{
    public string? Country { get; set; }
    public string? Shop { get; set; }
    public string Unit { get; set; } = "cm";
    public List<PrintFormatDto> Formats { get; set; } = [];
}

public sealed class PrintFormatDto
{
    public double Width { get; set; }
    public double Height { get; set; }
    public string Unit { get; set; } = "cm";
    public string AspectRatio { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public List<MaterialDto> Materials { get; set; } = [];
}

public sealed class MaterialDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
}

public sealed class CountriesResponse
{
    /// <summary>Country detected from the user's connection.</summary>
    public string? Detected { get; set; }
    public List<CountryDto> Data { get; set; } = [];
}

public sealed class CountryDto
{
    public string Country { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = "cm";
}

public sealed class PurchaseOfferResponse
{
    public PurchaseOfferData? Data { get; set; }
}

public sealed class PurchaseOfferData
{
    public bool Enabled { get; set; }
    public bool Available { get; set; }
    public string? ProPrice { get; set; }
    public string? ResultPrice { get; set; }
    public int? WorthFrom { get; set; }
}

public sealed class PurchaseCreatedResponse
{
    public PurchaseCreatedData? Data { get; set; }
}

public sealed class PurchaseCreatedData
{
    public string Token { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}

public sealed class PurchaseStatusResponse
{
    public PurchaseStatusData? Data { get; set; }
}

public sealed class PurchaseStatusData
{
    public string Status { get; set; } = string.Empty;
    public string? File { get; set; }
}
