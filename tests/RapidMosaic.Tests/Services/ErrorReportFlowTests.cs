/*
 * Simulates a crash followed by the next start. The unhandled-exception handler writes a pending
 * report file into the redirected app data folder. ShowPendingAsync later opens one report window
 * for it, deletes the file, and finishes when the user declines.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.UI.AvaloniaApp.Diagnostics;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Mosaic.UI.AvaloniaApp.Views;
using lorrira.Mosaic.UI.Rapid;
using RapidMosaic.Tests.App;

namespace RapidMosaic.Tests.Services;

/// <summary>
/// The crash path: the crash handler stores the report, the next start shows it once.
/// </summary>
[Collection("Global")]
public sealed class ErrorReportFlowTests
{
    [Fact]
    public async Task CrashLeavesAReportThatTheNextStartShowsOnce()
    {
        string folder = Directory.CreateTempSubdirectory("error-report-").FullName;
        MosaicDefines.AppDataFolderOverride = folder;
        try
        {
            Exception crash;
            // The exception is thrown and caught so it carries a real stack trace, as a crash
            // would.
            try { throw new InvalidOperationException("boom in a worker"); }
            catch (InvalidOperationException e) { crash = e; }
            // This is called the way the runtime calls an unhandled-exception handler, with no
            // sender and a terminating crash.
            ErrorReportFlow.OnUnhandledException(null, new UnhandledExceptionEventArgs(crash, true));
            Assert.True(File.Exists(ErrorReportFlow.PendingFile));

            await HeadlessApp.Session.Dispatch(async () =>
            {
                using ClassicDesktopStyleApplicationLifetime windows = new();
                ProgramConfig config = new();
                Task first = ErrorReportFlow.ShowPendingAsync(config);
                // Runs the queued UI work so the report window is open before the test looks for
                // it.
                Dispatcher.UIThread.RunJobs();

                ErrorReportWindow window = Assert.Single(windows.Windows.OfType<ErrorReportWindow>());
                ErrorReportDialogViewModel shown = Assert.IsType<ErrorReportDialogViewModel>(window.DataContext);
                // The title is the exception's full type name followed by its message.
                Assert.Equal("System.InvalidOperationException: boom in a worker", shown.ErrorTitle);
                Assert.False(File.Exists(ErrorReportFlow.PendingFile));
                // The pending file is already gone, so a second call has nothing to show and
                // completes at once.
                Assert.True(ErrorReportFlow.ShowPendingAsync(config).IsCompleted);

                shown.DeclineCommand.Execute(null);
                // Declining closes the window, which lets the first call finish.
                await first;
                Assert.Empty(windows.Windows.OfType<ErrorReportWindow>());
                HeadlessApp.Close(window);
            }, CancellationToken.None);
        }
        finally
        {
            MosaicDefines.AppDataFolderOverride = null;
            Directory.Delete(folder, true);
        }
    }
}
