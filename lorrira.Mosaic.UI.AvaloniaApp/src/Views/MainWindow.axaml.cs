/*
 * Wires the window to its MainWindowViewModel when the window opens, and saves the active page
 * when it closes. The wiring points dialog owners at this window and queues any pending error
 * reports at background priority. It moves focus to the progress or purchase dialog when one
 * opens, hands the tab components to the tab manager, initializes it, and starts update checks. If
 * DataContext is not a MainWindowViewModel when Opened fires, none of this happens.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Mosaic.UI.AvaloniaApp.TabManagement;
using lorrira.Mosaic.UI.AvaloniaApp.Backend;
using lorrira.Mosaic.UI.AvaloniaApp.Updates;
using lorrira.Mosaic.UI.AvaloniaApp.Diagnostics;
using lorrira.Mosaic.UI.Rapid;

namespace lorrira.Mosaic.UI.AvaloniaApp.Views;

public partial class MainWindow : Window
{
   public MainWindow()
   {
      InitializeComponent();
      // Wiring runs on Opened rather than in the constructor, so the DataContext check sees a view
      // model assigned after construction.
      Opened += (_, _) => WireTabManager();
      Closing += (_, _) => SaveStateOnClose();
   }

   private void SaveStateOnClose()
   {
      // Zustand der aktiven Seite sichern, bevor das Fenster schließt.
      if (DataContext is MainWindowViewModel vm)
      {
         // Any exception is swallowed, so a failed save does not escape the Closing handler.
         try { vm.TabManager.SaveActivePage(); }
         catch (Exception) { /* beim Schließen unkritisch */ }
      }
   }

   private void WireTabManager()
   {
      if (DataContext is not MainWindowViewModel vm)
      {
         return;
      }

      // Fenster-zugehörige Ports (OwnerProvider → this)
      vm.MessageBox.OwnerProvider        = () => this;
      // The owner providers are lambdas, so the owner is resolved each time a dialog asks for it.
      vm.OpenFileDialog.OwnerProvider    = () => this;
      vm.UpdateNotificationDialog.OwnerProvider = () => this;
      vm.DownloadDialog.OwnerProvider    = () => this;
      vm.HostWindow                      = this;

      // Fehler aus dem letzten Lauf melden, unabhängig vom Tab-/Profil-Zustand.
      Dispatcher.UIThread.Post(
         () => ErrorReportFlow.ShowPendingAsync(vm.TabManager.ProgramConfig),
         DispatcherPriority.Background);

      vm.PropertyChanged += (_, e) =>
      {
         // Focus moves only when the flag turns true; the notification raised on closing is
         // ignored.
         if (e.PropertyName == nameof(MainWindowViewModel.IsProgressDialogOpen) && vm.IsProgressDialogOpen)
         {
            ProgressDialog.FocusDialog();
         }
         if (e.PropertyName == nameof(MainWindowViewModel.IsPurchaseDialogOpen) && vm.IsPurchaseDialogOpen)
         {
            PurchaseDialogView.FocusDialog();
         }
      };

      // Each page the tab manager shows is forwarded to vm.ShowPage.
      var pageContainer = new PageContainer(page => vm.ShowPage(page));
      var noOpButton    = new NoOpTabButton();

      vm.TabManager.RegisterComponents(
         pageContainer,
         noOpButton,
         vm.CreateStep,
         vm.ViewerStep,
         vm.SettingsNav,
         vm.ProgressNav);

      vm.TabManager.OrderUrlProvider = () => DesktopApi.LinkUrl("order", vm.TabManager.ProgramConfig);
      vm.TabManager.Initialize();

      TriggerStartupUpdateCheck(vm);
   }

   // Bei jedem App-Start im Hintergrund auf neue Versionen prüfen.
   private static void TriggerStartupUpdateCheck(lorrira.Mosaic.UI.AvaloniaApp.ViewModels.MainWindowViewModel vm)
   {
      var cfg = vm.TabManager.ProgramConfig;
      if (cfg is null)
      {
         return;
      }

      // Immer beim App-Start prüfen, unabhängig vom Auto-Update-Setting;
      // der Hintergrund-Download bleibt an CheckForUpdates gekoppelt.
      AppUpdater.CheckLatestReleaseAsync(cfg);
      // The release check above runs regardless; neither call is awaited.
      if (cfg.CheckForUpdates)
      {
         AppUpdater.CheckInBackgroundAsync(cfg);
      }
   }
}
