using System.Diagnostics;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.Licensing;
using lorrira.Mosaic.UI.AvaloniaApp.Projects;
using lorrira.Mosaic.UI.AvaloniaApp.TabManagement;
using lorrira.Mosaic.UI.AvaloniaApp.Backend;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.DependencyInjection;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;
using lorrira.Utils.UI;
using lorrira.Utils.Updates;

namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

/// Root ViewModel of the main window:
/// - owns the pages (create, progress, viewer, settings) and registers them
///   in the DI container, where the TabManager finds them through the
///   ITabPage interfaces;
/// - drives the navigation items, the progress overlay and the purchase
///   dialog.
public class MainWindowViewModel : ViewModelBase
{
    public string ObjectName => "Rapid.Dialogs.MainForm";

    /// Title with edition and version. Testing builds wear a STAGE tag
    /// (plus host) so nobody mistakes one for a regular release.
    public string Title => "Rapid-Mosaic "
        + (LicenseManager.IsProfessional ? "Professional" : "Standard")
        + " V" + MosaicDefines.GetActualAssemblyVersion()
        + (IsNonProductionStage
            ? $" [{StageBadge} {DesktopApi.Host}]"
            : string.Empty);
    /// <summary>
    /// A stage tag plus host appears in the title only for non-production stages.
    /// </summary>
    public bool IsNonProductionStage => DesktopApi.IsNonProductionStage;
    public string StageBadge => DesktopApi.Stage.ToUpperInvariant();

    /// Footer contact/home info.
    public string SupportEmail => "shop@vendor.example";
    public string WebsiteDisplay => "vendor.example";

    /// The home page.
    public System.Windows.Input.ICommand OpenWebsiteCommand =>
        new RelayCommand(() => DesktopApi.OpenLink("home", TabManager.ProgramConfig));

    // Footer contact link.
    public System.Windows.Input.ICommand OpenEmailCommand => new RelayCommand(() =>
        OpenUrl("mailto:" + SupportEmail + "?subject=Rapid-Mosaic_V" + MosaicDefines.GetActualAssemblyVersion()));

    /// The public pricing page.
    public System.Windows.Input.ICommand OpenWebsitePricesCommand =>
        new RelayCommand(() => DesktopApi.OpenLink("pricing", TabManager.ProgramConfig));

    public System.Windows.Input.ICommand OpenHelpCommand =>
        new RelayCommand(() => DesktopApi.OpenLink("help", TabManager.ProgramConfig));

    /// Footer links: privacy policy and imprint.
    public System.Windows.Input.ICommand OpenPrivacyCommand =>
        new RelayCommand(() => DesktopApi.OpenLink("privacy", TabManager.ProgramConfig));
    public System.Windows.Input.ICommand OpenImprintCommand =>
        new RelayCommand(() => DesktopApi.OpenLink("imprint", TabManager.ProgramConfig));

    /// The folder the projects are saved to; the trailing separator makes
    /// ShowInFolder open the folder itself rather than its parent.
    public string ProjectFolder => ProjectFiles.Folder;
    public System.Windows.Input.ICommand OpenFolderCommand =>
        new RelayCommand(() => FileManager.ShowInFolder(ProjectFiles.EnsureFolder() + Path.DirectorySeparatorChar));

    /// Opens a project file from the menu: pick the file, unlock and switch
    /// to the Viewer step, and open the file there if the switch succeeded.
    public System.Windows.Input.ICommand OpenProjectCommand => new RelayCommand(async () =>
    {
        string? path = await Viewer.PickProjectFileAsync();
        // An empty or null path means the picker was cancelled; nothing is unlocked then.
        if (string.IsNullOrEmpty(path)) return; // cancelled
        // The viewer step must be unlocked before its click command can switch to it.
        ViewerStep.IsUnlocked = true;
        ViewerStep.ClickCommand.Execute(null);
        // The click may not switch pages, so the file is opened only if the viewer really became
        // active.
        if (IsViewerActive)
            Viewer.OpenFile(path);
    });

    /// <summary>
    /// Falls back to an empty string when no program config is loaded.
    /// </summary>
    private string ConfigGuid => TabManager.ProgramConfig?.Guid ?? string.Empty;

