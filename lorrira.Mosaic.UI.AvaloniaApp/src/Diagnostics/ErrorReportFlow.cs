using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.Licensing;
using lorrira.Mosaic.UI.AvaloniaApp.Backend;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Mosaic.UI.AvaloniaApp.Views;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.Logging;

namespace lorrira.Mosaic.UI.AvaloniaApp.Diagnostics;

/// <summary>
/// Turns errors into reports the user can send, save or copy: a crash is stored as a pending
/// report and shown at the next start, an error on the UI thread or a failed calculation at once.
/// </summary>
public static class ErrorReportFlow
{
    private const string Subsystem = "ErrorReport";

    /// <summary>The report of a crashed run, in the app's cache folder until the next start shows it.</summary>
    internal static string PendingFile => Path.Combine(MosaicDefines.CacheFolder, "pending-error-report.json");

    /// <summary>
    /// Catches exceptions no one handles. The process ends right after, so the report is only
    /// written; the next start shows it (<see cref="ShowPendingAsync"/>).
    /// </summary>
    public static void InstallCrashHandler() => AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

    internal static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // Nothing may escape from here: the process is already going down.
        try
        {
            if (e.ExceptionObject is not Exception exception)
                return;
            Logger.Log(exception, LogType.Exception, Subsystem, "Unhandled exception, the program ends.");
            Directory.CreateDirectory(MosaicDefines.CacheFolder);
            File.WriteAllText(PendingFile, JsonSerializer.Serialize(ErrorReport.FromException(exception)));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>An exception on the UI thread is marked handled and shown in the report window at once.</summary>
    public static void InstallUiHandler()
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            e.Handled = true;
            Logger.Log(e.Exception, LogType.Exception, Subsystem, "Unhandled exception on the UI thread.");
            _ = ShowAsync(ErrorReport.FromException(e.Exception),
                (MainWindow?.DataContext as MainWindowViewModel)?.TabManager.ProgramConfig);
        };
    }

    /// <summary>Shows the report a crashed run left behind, once: it is removed as it is read.</summary>
    public static async Task ShowPendingAsync(ProgramConfig config)
    {
        ErrorReport? report = TakePending();
        if (report != null)
            await ShowAsync(report, config);
    }

    /// <summary>Reports an error that ended a job (a failed calculation).</summary>
    public static Task ReportAsync(Exception exception, ProgramConfig? config)
    {
        Logger.Log(exception, LogType.Exception, Subsystem, "Job failed.");
        return ShowAsync(ErrorReport.FromException(exception), config);
    }

    private static ErrorReport? TakePending()
    {
        try
        {
            if (!File.Exists(PendingFile))
                return null;
            string json = File.ReadAllText(PendingFile);
            File.Delete(PendingFile);
            return JsonSerializer.Deserialize<ErrorReport>(json);
        }
        catch (Exception e)
        {
            Logger.Log(e, LogType.FileLog, Subsystem, "Pending error report unreadable.");
            return null;
        }
    }

    private static Window? MainWindow => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>
    /// Opens the report window (modal to the main window while that is shown) and waits until it
    /// closes. The name and e-mail are taken from the licence, if any.
    /// </summary>
    private static Task<ErrorReportResult> ShowAsync(ErrorReport report, ProgramConfig? config) => Dispatcher.UIThread.InvokeAsync(async () =>
    {
        ErrorReportResult result = ErrorReportResult.Declined;
        LicenseInfo? license = LicenseManager.Current;
        ErrorReportDialogViewModel vm = new(report, license?.Name, license?.Email,
            (name, email, description) => DesktopApi.SendErrorReportAsync(report, name ?? string.Empty, email ?? string.Empty, description ?? string.Empty, config),
            r => result = r);
        ErrorReportWindow window = new() { DataContext = vm };
        if (MainWindow is { IsVisible: true } owner)
            await window.ShowDialog(owner);
        else
        {
            TaskCompletionSource closed = new();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
        }
        Logger.Log(LogType.Debug, Subsystem, $"Error report {report.Id}: {result}");
        return result;
    });
}
