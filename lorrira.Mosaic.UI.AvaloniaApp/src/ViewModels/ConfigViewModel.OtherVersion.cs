/*
 * Drives the configuration panel by loading app settings and project values into bindable
 * properties and keeping three output formats (Classic, Parquet and Detail) in step with the
 * active output format. The constructor populates everything, starts a switch check and listens
 * for format changes raised elsewhere. Chip edits flow through the Parse methods into the format's
 * project and page outputs. The Save methods write chip texts back to the settings and start the
 * project's Create, whose callback refreshes that format's summary and tooltip. The
 * _isHandlingFormatSwitch flag is shared by the format-change handler and the Classic toggle, so a
 * programmatic change is re-checked instead of saved.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.UI.AvaloniaApp.Controls;
using lorrira.Mosaic.UI.AvaloniaApp.Dialogs;
using lorrira.Mosaic.Utils.Mosaics;
using lorrira.Utils.Localization;
using System.Collections.ObjectModel;
using static lorrira.Utils.AppLogger;
using static lorrira.Mosaic.UI.AvaloniaApp.AppSettingsManager;
using static lorrira.Mosaic.UI.AvaloniaApp.Converters;
using static lorrira.Mosaic.UI.AvaloniaApp.Defines;
using static lorrira.Mosaic.UI.AvaloniaApp.Dialogs.Dialog;
using static lorrira.Mosaic.UI.AvaloniaApp.LocalizationProvider;
using static lorrira.Mosaic.UI.AvaloniaApp.ApplicationDefines;
using static lorrira.Mosaic.UI.AvaloniaApp.Helpers.Storages;
using static lorrira.Mosaic.UI.AvaloniaApp.SplashManager;
using static lorrira.Mosaic.UI.AvaloniaApp.Validators;
using boAssets = lorrira.Mosaic.UI.AvaloniaApp.Helpers.Assets;
using boColors = lorrira.Mosaic.UI.AvaloniaApp.Colors;
using boKeys = lorrira.Mosaic.UI.AvaloniaApp.Keys;

namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

public partial class ConfigViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Cleared by ResetAll once the reloaded values are in place; set and cleared only through
    /// MarkDirty and MarkClean.
    /// </summary>
    [ObservableProperty] private bool isDirty;
    public void MarkDirty() => IsDirty = true;
    public void MarkClean() => IsDirty = false;

    /// <summary>
    /// Stops at once if the user declines to discard. Otherwise the reset is applied to the config
    /// before PopulateFromConfig runs, so the populate step reads the reset values, and IsDirty is
    /// cleared last.
    /// </summary>
    [RelayCommand]
    private void ResetAll()
    {
        if (!ConfirmDiscard())
            return;

        // The callback copies each reset key's value from appConfig.Settings into the live
        // appSettings, so both hold the same reset value afterwards.
        ApplyResetToAppConfig(appConfig, appSettings: appSettings,
            setAppSetting: key => appSettings[key] = appConfig.Settings[key]);
        PopulateFromConfig();
        // Not awaited: ResetAll returns and marks clean before the switch check finishes.
        _ = CheckSwitchOccurredAsync();
        MarkClean();
    }

    public static string PromptDebug => MakePrompt($"Rapid-Mosaic", "Debug");
    public static string Feedback => $"Rapid-Mosaic-Feedback.jsonl";

    /// <summary>
    /// True only while OnFormatChanged mirrors a format into the settings. It makes OnFormatChanged
    /// ignore re-entrant events, and it sends the ClassicDoCreate setter to a re-check instead of a
    /// save.
    /// </summary>
    private bool _isHandlingFormatSwitch;
    /// <summary>
    /// The populate step runs before the switch check so the check sees the loaded values. The
    /// handler is attached last, so format events raised during construction are not handled here.
    /// </summary>
    public ConfigViewModel()
    {
        PopulateFromConfig();
        _ = CheckSwitchOccurredAsync();

        // Listen for programmatic switches (e.g. MosaicProvider.Switch from keyboard)
        OutputNamesProvider.FormatChanged += OnFormatChanged;
    }

    /// <summary>
    /// Acts only when the provider's format equals FormatTargetOther. That format is written to the
    /// settings under TargetFormat and the switch state is re-checked. FormatTargetNow and any
    /// other value leave the settings unchanged.
    /// </summary>
    private void OnFormatChanged(object? sender, EventArgs e)
    {
        if (_isHandlingFormatSwitch) return;

        var targetFormat = OutputNamesProvider.OutputFormat;
        if (targetFormat == FormatTargetNow)
            return; // Already on the target format

        // User toggled the checkbox (or pressed the key) — mirror it here.
        if (targetFormat == FormatTargetOther)
        {
            // The flag is set before the settings write so that anything the write triggers takes
            // the guarded paths. The finally clears it even if the write throws.
            _isHandlingFormatSwitch = true;
            try
            {
                appSettings[Keys.TargetFormat] = targetFormat;
                // Fire-and-forget, so the flag is cleared when this call returns its task, not
                // when the check completes.
                _ = CheckSwitchOccurredAsync();
            }
            finally { _isHandlingFormatSwitch = false; }
        }
    }

    // ── Classic parameters ──────────────────────────────────────────

    [ObservableProperty] private string classicSummary;
    [ObservableProperty] private bool classicExpanded;

    /// <summary>
    /// The getter reads ClassicDoCreateValue and the setter never assigns it. A click either starts
    /// a save with switch or is reverted, and the checkbox then follows whatever the switch check
    /// detects.
    /// </summary>
    public bool ClassicDoCreate
    {
        get => ClassicDoCreateValue;
        set
        {
            // Writing the value it already has does nothing, so a binding that echoes the current
            // state causes no save.
            if (ClassicDoCreateValue == value) return;

            // Programmatic resync from OnFormatChanged goes through CheckSwitchOccurredAsync
            // so the checkbox reflects detection at startup / external writes.
            if (_isHandlingFormatSwitch)
            {
                _ = CheckSwitchOccurredAsync();
                return;
            }

            // Only a user click reaches here: gate on the switch actually being possible.
            if (value && CanSwitchIntoClassic)
            {
                // Turning on is allowed only when CanSwitchIntoClassic is true, and turning off
                // only when CanSwitchOutOfClassic is true. Both allowed directions go through the
                // same save-with-switch call.
                _ = SaveClassic(withSwitch: true);
            }
            else if (!value && CanSwitchOutOfClassic)
            {
                _ = SaveClassic(withSwitch: true);
            }
            else
            {
                // A click the switch can't honour is undone, and the re-check restores the
                // displayed state.
                RevertClassicToggle();
                _ = CheckSwitchOccurredAsync();
            }
        }
    }

    /// <summary>
    /// The setter is private and goes through SetProperty, so bindings are notified. Only the
    /// Refresh method below assigns it.
    /// </summary>
    public bool CanToggleClassic
    {
        get => CanToggleClassicValue;
        private set => SetProperty(ref canToggleClassicValue, value);
    }

    [ObservableProperty] private string classicSwitchToolTip = string.Empty;

    /// <summary>
    /// Rebuilt by PopulateClassic. Each chip's callback re-runs ParseClassicTileSizes.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ChipValue> classicTileSizes = new();

    [ObservableProperty] private bool classicIsProcessing;
    /// <summary>
    /// Assigned from ClassicIsApply is true, so in practice it holds only true or false.
    /// </summary>
    [ObservableProperty] private bool? classicDifferent;

    #region Classic dictation

    /// <summary>
    /// The Classic toggle is enabled only when the current format is Detail, Parquet or None.
    /// </summary>
    private void RefreshClassicEnabled()
    {
        var current = OutputNamesProvider.GetFormat();

        CanToggleClassic = current == OutputFormatModel.Detail
            || current == OutputFormatModel.Parquet
            || current == OutputFormatModel.None;
    }

    /// <summary>
    /// While processing, the summary shows the prompt followed by "..."; otherwise it shows the
    /// chip texts joined by ToCsv. Once a value is saved, the tooltip shows the saved tab title;
    /// otherwise it shows the apply text below.
    /// </summary>
    private void ApplyClassicSummary()
    {
        var enableColor = SwitchToolTipColors[2];
        ClassicSummary = $"{ClassicValuesPrompt} {ClassicIsProcessing switch { true => "...", _ => ClassicTileSizes.Select(x => x.Text).ToCsv() }}";
        ClassicDifferent = ClassicIsApply is true;
        ClassicSwitchToolTip = ClassicValueSaved switch { true => GetTabTitle(true), _ => GetApplyText() };

        // When IsMin is true the min template is chosen, otherwise the apply template; it is
        // filled with the project message and the unsaved tab title. If ClassicIsApply is true,
        // that text is wrapped in the re-enter template with tooltip colour 3; colour 2 is used
        // otherwise.
        string GetApplyText()
        {
            var none = IsMin;
            var diff = ClassicIsApply switch { true => SwitchToolTipColors[3], _ => enableColor, };
            var text = GetTabTitle(false);
            var apply = ClassicToolTipClassicApply;
            var re = ClassicToolTipClassicReEnter;
            var min = ClassicToolTipClassicMin;
            var head = none switch { true => min, false => apply, };
            var def = string.Format(head, ClassicProjectMessage, text);

            return ClassicIsApply switch
            {
                true => string.Format(re, diff, def),
                false => def,
            };
        }
    }

    /// <summary>
    /// Stores the chips in classicProject, then rebuilds page.OutputSizes from them in chip order.
    /// For example, a chip of width 48 and height 32 at position 2 becomes Index 2, Width 48,
    /// Height 32 and Advance 48, because Advance is the larger side.
    /// </summary>
    private void ParseClassicTileSizes()
    {
        // An empty colour list is passed to the update.
        IEnumerable<MyColor> colors = [];
        classicProject.TileSizeClassic = TileSizeClassicChips();

        UpdateClassic(page =>
            page.OutputSizes = [.. ClassicTileSizes.Select((s, i) => (s, i))
                .Select(x => new AfiSetting { Index = x.i, Width = x.s.Width, Height = x.s.Height, Advance = max(x.s.Width, x.s.Height) })], colors);

        // Raised by hand because the chips are edited in place; the collection instance itself is
        // never replaced.
        OnPropertyChanged(nameof(ClassicTileSizes));
    }

    #endregion

    #region Parquet dictation

    [ObservableProperty] private string parquetSummary;
    [ObservableProperty] private bool parquetExpanded;

    /// <summary>
    /// Turning on saves with switch. Turning off only re-checks the switch state, so the checkbox
    /// returns to whatever is detected.
    /// </summary>
    public bool ParquetDoCreate
    {
        get => ParquetDoCreateValue;
        set
        {
            if (ParquetDoCreateValue == value) return;
            if (value)
                _ = SaveParquet(withSwitch: true);
            else
                _ = CheckSwitchOccurredAsync();
        }
    }

    public bool CanToggleParquet
    {
        get => CanToggleParquetValue;
        private set => SetProperty(ref canToggleParquetValue, value);
    }

    [ObservableProperty] private string parquetSwitchToolTip = string.Empty;

    /// <summary>
    /// Rebuilt by PopulateParquet from settings. Each chip's callback re-runs
    /// ParseParquetTileSizes.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ChipValue> parquetTileSizes = new();

    [ObservableProperty] private bool parquetIsProcessing;
    [ObservableProperty] private bool? parquetDifferent;

    /// <summary>
    /// The Parquet toggle is enabled only when the current format is Classic, Detail or None.
    /// </summary>
    private void RefreshParquetEnabled()
    {
        var current = OutputNamesProvider.GetFormat();

        CanToggleParquet = current == OutputFormatModel.Classic
            || current == OutputFormatModel.Detail
            || current == OutputFormatModel.None;
    }

    /// <summary>
    /// Follows the same rules as the Classic summary, using the Parquet prompt, templates and apply
    /// state.
    /// </summary>
    private void ApplyParquetSummary()
    {
        var enableColor = SwitchToolTipColors[2];
        ParquetSummary = $"{ParquetValuesPrompt} {ParquetIsProcessing switch { true => "...", _ => ParquetTileSizes.Select(x => x.Text).ToCsv() }}";
        ParquetDifferent = ParquetIsApply is true;
        ParquetSwitchToolTip = ParquetValueSaved switch { true => GetTabTitle(true), _ => GetApplyText() };

        string GetApplyText()
        {
            var none = IsMin;
            var diff = ParquetIsApply switch { true => SwitchToolTipColors[3], _ => enableColor, };
            var text = GetTabTitle(false);
            var apply = ParquetToolTipApply;
            var re = ParquetToolTipReEnter;
            var min = ParquetToolTipMin;
            var head = none switch { true => min, false => apply, };
            var def = string.Format(head, ParquetProjectMessage, text);

            return ParquetIsApply switch
            {
                true => string.Format(re, diff, def),
                false => def,
            };
        }
    }

    /// <summary>
    /// Uses the same index, width, height and larger-side Advance mapping as the Classic sizes,
    /// written into parquetProject and the Parquet page.
    /// </summary>
    private void ParseParquetTileSizes()
    {
        IEnumerable<MyColor> colors = [];
        parquetProject.TileSizeClassic = TileSizeParquetChips();

        UpdateParquet(page =>
            page.OutputSizes = [.. ParquetTileSizes.Select((s, i) => (s, i))
                .Select(x => new AfiSetting { Index = x.i, Width = x.s.Width, Height = x.s.Height, Advance = max(x.s.Width, x.s.Height) })], colors);

        OnPropertyChanged(nameof(ParquetTileSizes));
    }

    #endregion

    #region Detail dictation

    [ObservableProperty] private string detailSummary;
    [ObservableProperty] private bool detailExpanded;

    /// <summary>
    /// Any change in either direction calls the save with switch; the confirmation inside decides
    /// what is applied.
    /// </summary>
    public bool DetailDoCreate
    {
        get => DetailDoCreateValue;
        set
        {
            if (DetailDoCreateValue == value) return;
            _ = SaveDetail(withSwitch: true);
        }
    }

    public bool CanToggleDetail
    {
        get => CanToggleDetailValue;
        private set => SetProperty(ref canToggleDetailValue, value);
    }

    [ObservableProperty] private string detailSwitchToolTip = string.Empty;

    /// <summary>
    /// Each chip holds text that is read as a boolean when parsed, and its Type records the type of
    /// the stored value.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ChipValue> detailNoises = new();

    [ObservableProperty] private bool detailIsProcessing;
    [ObservableProperty] private bool? detailDifferent;

    /// <summary>
    /// The Detail toggle is enabled for every current format except None.
    /// </summary>
    private void RefreshDetailEnabled()
    {
        var current = OutputNamesProvider.GetFormat();

        CanToggleDetail = current != OutputFormatModel.None;
    }

    /// <summary>
    /// Follows the same rules as the Classic summary, using the Detail prompt, templates and apply
    /// state.
    /// </summary>
    private void ApplyDetailSummary()
    {
        var enableColor = SwitchToolTipColors[2];
        DetailSummary = $"{DetailValuesPrompt} {DetailIsProcessing switch { true => "...", _ => DetailNoises.Select(x => x.Text).ToCsv() }}";
        DetailDifferent = DetailIsApply is true;
        DetailSwitchToolTip = DetailValueSaved switch { true => GetTabTitle(true), _ => GetApplyText() };

        string GetApplyText()
        {
            var none = IsMin;
            var diff = DetailIsApply switch { true => SwitchToolTipColors[3], _ => enableColor, };
            var text = GetTabTitle(false);
            var apply = DetailToolTipApply;
            var re = DetailToolTipReEnter;
            var min = DetailToolTipMin;
            var head = none switch { true => min, false => apply, };
            var def = string.Format(head, DetailProjectMessage, text);

            return DetailIsApply switch
            {
                true => string.Format(re, diff, def),
                false => def,
            };
        }
    }

    /// <summary>
    /// Each chip text is parsed as a boolean. "True" gives code "!*", while "False" or text that
    /// fails to parse, such as "abc", gives "!"; each code is built with afi0 and the chip's
    /// position.
    /// </summary>
    private void ParseDetailNoises()
    {
        IEnumerable<MyColor> colors = [];
        detailProject.GraphicNoises = DetailNoiseChips();

        UpdateDetail(page =>
            page.OutputNoises = [.. DetailNoises.Select((s, i) => (s, i))
                .Select(x => AfiSetting.AfiFromCode((bool.TryParse(x.s.Text, out bool noise) ? noise : false) ? "!*" : "!", afi0, x.i))], colors);

        OnPropertyChanged(nameof(DetailNoises));
    }

    #endregion

    [ObservableProperty]
    private ObservableCollection<ChipValue> blendValues = new();

    [ObservableProperty] private bool smartCrop;

    /// <summary>
    /// Together with the fields below, this holds update-check and download state for the panel.
    /// </summary>
    [ObservableProperty] private string updateUrl;
    [ObservableProperty] private bool? configHasUpdates;
    [ObservableProperty] private bool? isUpdateIndeterminate;
    [ObservableProperty] private double? downloadProgress;
    [ObservableProperty] private string updateStatus;
    [ObservableProperty] private IBrush downloadProgressBrush;
    [ObservableProperty] private string downloadProgressToolTip;

    /// <summary>
    /// A plain list, so replacing or changing it raises no change notification.
    /// </summary>
    public List<ChangelogItem> ChangelogItems { get; set; } = new();

    [ObservableProperty] private bool hasChangelog;
    [ObservableProperty] private bool hasLatestChangelog;
    [ObservableProperty] private string latestChangelogTitle;
    [ObservableProperty] private string latestChangelogUrl = "https://releases.example/mosaic/releases";
    [ObservableProperty] private bool isChangelogLoading;
    [ObservableProperty] private bool hasLatestChangelogPending;

    // --- Note ---
    public string Note => $"Rapid-Mosaic-Note.md";

    // --- Licenses ---
    [ObservableProperty] private MyLicenseExtension licenseExtension = MyLicenseExtension.Decode("{}");
    [ObservableProperty] private string licenseStatus;
    [ObservableProperty] private ISolidColorBrush licenseColor;
    [ObservableProperty] private bool hasPurchase;
    /// <summary>
    /// Each provider is created for the resource keys listed in its array.
    /// </summary>
    [ObservableProperty] private LocalizationProvider licenseLoc = new(["LicenseTypes", "LicenseStatus"]);
    [ObservableProperty] private LocalizationProvider chipsLoc = new(["AddSize", "RemoveSize"]);
    [ObservableProperty] private List<LanguageItem>? languages;
    [ObservableProperty] private LanguageItem? selectedLanguage;
    [ObservableProperty] private ObservableCollection<CountryOption> countries = new();
    [ObservableProperty] private CountryOption? selectedCountry;
    [ObservableProperty] private List<ChannelItem>? channels;
    [ObservableProperty] private ChannelItem? selectedChannel;
    [ObservableProperty] private bool checkOnStartup;

    // ============================================================
    // Live application of settings
    // ============================================================

    private void OnSettingsSaved(object? sender, EventArgs e)
    {
        // A user gesture inside this panel (checkbox click, accessor edit, reset, discard)
        // has already been processed by the panel's own handlers + CheckSwitchOccurredAsync,
        // so skip the reactive path to avoid double-processing. External saves (e.g. another
        // window, or keyboard-driven format switches via MosaicProvider.Switch) still flow
        // through here and need the sync.
        if (isUpdatingFromExternalChange) return;

        // Started without awaiting, so the languages are reloaded before the format sync
        // completes.
        _ = SyncFormatSwitchFromExternalSaveAsync();
        SubscribeLanguages();
    }

    /// <summary>
    /// Reads TargetFormat from the stored config and compares it with the provider's current
    /// format. If they match, only the switch state is re-checked. Otherwise the saved metadata is
    /// read, the providers for a switch away from the old format are computed and saved, and the
    /// switch state is re-checked.
    /// </summary>
    private async Task SyncFormatSwitchFromExternalSaveAsync()
    {
        var appConfig = await AppConfig.Get();
        // When Settings is null or has no TargetFormat entry, the target falls back to
        // OutputFormatModel.None.
        var targetFormat = appConfig.Settings?.GetValueOrNull<int?>(Keys.TargetFormat) ?? OutputFormatModel.None;

        var oldFormat = OutputNamesProvider.GetFormat();

        // If format didn't actually change, just refresh the switch tooltip and return.
        if (oldFormat == targetFormat)
        {
            _ = CheckSwitchOccurredAsync();
            return;
        }

        // Only the first two switch arguments are used, both to read the saved metadata and to
        // compute the new providers.
        var (toMin, toPage, _, _) = OutputNamesProvider.GetSwitchArguments();

        // Read the current .rt0 metadata to know the current provider state
        var (saved0, _, _, _) = DetectSavedRt0(toMin, toPage);
        var oldProviders = OutputNamesProvider.GetProvidersFromMetadata(saved0);
        var oldProvider = oldProviders?.FirstOrDefault();

        // Get the new provider that would be set
        var newProviders = OutputNamesProvider.GetProvidersSwitch(oldFormat, toMin, toPage);
        var newProvider = newProviders.FirstOrDefault();

        // Perform the actual switch
        OutputNamesProvider.Save(newProviders);

        // Refresh the ViewModel to reflect the new state
        _ = CheckSwitchOccurredAsync();
    }

    /// <summary>
    /// Copies the localization provider's available-language list into Languages, which notifies
    /// the bound picker.
    /// </summary>
    private void SubscribeLanguages()
    {
        var loc = LocalizationProvider.Instance;
        Languages = loc.AvailableLanguages;
    }

    // ============================================================
    // Populate methods
    // ============================================================

    private void PopulateFromConfig()
    {
        // Order matters: tooltips and the three format panels load first, then regions, channels,
        // flags and update state. The dictation resets and the debounce run last so they see the
        // freshly loaded project values.
        ParseToolTips();
        PopulateClassic();
        PopulateParquet();
        PopulateDetail();

        IReadOnlyList<CountryOption> countriesRo;
        CountryOption? selectedCountryItem;
        List<ChannelItem>? channelsRo;
        ChannelItem? selectedChannelItem;
        // The lists are built into locals first, and the bound properties are assigned only once
        // each list and its selection are ready.
        PopulateCountries(out countriesRo, out selectedCountryItem);
        Countries = new ObservableCollection<CountryOption>(countriesRo);
        SelectedCountry = selectedCountryItem;
        PopulateChannels(out channelsRo, out selectedChannelItem);
        Channels = channelsRo;
        SelectedChannel = selectedChannelItem;

        // Each flag reads appSettings first, falls back to the appConfig.Settings entry for the
        // same key and ends as false if both are null.
        SmartCrop = appSettings.GetValueOrNull<bool?>(Keys.SmartCrop, appConfig.Settings[Keys.SmartCrop]) ?? false;

        UpdateUrl = appSettings.GetValueOrNull(Keys.UpdateUrl, appConfig.Settings[Keys.UpdateUrl]);
        CheckOnStartup = appSettings.GetValueOrNull<bool?>(Keys.CheckOnStartup, appConfig.Settings[Keys.CheckOnStartup]) ?? false;
        ConfigHasUpdates = CheckSelectedChannel(Storages.Current.GetFilePath(Keys.UpdateUrl));
        // A true check gives "Update available!", false clears the status, and a null result,
        // meaning the check could not decide, gives "Update check failed".
        UpdateStatus = ConfigHasUpdates switch { true => "Update available!", false => null, null => "Update check failed" };
        // Only a non-installed update manager forces the indeterminate flag to false; otherwise
        // its value is left as it is.
        if (!CheckUpdateManager.Get.IsInstalled)
            IsUpdateIndeterminate = false;

        // Reset dictation state so they pick up current project values
        ResetClassicDictation();
        ResetParquetDictation();
        ResetDetailDictation();

        // Started without awaiting; it runs after the three dictation resets above.
        _ = DeboundDictationAsync();
    }

    #region Populate from config 
    void PopulateClassic()
    {
        // The accessor for position 0 is applied before the chips are rebuilt.
        ApplyClassicAccessor(0);

        // Cleared first so that repopulating, for example after ResetAll, does not duplicate
        // chips.
        ClassicTileSizes.Clear();
        foreach (var ts in ClassicTileSizesStorage)
            ClassicTileSizes.Add(new ChipValue(ts.w, 80, 70).EnableOnOK(CanClosedLogValuesChanged, ntcs => ParseClassicTileSizes()));
    }

    void PopulateParquet()
    {
        ParquetTileSizes.Clear();
        // Falls back to the default from AppConfig.Defaults, then to an empty list. Defaults must
        // be non-null here, or the null-forgiving access throws.
        var parquetSizes = AppSettingsManager.Instance.GetValueOrNull(Keys.ParquetSizes, AppConfig.Defaults![Keys.ParquetSizes]) ?? new List<SizeData>();
        foreach (var ts in parquetSizes)
            ParquetTileSizes.Add(new ChipValue(ts.w, 80, 70).EnableOnOK(CanClosedLogValuesChanged, ntcs => ParseParquetTileSizes()));
    }

    void PopulateDetail()
    {
        // Unlike the Parquet sizes, this read has no empty-list fallback; a missing setting and
        // default is asserted non-null.
        var detailNoisesStorage = AppSettingsManager.Instance.GetValueOrNull(Keys.DetailNoises, AppConfig.Defaults![Keys.DetailNoises])!;

        DetailNoises.Clear();
        foreach (var dn in detailNoisesStorage)
            DetailNoises.Add(new ChipValue(dn.GetType() == typeof(bool) ? dn.ToString() : dn as string) { Type = dn.GetType() }.EnableOnOK(CanClosedLogValuesChanged, changed => ParseDetailNoises()));
    }

    /// <summary>
    /// Loads the region data and initialises the catalog, then lists countries for the current
    /// culture. The configured region is selected, with the first country as a fallback, so the
    /// selection is null only when the list is empty.
    /// </summary>
    void PopulateCountries(out IReadOnlyList<CountryOption> countriesRo, out CountryOption? selectedCountryItem)
    {
        var doc = RegionCatalog.LoadCldr();
        RegionCatalog.Initialize(doc, EnsureSupplementalCurrencyData());

        var locale = LocalizationProvider.Instance.Culture.NonNullee();
        countriesRo = RegionCatalog.Enumerate(locale);

        var selectedRegion = RegionCatalog.ResolveFromConfig(appSettings.GetValueOrNull(Keys.Country));
        selectedCountryItem = countriesRo.FirstOrDefault(c => c.CountryCode == selectedRegion);
        if (selectedCountryItem is null && countriesRo.Count > 0)
            selectedCountryItem = countriesRo[0];
    }

    /// <summary>
    /// The status line is the status message followed by the days message. HasPurchase is true only
    /// when Purge is a non-empty string.
    /// </summary>
    void PopulateLicense()
    {
        LicenseExtension = AppSettingsManager.Instance.GetLicenseExtension();
        LicenseStatus = $"{GetStatusMessage()} {GetDaysMessage()}";
        LicenseColor = RestTimeColor();
        HasPurchase = !string.IsNullOrEmpty(LicenseExtension.Purge);
    }
    #endregion

    #region Write to configuration

    /// <summary>
    /// Skipped while ClassicIsUpdating is true. The chips are parsed into the project before their
    /// texts are written under ClassicSizes. The value is then marked saved and processing, and
    /// Create is started without awaiting.
    /// </summary>
    void SaveClassic()
    {
        if (ClassicIsUpdating)
            return;

        ParseClassicTileSizes();

        var sizes = ClassicTileSizes.Select(s => s.Text).ToArray();
        appSettings[Keys.ClassicSizes] = sizes;

        ClassicValueSaved = true;
        ClassicIsProcessing = true;

        _ = classicProject.Create(saveTempUrl: _ => ApplyClassicSummary());
        // Called at once so the summary shows "..." while processing; Create's callback refreshes
        // it again later.
        ApplyClassicSummary();
    }

    void SaveDetail()
    {
        if (DetailIsUpdating)
            return;

        ParseDetailNoises();

        var noises = DetailNoises.Select(s => s.Text).ToArray();
        appSettings[Keys.DetailNoises] = noises;

        DetailValueSaved = true;
        DetailIsProcessing = true;

        _ = detailProject.Create(saveTempUrl: _ => ApplyDetailSummary());
        ApplyDetailSummary();
    }

    /// <summary>
    /// Always parses the chips and writes them to the settings, and always returns true. The
    /// project Create starts only when no switch is requested or the format change is confirmed.
    /// This overload makes no direct summary refresh; the summary updates from Create's callback.
    /// </summary>
    async Task<bool> SaveDetail(bool withSwitch)
    {
        ParseDetailNoises();

        var noises = DetailNoises.Select(s => s.Text).ToArray();
        appSettings[Keys.DetailNoises] = noises;

        // detailOut is true only when the current value is Detail; the other format arguments are
        // passed as null.
        if (!withSwitch || ConfirmedSaveOutputFormat(classicOut: null, classicMin: null, detailOut: currentValue == OutputFormatModel.Detail, parquetOut: null))
        {
            DetailValueSaved = true;
            DetailIsProcessing = true;
            _ = detailProject.Create(saveTempUrl: _ => ApplyDetailSummary());
        }

        return true;
    }

    /// <summary>
    /// Follows the same guard, write and Create steps as SaveClassic, storing the chip texts under
    /// ParquetSizes.
    /// </summary>
    void SaveParquet()
    {
        if (ParquetIsUpdating)
            return;

        ParseParquetTileSizes();

        var noises = ParquetTileSizes.Select(s => s.Text).ToArray();
        appSettings[Keys.ParquetSizes] = noises;

        ParquetValueSaved = true;
        ParquetIsProcessing = true;

        _ = parquetProject.Create(saveTempUrl: _ => ApplyParquetSummary());
        ApplyParquetSummary();
    }

    /// <summary>
    /// Follows the Detail overload's steps, passing only parquetOut, which is true when the current
    /// value is Parquet.
    /// </summary>
    async Task<bool> SaveParquet(bool withSwitch)
    {
        ParseParquetTileSizes();

        var noises = ParquetTileSizes.Select(s => s.Text).ToArray();
        appSettings[Keys.ParquetSizes] = noises;

        if (!withSwitch || ConfirmedSaveOutputFormat(classicOut: null, classicMin: null, detailOut: null, parquetOut: currentValue == OutputFormatModel.Parquet))
        {
            ParquetValueSaved = true;
            ParquetIsProcessing = true;
            _ = parquetProject.Create(saveTempUrl: _ => ApplyParquetSummary());
        }

        return true;
    }

    #endregion

    #region Help on boxes

    void ParseToolTips()
    {
        // The existing provider is kept when its Reset count is 0; otherwise it is replaced by a
        // provider built with no resource keys.
        LicenseLoc = LicenseLoc.Reset == 0 ? LicenseLoc : new LocalizationProvider();
    }

    #endregion

    // ============================================================
    // Inner types
    // ============================================================

    public sealed class ChangelogItem
    {
        public string Title { get; }
        public string Url { get; }

        /// <summary>
        /// Title and URL are fixed at construction and cannot change afterwards.
        /// </summary>
        public ChangelogItem(string title, string url)
        {
            Title = title;
            Url = url;
        }
    }
}