    public bool IsProfessional => LicenseManager.IsProfessional;
    public bool IsStandard => !LicenseManager.IsProfessional;
    public System.Windows.Input.ICommand OfferProfessionalCommand => new RelayCommand(async () =>
    {
        // The license-import offer runs only when a host window exists and no server offer was
        // shown.
        if (HostWindow == null || await TryShowProPurchaseAsync())
            return; // no host, or the pro offer was shown
        await LicenseImport.OfferProfessionalAsync(HostWindow, LicenseImport.Loc("labelStandard"),
            Loc["badgeStandard.ToolTip"], TabManager.ProgramConfig);
    });

    /// Shows the purchase dialog as long as a pro offer exists.
    private async Task<bool> TryShowProPurchaseAsync()
    {
        // The dialog is shown only when the server reports a real offer
        // (enabled and available).
        var config = TabManager.ProgramConfig;
        var offer = await LicenseImport.GetOfferQuicklyAsync(config);
        // A missing, disabled or unavailable offer returns false, so the caller falls back to its
        // own flow.
        if (offer == null || !offer.Enabled || !offer.Available)
            return false;

        var dialog = new PurchaseDialogViewModel(offer, config, HostWindow);
        await ShowPurchaseDialogAsync(dialog);
        // The thank-you message appears only after a completed purchase; closing the dialog
        // otherwise still returns true.
        if (dialog.WasPurchased)
        {
            MessageBox.Show(LicenseImport.Loc("msgPurchaseDone"), LicenseImport.Loc("msgImportedCaption"),
                IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Information);
        }
        return true;
    }

    /// The host window for dialogs.
    public Avalonia.Controls.Window? HostWindow { get; set; }

    // --- Page navigation ---

    private ITabPage? activePage;

    public bool IsCreateActive => activePage == Create;
    public bool IsViewerActive => activePage == Viewer;
    public bool IsConfigActive => activePage == Config;

    public CreateViewModel Create { get; }
    public ProgressViewModel Progress { get; }
    public ViewerViewModel Viewer { get; }
    public ConfigViewModel Config { get; }
    public TabManager TabManager { get; }

    public LocalizationProvider Loc { get; } = new LocalizationProvider("Rapid.Dialogs.MainForm");

    /// Navigation steps: Calculation and Viewer wear a sequence number; the
    /// Settings button keeps its own look.
    public NavigationItem CreateStep { get; } = new NavigationItem(1);

    /// <summary>
    /// Locked until the viewer page is first shown or a project is opened.
    /// </summary>
    public NavigationItem ViewerStep { get; } = new NavigationItem(2) { IsUnlocked = false };

    public NavigationItem SettingsNav { get; } = new NavigationItem(0);

    /// Placeholder navigation item for the progress screen; it takes no part
    /// in page switching.
    public NoOpTabButton ProgressNav { get; } = new NoOpTabButton();

    // Registered in the DI container as IMessageBox.
    public AvaloniaMessageBox MessageBox { get; } = new AvaloniaMessageBox();

    /// Open-file dialog - registered in the DI container as IOpenFileDialog.
    public AvaloniaOpenFileDialog OpenFileDialog { get; } = new AvaloniaOpenFileDialog();

    /// Update notification + download dialogs - same DI pattern as
    /// OpenFileDialog.
    public AvaloniaUpdateNotificationDialog UpdateNotificationDialog { get; } =
        new AvaloniaUpdateNotificationDialog();
    public AvaloniaDownloadDialog DownloadDialog { get; } = new AvaloniaDownloadDialog();

    // --- Purchase dialog (same-window modal) ---

    private PurchaseDialogViewModel? purchaseDialog;

    /// View target: the open purchase dialog, if any.
    public PurchaseDialogViewModel? PurchaseDialog
    {
        get => purchaseDialog;
        private set
        {
            // IsPurchaseDialogOpen and IsModalOpen derive from this property and are raised even
            // when the value is unchanged.
            SetProperty(ref purchaseDialog, value);
            OnPropertyChanged(nameof(IsPurchaseDialogOpen));
            OnPropertyChanged(nameof(IsModalOpen));
        }
    }

