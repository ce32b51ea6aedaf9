using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Mosaic.UI.AvaloniaApp.Views;
using lorrira.Utils.Localization;

namespace RapidMosaic.Tests.App;

[Collection("Global")]
public class MainWindowTests
{
    [Fact]
    public async Task MainWindow_StartsOnCreate_AndCoversItWithTheProgressOverlayWhileACalculationRuns()
    {
        string dataFolder = Directory.CreateTempSubdirectory("rapid-app-").FullName;
        MosaicDefines.AppDataFolderOverride = dataFolder;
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
                    vm.TabManager.StartCalculation();
                    Assert.True(overlay.IsVisible);
                    Assert.True(vm.IsModalOpen);
                    Assert.True(vm.Progress.CanCancel);

                    // Without a motif the run fails: the overlay shows the error until it is closed.
                    var wait = Stopwatch.StartNew();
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
}
