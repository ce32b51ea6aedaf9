/*
 * Two headless UI tests that run on the shared HeadlessApp session's UI thread. The first shows
 * the real main window over a temporary app data folder and checks that it opens on the Create
 * step. It then starts a calculation that fails for want of a motif and follows the progress
 * overlay from shown to closed. The second asks the update dialog from a pool thread while a
 * dispatcher timer answers it. Both close their windows through HeadlessApp.Close.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.UI.AvaloniaApp.TabManagement;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Mosaic.UI.AvaloniaApp.Views;
using lorrira.Utils.Localization;
using lorrira.Utils.UI;

namespace RapidMosaic.Tests.App;

/// <summary>
/// Tests of one xUnit collection never run in parallel, which these need because they change the
/// process-wide app data override and language.
/// </summary>
[Collection("Global")]
public class MainWindowTests
{
    [Fact]
    public async Task MainWindow_StartsOnCreate_AndCoversItWithTheProgressOverlayWhileACalculationRuns()
    {
        string dataFolder = Directory.CreateTempSubdirectory("rapid-app-").FullName;
        // Set before anything runs, so whatever the run writes lands in the temporary folder that
        // is deleted at the end.
        MosaicDefines.AppDataFolderOverride = dataFolder;
        // The tab texts asserted below, Create and View, are the English ones.
        HeadlessApp.OnUiThread(() => LocalizationService.Instance.ActiveLanguage = "en");
        try
        {
            await HeadlessApp.Session.Dispatch(() =>
            {
                var vm = new MainWindowViewModel();
                var window = new MainWindow { DataContext = vm };
                try
                {
                    window.Show();
                    // Runs the dispatcher work queued by Show before anything is checked.
                    Dispatcher.UIThread.RunJobs();

                    // Opening the window wires the tab manager, which starts on the Create step.
                    Assert.True(vm.IsCreateActive);
                    Assert.True(vm.CreateStep.IsActive);
                    var texts = window.GetVisualDescendants().OfType<TextBlock>()
                        .Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
                    Assert.Contains("Create", texts);
                    Assert.Contains("View", texts);

                    var overlay = (Border)window.FindControl<ProgressDialog>("ProgressDialog")!.Parent!;
                    Assert.False(overlay.IsVisible);
                    // The overlay shows at once, so the asserts that follow need no pumping.
                    vm.TabManager.StartCalculation();
                    Assert.True(overlay.IsVisible);
                    Assert.True(vm.IsModalOpen);
                    Assert.True(vm.Progress.CanCancel);

                    // Without a motif the run fails: the overlay shows the error until it is closed.
                    var wait = Stopwatch.StartNew();
                    // The loop keeps running dispatcher jobs while it waits and gives up after 30
                    // seconds, so the assert below fails rather than hanging.
                    while (!vm.Progress.HasError && wait.Elapsed < TimeSpan.FromSeconds(30))
                    {
                        Dispatcher.UIThread.RunJobs();
                        Thread.Sleep(20);
                    }
                    Assert.True(vm.Progress.HasError);
                    Assert.True(overlay.IsVisible);
                    vm.Progress.CloseCommand.Execute(null);
                    Assert.False(overlay.IsVisible);
                    Assert.True(vm.IsCreateActive);
                }
                finally
                {
                    // Runs even when an assert fails, so no window of this test outlives it.
                    HeadlessApp.Close(window);
                }
            }, CancellationToken.None);
        }
        finally
        {
            MosaicDefines.AppDataFolderOverride = null;
            Directory.Delete(dataFolder, true);
        }
    }

    [Fact]
    public async Task UpdateNotification_AskedFromAWorkerThread_OpensOnTheUiThread_AndReturnsTheAnswer()
    {
        await HeadlessApp.Session.Dispatch(() =>
        {
            var owner = new Window();
            var dialog = new AvaloniaUpdateNotificationDialog { OwnerProvider = () => owner };
            // Answers Yes once the dialog shows; the UI thread runs the dialog meanwhile.
            var answer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            answer.Tick += (_, _) =>
            {
                if (owner.OwnedWindows.Count == 0)
                    return;
                answer.Stop();
                // Single also fails the test unless the dialog has exactly one default button.
                owner.OwnedWindows[0].GetVisualDescendants().OfType<Button>().Single(b => b.IsDefault)
                    .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };
            try
            {
                owner.Show();
                answer.Start();
                // Task.Run puts the question on a pool thread, so the UI thread is free to pump
                // the loop below, which lets the timer and the dialog run.
                Task<IndependentDialogResult> asked = Task.Run(() => dialog.NotificateAboutNewVersion(null!, "2.0.0.0", "1.0.0.0"));

                var wait = Stopwatch.StartNew();
                while (!asked.IsCompleted && wait.Elapsed < TimeSpan.FromSeconds(10))
                {
                    Dispatcher.UIThread.RunJobs();
                    Thread.Sleep(20);
                }

                Assert.Equal(IndependentDialogResult.Yes, asked.Result);
                // Answering closes the dialog, which leaves the owner with no owned window.
                Assert.Empty(owner.OwnedWindows);
            }
            finally
            {
                // Stopped here as well, in case the dialog never showed.
                answer.Stop();
                HeadlessApp.Close(owner);
            }
        }, CancellationToken.None);
    }
}