    public bool IsPurchaseDialogOpen => PurchaseDialog != null;

    /// Any same-window modal surface is covering the application.
    public bool IsModalOpen => IsProgressDialogOpen || IsPurchaseDialogOpen;

    /// Opens a same-window purchase surface and waits until the customer
    /// closes it.
    private async Task<bool> ShowPurchaseDialogAsync(PurchaseDialogViewModel dialog)
    {
        PurchaseDialog = dialog;
        try
        {
            // Waits for the dialog's own completion task; the finally block clears the surface
            // even if that task faults.
            return await dialog.Completion;
        }
        finally
        {
            PurchaseDialog = null;
        }
    }

    // --- Work progress surface ---
    // Progress is shown as a modal overlay above the main window instead of
    // switching the active page.

    private bool isProgressDialogOpen;

    // The DI container outlives the view model instances, so the
    // registrations must happen exactly once.
    private static bool dependenciesRegistered;

    /// View target: the progress overlay over the page area.
    public bool IsProgressDialogOpen
    {
        get => isProgressDialogOpen;
        set
        {
            SetProperty(ref isProgressDialogOpen, value);
            // IsModalOpen combines this flag with the purchase dialog, so both setters must raise
            // it.
            OnPropertyChanged(nameof(IsModalOpen));
        }
    }

    private void UpdateNavigationTexts()
    {
        CreateStep.ButtonText = Loc["btnCreateMosaic"];
        // Texts are reapplied on every language change, so new navigation items must be set here
        // too.
        ViewerStep.ButtonText = Loc["stepView"]; // column label, not a button label
        SettingsNav.ButtonText = Loc["btnSetup"];
    }

    /// <summary>
    /// Progress never becomes activePage; it only opens the overlay, and every other page closes
    /// it.
    /// </summary>
    public void ShowPage(ITabPage page)
    {
        // Work progress is shown as an overlay; the selected page stays.
        if (page == Progress)
        {
            // Coming from the viewer means upload, otherwise calculation.
            bool uploading = activePage == Viewer;
            Progress.Mode = uploading ? ProgressMode.Upload : ProgressMode.Calculation;
            Progress.Subtitle = uploading ? UploadSubtitle() : CalculationSubtitle();
            if (!uploading)
                CreateStep.IsDone = true; // creation finished - step 1 done
            IsProgressDialogOpen = true;
            return;
        }

        IsProgressDialogOpen = false;

        activePage = page;
        if (page == Viewer)
            ViewerStep.IsUnlocked = true;
        OnPropertyChanged(nameof(IsCreateActive));
        OnPropertyChanged(nameof(IsViewerActive));
        OnPropertyChanged(nameof(IsConfigActive));
    }

    /// Progress subline for the calculation: picture name, print size and
    /// variant count.
    private string CalculationSubtitle()
    {
        var config = TabManager.ProgramConfig;
        // A collage counts as exactly one variant; otherwise the selected classic, chaos, parquet
        // and detail variants are counted, e.g. classic and parquet give 2. No config gives 0.
        int variants = config is null
            ? 0
            : config.CollageMosaic.DoCreate
                ? 1
                : ((bool[])
                [
                    config.ClassicMosaic.DoCreate,
                    config.ChaosMosaic.DoCreate,
                    config.ParquetMosaic.DoCreate,
                    config.DetailMosaic.DoCreate,
                ]).Count(doCreate => doCreate);

        string? pictureName = Create.IsMosaicMode ? Create.InputFileName : null;
        // Zero variants add no text; 1 and N use separate singular and plural texts.
        string variantText = variants <= 0
            ? string.Empty
            : string.Format(Progress.Loc[variants == 1
                ? "labelVariantCount1"
                : "labelVariantCountN"], variants);
        // Empty parts are dropped, so no doubled or trailing separators appear, e.g. "photo.jpg ·
        // 50×70".
        return string.Join(" · ", new[]
        {
            pictureName,
            Create.PrintSizeLabel,
            variantText,
        }.Where(text => !string.IsNullOrEmpty(text)));
    }

