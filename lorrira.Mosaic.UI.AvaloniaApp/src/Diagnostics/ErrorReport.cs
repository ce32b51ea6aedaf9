using System.Runtime.InteropServices;
using System.Text;
using lorrira.Mosaic.Defines;
using lorrira.Utils.Localization;

namespace lorrira.Mosaic.UI.AvaloniaApp.Diagnostics;

/// <summary>
/// One error as the user sees, saves and sends it. Plain properties, so a pending report can be
/// stored as JSON and read again at the next start.
/// </summary>
public sealed class ErrorReport
{
    /// <summary>Short id the user can quote; also part of the saved file name.</summary>
    public string Id { get; init; } = string.Empty;
    public string ExceptionType { get; init; } = string.Empty;
    public string ExceptionMessage { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    /// <summary>The full report: environment and the exception with its stack trace.</summary>
    public string Text { get; init; } = string.Empty;

    public static ErrorReport FromException(Exception exception)
    {
        string id = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        string version = MosaicDefines.GetActualAssemblyVersion();
        StringBuilder text = new();
        text.AppendLine("Rapid-Mosaic error report " + id);
        text.AppendLine("Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        text.AppendLine("Version: " + version);
        text.AppendLine("OS: " + RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture + ")");
        text.AppendLine("Runtime: " + RuntimeInformation.FrameworkDescription);
        text.AppendLine("Language: " + LocalizationService.Instance.ActiveLanguage);
        text.AppendLine();
        text.AppendLine(exception.ToString());
        return new ErrorReport
        {
            Id = id,
            ExceptionType = exception.GetType().FullName ?? exception.GetType().Name,
            ExceptionMessage = exception.Message,
            Version = version,
            Text = text.ToString()
        };
    }
}