    /// Progress subline for the upload phase.
    private string UploadSubtitle()
    {
        return string.Join(" · ", new[]
        {
            Viewer.VariantName,
            Viewer.PrintSizeText,
        }.Where(text => !string.IsNullOrEmpty(text)));
    }

    /// Opens an external link through the shell.
    private static void OpenUrl(string? url)
    {
        try
        {
            // UseShellExecute lets the OS handler open mailto: and http links; any failure is
            // swallowed, so a missing handler does nothing.
            Process.Start(new ProcessStartInfo
            {
                FileName = url!,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // ignored
        }
    }

    // --- Footer version info ---
    public string VersionInfo { get; } = "V" + MosaicDefines.GetActualAssemblyVersion();

    public MainWindowViewModel()
    {
        var dependencyResolver = DependencyResolver.Instance;

        // The static flag makes later instances skip registration; the dialogs registered are
        // those of the first instance.
        if (!dependenciesRegistered)
        {
            dependencyResolver.RegisterObject(typeof(IMessageBox), MessageBox,
                InstanceScope.SingleInstancePerApplication);
            dependencyResolver.RegisterObject(typeof(IOpenFileDialog), OpenFileDialog,
                InstanceScope.SingleInstancePerApplication);
            dependencyResolver.RegisterObject(
                typeof(lorrira.Utils.Updates.IUpdateNotificationDialog), UpdateNotificationDialog,
                InstanceScope.SingleInstancePerApplication);
            dependencyResolver.RegisterObject(
                typeof(lorrira.Utils.Updates.IDownloadDialog), DownloadDialog,
                InstanceScope.SingleInstancePerApplication);
        }

        Create = new CreateViewModel();
        Progress = new ProgressViewModel();
        Viewer = new ViewerViewModel();
        // The same same-window purchase surface as the standard badge.
        Viewer.PurchaseDialogProvider = ShowPurchaseDialogAsync;
        Viewer.ChangeCountryRequested += (_, _) => SettingsNav.ClickCommand.Execute(null);
        Config = new ConfigViewModel();
        // The settings page opens the pro purchase flow the same way.
        Config.ProPurchaseDialogProvider = TryShowProPurchaseAsync;

        // The flag is set only after all page registrations, in the second block, so both blocks
        // see the same value.
        if (!dependenciesRegistered)
        {
            dependencyResolver.RegisterObject(typeof(CreateViewModel), Create,
                InstanceScope.SingleInstancePerApplication);
            dependencyResolver.RegisterObject(typeof(ITabPageCreate), Create,
                InstanceScope.SingleInstancePerApplication);
            dependencyResolver.RegisterObject(typeof(ITabPageWelcome), Create,
                InstanceScope.SingleInstancePerApplication);

            dependencyResolver.RegisterObject(typeof(ProgressViewModel), Progress,
                InstanceScope.SingleInstancePerApplication);
            dependencyResolver.RegisterObject(typeof(ITabPageProgress), Progress,
                InstanceScope.SingleInstancePerApplication);

            dependencyResolver.RegisterObject(typeof(ViewerViewModel), Viewer,
                InstanceScope.SingleInstancePerApplication);
            dependencyResolver.RegisterObject(typeof(ITabPageView), Viewer,
                InstanceScope.SingleInstancePerApplication);

            dependencyResolver.RegisterObject(typeof(ConfigViewModel), Config,
                InstanceScope.SingleInstancePerApplication);
            dependencyResolver.RegisterObject(typeof(ITabPageSetup), Config,
                InstanceScope.SingleInstancePerApplication);

            dependenciesRegistered = true;
        }

        // Created after the page registrations, so the TabManager can resolve the pages through
        // their ITabPage interfaces.
        TabManager = new TabManager();
        UpdateNavigationTexts();

        // Fresh labels on every language change.
        LocalizationService.Instance.ActiveLanguageChanged += (_, _) => UpdateNavigationTexts();

        // When the progress surface is closed, go back to the create step.
        Progress.CloseRequested += (_, _) => CreateStep.ClickCommand.Execute(null);

        // License-state changes update the title and edition flags.
        LicenseManager.LicenseChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(IsProfessional));
            OnPropertyChanged(nameof(IsStandard));
        };
    }
}
