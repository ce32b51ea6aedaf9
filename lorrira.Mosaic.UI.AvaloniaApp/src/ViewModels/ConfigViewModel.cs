using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.Licensing;
using LicenseManager = lorrira.Mosaic.Licensing.LicenseManager;
using lorrira.Mosaic.UI.AvaloniaApp;
using lorrira.Mosaic.UI.AvaloniaApp.Controls;
using lorrira.Mosaic.UI.AvaloniaApp.TabManagement;
using lorrira.Mosaic.UI.AvaloniaApp.Backend;
using lorrira.Mosaic.UI.AvaloniaApp.Updates;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils;
using lorrira.Utils.DependencyInjection;
using lorrira.Utils.Localization;
using lorrira.Utils.UI;

namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

/// <summary>
/// View model of the configuration page: the settings form with
/// save and discard, plus the read-only information block. The form edits a
/// working <see cref="Config"/> that is only written to the shared configuration
/// when saved, so discarding abandons every change at once.
/// </summary>
public class ConfigViewModel : TabPage, ITabPageSetup
{
	/// <summary>Smallest accepted single tile size in centimetres.</summary>
	public const double TileSizeMin = 0.5;

	/// <summary>Largest accepted single tile size in centimetres.</summary>
	public const double TileSizeMax = 50.0;

	/// <summary>Largest accepted noise width in standard deviations.</summary>
	public const double NoiseMax = 1000.0;

	private ProgramConfig? savedConfig;

	private string? savedLanguage;

	/// <summary>
	/// The window hosting the page; owner of the license import dialog.
	/// </summary>
	public Avalonia.Controls.Window? HostWindow { get; set; }

	/// <summary>
	/// The page resources of the configuration page.
	/// </summary>
	public LocalizationProvider Loc { get; } = new("Rapid.Pages.Setup");

	/// <summary>
	/// The page resources of the tile-size chips.
	/// </summary>
	public LocalizationProvider ChipsLoc { get; } = new("Avalonia.ValueChips");

	/// <summary>
	/// The entries of the language combo box, each with its native name.
	/// </summary>
	public List<LanguageItem> Languages { get; } = LocalizationService.Instance.GetLanguages()
		.Select(id => new LanguageItem(id, LocalizationService.Instance.GetLanguageNativeName(id)))
		.ToList();

	/// <summary>
	/// The entries of the desktop country combo box.
	/// </summary>
	public ObservableCollection<CountryOption> Countries { get; } = new();

	/// <summary>
	/// The chip source of the blend values, reused from the Mosaic tabs without
	/// referencing them.
	/// </summary>
	public ObservableCollection<ChipValue> BlendValues { get; } = new();

	/// <summary>
	/// The chip source of the classic tile sizes, reused from the Mosaic tabs
	/// without referencing them.
	/// </summary>
	public ObservableCollection<ChipValue> ClassicTileSizes { get; } = new();

	/// <summary>
	/// The chip source of the parquet tile sizes, reused from the Mosaic tabs
	/// without referencing them.
	/// </summary>
	public ObservableCollection<ChipValue> ParquetTileSizes { get; } = new();

	/// <summary>
	/// The chip source of the noise widths, reused from the Mosaic tabs without
	/// referencing them.
	/// </summary>
	public ObservableCollection<ChipValue> DetailNoises { get; } = new();

	private decimal detailStartSize = 5;

	private decimal detailMaxRefiningSteps = 1;

	/// <summary>
	/// The chip source of the chaos tile sizes, reused from the Mosaic tabs
	/// without referencing them.
	/// </summary>
	public ObservableCollection<ChipValue> ChaosTileSizes { get; } = new();

	/// <summary>
	/// The chip source of the photo collage tile sizes, reused from the Mosaic
	/// tabs without referencing them.
	/// </summary>
	public ObservableCollection<ChipValue> CollageTileSizes { get; } = new();

	private decimal chaosFrameWidthMm = 0.5m;

	private decimal chaosShadowWidthMm = 5;

	private Color chaosFrameColor = Colors.Black;

	private Color chaosBackgroundColor = Colors.White;

	private decimal collageFrameWidthMm = 0.5m;

	private decimal collageShadowWidthMm = 5;

	private Color collageFrameColor = Colors.Black;

	private Color collageBackgroundColor = Colors.White;

	private bool smartCrop = true;

	private bool checkUpdates = true;

	private static readonly HashSet<string> ViewStateProperties = new()
	{
		nameof(IsDirty), nameof(ClassicExpanded), nameof(ParquetExpanded),
		nameof(DetailExpanded), nameof(ChaosExpanded), nameof(CollageExpanded),
		nameof(IsCheckingUpdates), nameof(UpdateResultText), nameof(IsUpdateAvailable),
		nameof(UpdateStatusText),
	};

	public override string ObjectName => "Rapid.Pages.Setup";

	public ConfigViewModel()
	{
		// The handlers run in the order they were added: the configuration is loaded first, so
		// desktopCountry is set before the country list needs it as a fallback.
		PageActivate += (_, _) => LoadConfiguration();
		PageActivate += (_, _) => LoadCountriesAsync();
		PageActivate += (_, _) => OnPropertyChanged(nameof(UpdateStatusText));

		foreach (var list in new[]
		{
			BlendValues, ClassicTileSizes, ParquetTileSizes, DetailNoises,
			ChaosTileSizes, CollageTileSizes,
		})
		{
			// Adding or removing chips changes no property, so collection changes must trigger the
			// dirty check themselves.
			list.CollectionChanged += (_, _) => OnValuesChanged();
		}

		LicenseManager.LicenseChanged += (_, _) => OnLicenseChanged();
		AppUpdater.LastCheckChanged += (_, _) => OnPropertyChanged(nameof(UpdateStatusText));
		LocalizationService.Instance.ActiveLanguageChanged += (_, _) => OnLanguageChanged();
	}

	private LanguageItem? selectedLanguage;

	/// <summary>
	/// Gets or sets the selection of the language combo box.
	/// </summary>
	public LanguageItem? SelectedLanguage
	{
		get => selectedLanguage;
		set => SetProperty(ref selectedLanguage, value);
	}

	private CountryOption? selectedCountry;

	/// <summary>
	/// Gets or sets the selection of the desktop country combo box:
	/// the country whose formatting this desktop uses.
	/// </summary>
	public CountryOption? SelectedCountry
	{
		get => selectedCountry;
		set => SetProperty(ref selectedCountry, value);
	}

	/// <summary>
	/// Loads the desktop country list. The entry "automatic" names
	/// the detected country.
	/// </summary>
	private async void LoadCountriesAsync()
	{
		var response = await DesktopApi.GetCountriesAsync(ProgramConfig);

		// The detected code is shown by its name when the list contains it, otherwise as the bare
		// code. With no response, the plain "automatic" label is used.
		var detected = response?.Data
			.FirstOrDefault(c => c.Country == response.Detected)?.Name
			?? response?.Detected;

		// This is read after the await but before the list is replaced, so a selection made while
		// the request was running is kept. Before any list has loaded, the country of the loaded
		// configuration stands in.
		var current = SelectedCountry?.Code ?? desktopCountry;

		// The automatic entry has an empty code and is always first, so the fallback to
		// Countries[0] below selects "automatic".
		var entries = new List<CountryOption>
		{
			new(string.Empty, string.IsNullOrEmpty(detected)
				? Loc["countryAuto"]
				: string.Format(Loc["countryAutoDetected"], detected)),
		};
		entries.AddRange((response?.Data ?? new List<CountryDto>())
			.Select(c => new CountryOption(c.Country, c.Name)));

		// A remembered country missing from the list and a metric or imperial
		// setting stay selectable; "cm" is the metric setting, not a country code.
		if (current.Length == 2 && current != "cm" && entries.All(c => c.Code != current))
		{
			entries.Add(new CountryOption(current, current));
		}
		if (current == "cm")
		{
			entries.Add(new CountryOption("cm", Loc["countryOtherMetric"]));
		}
		else if (current == "inch")
		{
			entries.Add(new CountryOption("inch", Loc["countryOtherImperial"]));
		}

		Countries.Clear();
		foreach (var entry in entries)
		{
			Countries.Add(entry);
		}

		SelectedCountry = Countries.FirstOrDefault(c => c.Code == current)
			?? Countries[0];
	}

	private bool classicDoCreate;

	private bool parquetDoCreate;

	private bool detailDoCreate;

	private bool chaosDoCreate;

	private bool chaosAddFrame;

	private bool chaosAddShadow;

	private bool chaosIgnoreCroppedTiles;

	private bool collageAddFrame;

	private bool collageAddShadow;

	private bool collageIgnoreCroppedTiles;

	/// <summary>
	/// Gets or sets a value indicating whether the classic mosaic is created.
	/// </summary>
	public bool ClassicDoCreate
	{
		get => classicDoCreate;
		set => SetProperty(ref classicDoCreate, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether the parquet mosaic is created.
	/// </summary>
	public bool ParquetDoCreate
	{
		get => parquetDoCreate;
		set => SetProperty(ref parquetDoCreate, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether the detail mosaic is created.
	/// </summary>
	public bool DetailDoCreate
	{
		get => detailDoCreate;
		set => SetProperty(ref detailDoCreate, value);
	}

	/// <summary>
	/// Gets or sets the start tile size of the detail mosaic in centimetres.
	/// </summary>
	public decimal DetailStartSize
	{
		get => detailStartSize;
		set => SetProperty(ref detailStartSize, value);
	}

	/// <summary>
	/// Gets or sets the maximum refining steps of the detail mosaic.
	/// </summary>
	public decimal DetailMaxRefiningSteps
	{
		get => detailMaxRefiningSteps;
		set => SetProperty(ref detailMaxRefiningSteps, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether the chaos mosaic is created.
	/// </summary>
	public bool ChaosDoCreate
	{
		get => chaosDoCreate;
		set => SetProperty(ref chaosDoCreate, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether the chaos mosaic is surrounded by
	/// a frame.
	/// </summary>
	public bool ChaosAddFrame
	{
		get => chaosAddFrame;
		set => SetProperty(ref chaosAddFrame, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether a drop shadow is rendered below
	/// the chaos mosaic.
	/// </summary>
	public bool ChaosAddShadow
	{
		get => chaosAddShadow;
		set => SetProperty(ref chaosAddShadow, value);
	}

	/// <summary>
	/// Gets or sets the frame line width of the chaos mosaic in millimetres.
	/// </summary>
	public decimal ChaosFrameWidthMm
	{
		get => chaosFrameWidthMm;
		set => SetProperty(ref chaosFrameWidthMm, value);
	}

	/// <summary>
	/// Gets or sets the drop shadow width of the chaos mosaic in millimetres.
	/// </summary>
	public decimal ChaosShadowWidthMm
	{
		get => chaosShadowWidthMm;
		set => SetProperty(ref chaosShadowWidthMm, value);
	}

	/// <summary>
	/// Gets or sets a value indicating that cut-off tiles are left out of the
	/// chaos mosaic; inverted property of RenderCutOffTiles.
	/// </summary>
	public bool ChaosIgnoreCroppedTiles
	{
		get => chaosIgnoreCroppedTiles;
		set => SetProperty(ref chaosIgnoreCroppedTiles, value);
	}

	/// <summary>
	/// Gets or sets the frame colour of the chaos mosaic.
	/// </summary>
	public Color ChaosFrameColor
	{
		get => chaosFrameColor;
		set
		{
			if (SetProperty(ref chaosFrameColor, value))
			{
				OnPropertyChanged(nameof(ChaosFrameBrush));
			}
		}
	}

	/// <summary>
	/// Gets the frame colour of the chaos mosaic as a brush for the user control.
	/// </summary>
	public IBrush ChaosFrameBrush => new SolidColorBrush(ChaosFrameColor);

	/// <summary>
	/// Gets or sets the background colour of the chaos mosaic.
	/// </summary>
	public Color ChaosBackgroundColor
	{
		get => chaosBackgroundColor;
		set
		{
			if (SetProperty(ref chaosBackgroundColor, value))
			{
				OnPropertyChanged(nameof(ChaosBackgroundBrush));
			}
		}
	}

	/// <summary>
	/// Gets the background colour of the chaos mosaic as a brush for the user
	/// control.
	/// </summary>
	public IBrush ChaosBackgroundBrush => new SolidColorBrush(ChaosBackgroundColor);

	/// <summary>
	/// Gets or sets a value indicating whether the photo collage is surrounded by
	/// a frame.
	/// </summary>
	public bool CollageAddFrame
	{
		get => collageAddFrame;
		set => SetProperty(ref collageAddFrame, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether a drop shadow is rendered below
	/// the photo collage.
	/// </summary>
	public bool CollageAddShadow
	{
		get => collageAddShadow;
		set => SetProperty(ref collageAddShadow, value);
	}

	/// <summary>
	/// Gets or sets the frame line width of the photo collage in millimetres.
	/// </summary>
	public decimal CollageFrameWidthMm
	{
		get => collageFrameWidthMm;
		set => SetProperty(ref collageFrameWidthMm, value);
	}

	/// <summary>
	/// Gets or sets the drop shadow width of the photo collage in millimetres.
	/// </summary>
	public decimal CollageShadowWidthMm
	{
		get => collageShadowWidthMm;
		set => SetProperty(ref collageShadowWidthMm, value);
	}

	/// <summary>
	/// Gets or sets a value indicating that cut-off tiles are left out of the
	/// photo collage; inverted property of RenderCutOffTiles.
	/// </summary>
	public bool CollageIgnoreCroppedTiles
	{
		get => collageIgnoreCroppedTiles;
		set => SetProperty(ref collageIgnoreCroppedTiles, value);
	}

	/// <summary>
	/// Gets or sets the frame colour of the photo collage.
	/// </summary>
	public Color CollageFrameColor
	{
		get => collageFrameColor;
		set
		{
			if (SetProperty(ref collageFrameColor, value))
			{
				OnPropertyChanged(nameof(CollageFrameBrush));
			}
		}
	}

	/// <summary>
	/// Gets the frame colour of the photo collage as a brush for the user control.
	/// </summary>
	public IBrush CollageFrameBrush => new SolidColorBrush(CollageFrameColor);

	/// <summary>
	/// Gets or sets the background colour of the photo collage.
	/// </summary>
	public Color CollageBackgroundColor
	{
		get => collageBackgroundColor;
		set
		{
			if (SetProperty(ref collageBackgroundColor, value))
			{
				OnPropertyChanged(nameof(CollageBackgroundBrush));
			}
		}
	}

	/// <summary>
	/// Gets the background colour of the photo collage as a brush for the user
	/// control.
	/// </summary>
	public IBrush CollageBackgroundBrush => new SolidColorBrush(CollageBackgroundColor);

	private bool classicExpanded;

	private bool parquetExpanded;

	private bool detailExpanded;

	private bool chaosExpanded;

	private bool collageExpanded;

	/// <summary>
	/// Opens the classic settings expander.
	/// </summary>
	public bool ClassicExpanded { get => classicExpanded; set => SetProperty(ref classicExpanded, value); }

	/// <summary>
	/// Opens the parquet settings expander.
	/// </summary>
	public bool ParquetExpanded { get => parquetExpanded; set => SetProperty(ref parquetExpanded, value); }

	/// <summary>
	/// Opens the detail settings expander.
	/// </summary>
	public bool DetailExpanded { get => detailExpanded; set => SetProperty(ref detailExpanded, value); }

	/// <summary>
	/// Opens the chaos settings expander.
	/// </summary>
	public bool ChaosExpanded { get => chaosExpanded; set => SetProperty(ref chaosExpanded, value); }

	/// <summary>
	/// Opens the photo collage settings expander.
	/// </summary>
	public bool CollageExpanded { get => collageExpanded; set => SetProperty(ref collageExpanded, value); }

	/// <summary>
	/// Gets the headline of the classic expander; it states whether the type is
	/// created at all and with which tile sizes.
	/// </summary>
	public string ClassicSummary => TypeSummary(ClassicDoCreate,
		string.Format(Loc["summaryTileSizes"], ChipValue.Join(ClassicTileSizes, "cm")));

	/// <summary>
	/// Gets the headline of the parquet expander.
	/// </summary>
	public string ParquetSummary => TypeSummary(ParquetDoCreate,
		string.Format(Loc["summaryTileSizes"], ChipValue.Join(ParquetTileSizes, "cm")));

	/// <summary>
	/// Gets the headline of the detail expander.
	/// </summary>
	public string DetailSummary => TypeSummary(DetailDoCreate,
		string.Format(Loc["summaryNoises"], ChipValue.Join(DetailNoises, string.Empty)));

	/// <summary>
	/// Gets the headline of the chaos expander.
	/// </summary>
	public string ChaosSummary => TypeSummary(ChaosDoCreate,
		string.Format(Loc["summaryTileSizes"], ChipValue.Join(ChaosTileSizes, "cm")));

	/// <summary>
	/// Gets the headline of the photo collage expander.
	/// </summary>
	public string CollageSummary => Loc["summaryCollage"] + " · "
		+ string.Format(Loc["summaryTileSizes"], ChipValue.Join(CollageTileSizes, "cm"));

	/// <summary>
	/// The collage is not counted. The rule "at least one type stays on" covers only the four
	/// switchable mosaic types.
	/// </summary>
	private int ActiveTypeCount =>
		new[] { ClassicDoCreate, ParquetDoCreate, DetailDoCreate, ChaosDoCreate }
			.Count(on => on);

	/// <summary>
	/// Gets a value indicating whether the classic switch may be switched off;
	/// the last type may not, at least one must remain.
	/// </summary>
	public bool CanToggleClassic => !ClassicDoCreate || ActiveTypeCount > 1;

	/// <summary>
	/// Gets a value indicating whether the parquet switch may be switched off.
	/// </summary>
	public bool CanToggleParquet => !ParquetDoCreate || ActiveTypeCount > 1;

	/// <summary>
	/// Gets a value indicating whether the detail switch may be switched off.
	/// </summary>
	public bool CanToggleDetail => !DetailDoCreate || ActiveTypeCount > 1;

	/// <summary>
	/// Gets a value indicating whether the chaos switch may be switched off.
	/// </summary>
	public bool CanToggleChaos => !ChaosDoCreate || ActiveTypeCount > 1;

	/// <summary>
	/// Gets the tool-tip of the classic switch while it is locked.
	/// </summary>
	public string? ClassicSwitchToolTip => CanToggleClassic ? null : Loc["msgMinOneType"];

	/// <summary>
	/// Gets the tool-tip of the parquet switch while it is locked.
	/// </summary>
	public string? ParquetSwitchToolTip => CanToggleParquet ? null : Loc["msgMinOneType"];

	/// <summary>
	/// Gets the tool-tip of the detail switch while it is locked.
	/// </summary>
	public string? DetailSwitchToolTip => CanToggleDetail ? null : Loc["msgMinOneType"];

	/// <summary>
	/// Gets the tool-tip of the chaos switch while it is locked.
	/// </summary>
	public string? ChaosSwitchToolTip => CanToggleChaos ? null : Loc["msgMinOneType"];

	/// <summary>
	/// A type that is switched off shows only the "off" text; its values are then hidden from the
	/// headline.
	/// </summary>
	private string TypeSummary(bool on, string summary) => on ? summary : Loc["summaryOff"];

	/// <summary>
	/// Gets or sets a value indicating whether the photo collage is cropped to
	/// best fit the image.
	/// </summary>
	public bool SmartCrop
	{
		get => smartCrop;
		set => SetProperty(ref smartCrop, value);
	}

	/// <summary>
	/// Gets or sets a value indicating whether the existence of a new version is
	/// queried at startup and on activation of the application.
	/// </summary>
	public bool CheckUpdates
	{
		get => checkUpdates;
		set => SetProperty(ref checkUpdates, value);
	}

	/// <summary>
	/// Gets the text of the version field in the Software block, for example
	/// “Installed version V3.00.0  –  last checked today 09:41”:
	/// the running version next to the point in time of the last check; without
	/// a completed check a "never checked" text is shown.
	/// </summary>
	public string UpdateStatusText
	{
		get
		{
			var lastCheck = ProgramConfig?.LastUpdateCheck;
			// A check made today shows only the short time ("t"); older checks show the short date
			// ("d"). Both are formatted in the UI culture.
			var when = lastCheck is { } checkedAt
				? checkedAt.ToString(checkedAt.Date == DateTime.Today ? "t" : "d", UiCulture.Current)
				: Loc["labelNeverChecked"];
			return string.Format(Loc["labelInstalledVersion"],
				"V" + MosaicDefines.GetActualAssemblyVersion(), when);
		}
	}

	/// <summary>
	/// Displays whether an expert-requested check is running;
	/// disables the check button.
	/// </summary>
	public bool IsCheckingUpdates
	{
		get => isCheckingUpdates;
		set => SetProperty(ref isCheckingUpdates, value);
	}

	/// <summary>
	/// The result of the last expert-requested update check: that the application
	/// is up to date or that a newer version is available. Empty
	/// after a language change and while no check has been requested.
	/// </summary>
	public string? UpdateResultText
	{
		get => updateResultText;
		set => SetProperty(ref updateResultText, value);
	}

	/// <summary>
	/// Displays whether the last expert-requested check found a newer version.
	/// </summary>
	public bool IsUpdateAvailable
	{
		get => isUpdateAvailable;
		set => SetProperty(ref isUpdateAvailable, value);
	}

	/// <summary>
	/// The caption of the update button: "Download" without the Velopack client.
	/// </summary>
	public string InstallUpdateText =>
		AppUpdater.IsVelopackInstalled ? Loc["btnUpdateNow"] : Loc["btnOpenDownload"];

	/// <summary>
	/// Starts an immediate, user-requested check for an update, a
	/// button in the update block of the software section.
	/// </summary>
	public ICommand CheckUpdatesNowCommand => new RelayCommand(CheckUpdatesNow);

	/// <summary>
	/// Gets a value indicating whether this build is a development build; controls
	/// the visibility of the error simulation buttons.
	/// </summary>
	public bool IsDevStage => DesktopApi.IsDevStage;

	/// <summary>
	/// Calls the global error handler as if an unhandled exception had occurred on
	/// the UI thread: lets the user check visually that the
	/// handler and the error dialog work on this computer.
	/// </summary>
	public ICommand TriggerUiErrorCommand => new RelayCommand(() =>
		Dispatcher.UIThread.Post(() => throw new InvalidOperationException(
			"Testfehler aus den Einstellungen (UI-Thread)")));

	/// <summary>
	/// Lets a non-UI thread throw an exception that the global handler does not
	/// catch: the process terminates abruptly. The application
	/// will close afterwards.
	/// </summary>
	public ICommand TriggerCrashCommand => new RelayCommand(() =>
		new Thread(() => throw new InvalidOperationException(
			"Testabsturz aus den Einstellungen (Hintergrund-Thread)")).Start());

	/// <summary>
	/// Updates to the version carried on this computer by the updater (Velopack
	/// builds) or opens the download page.
	/// </summary>
	public ICommand InstallUpdateCommand => new RelayCommand(() =>
	{
		// Installing needs a result from a user-requested check on this page; otherwise the
		// command does nothing.
		if (updateResult is not null && ProgramConfig is not null)
		{
			AppUpdater.Install(updateResult, ProgramConfig);
		}
	});

	/// <summary>
	/// Performs the check and reports its result below the button.
	/// </summary>
	private async void CheckUpdatesNow()
	{
		// This guard prevents a second check while one is running, since the command stays
		// callable even while the button is disabled.
		if (ProgramConfig is null || IsCheckingUpdates)
		{
			return;
		}

		IsCheckingUpdates = true;
		// The previous result is cleared first, so a failed check never leaves an old "update
		// available" state visible.
		UpdateResultText = null;
		IsUpdateAvailable = false;
		try
		{
			updateResult = await AppUpdater.CheckAsync(ProgramConfig);
			IsUpdateAvailable = updateResult.AvailableVersion is not null;
			UpdateResultText = IsUpdateAvailable
				? string.Format(Loc["msgUpdateAvailable"], updateResult.AvailableVersion)
				: Loc["msgUpToDate"];
		}
		catch (Exception)
		{
			UpdateResultText = Loc["msgCheckFailed"];
		}
		finally
		{
			IsCheckingUpdates = false;
		}
	}

	private UpdateCheckResult? updateResult;

	private bool isCheckingUpdates;

	private string? updateResultText;

	private bool isUpdateAvailable;

	/// <summary>
	/// The resources of the license block of the configuration page.
	/// </summary>
	public LocalizationProvider LicenseLoc { get; } = new("Avalonia.License");

	/// <summary>
	/// Gets whether the Professional tier is unlocked.
	/// </summary>
	public bool IsProfessional => LicenseManager.IsProfessional;

	/// <summary>
	/// Gets whether the Standard tier is active.
	/// </summary>
	public bool IsStandard => !IsProfessional;

	/// <summary>
	/// Gets the caption of the license block: "Standard" or "Professional".
	/// </summary>
	public string EditionText => IsProfessional ? "Professional" : "Standard";

	/// <summary>
	/// Gets the owner line shown below the caption: "Standard edition" or
	/// "Licensed to …".
	/// </summary>
	public string LicenseDetail
	{
		get
		{
			var info = LicenseManager.Current;
			// Without a current license record the Standard text is shown even if the tier is
			// reported as Professional.
			return info is null || !IsProfessional
				? LicenseLoc["labelStandard"]
				: string.Format(LicenseLoc["labelLicensedTo"], info.Name, info.Email);
		}
	}

	/// <summary>
	/// Imports an activation file from disc; verifying its
	/// signature happens in <see cref="LicenseManager"/>.
	/// </summary>
	public ICommand ImportLicenseCommand => new RelayCommand(async () =>
	{
		if (HostWindow is not null)
		{
			await LicenseImport.ImportAsync(HostWindow);
		}
	});

	/// <summary>
	/// Shows the dialog describing the unlocking of the Professional tier before
	/// the shop is opened.
	/// </summary>
	public Func<Task<bool>>? ProPurchaseDialogProvider { get; set; }

	public ICommand BuyLicenseCommand => new RelayCommand(async () =>
	{
		// The shop opens when no dialog is provided or when the dialog returns false.
		if (ProPurchaseDialogProvider is null || !await ProPurchaseDialogProvider())
		{
			await LicenseImport.BuyInShopAsync(ProgramConfig);
		}
	});

	/// <summary>
	/// Refreshes the license block after a changed license.
	/// </summary>
	private void OnLicenseChanged()
	{
		OnPropertyChanged(nameof(IsProfessional));
		OnPropertyChanged(nameof(IsStandard));
		OnPropertyChanged(nameof(EditionText));
		OnPropertyChanged(nameof(LicenseDetail));
	}

	private bool isDirty;

	/// <summary>
	/// Gets a value indicating whether the form deviates from the saved
	/// configuration; drives the visibility of the save and cancel buttons.
	/// </summary>
	public bool IsDirty
	{
		get => isDirty;
		private set => SetProperty(ref isDirty, value);
	}

	/// <summary>
	/// Gets the save command, bound to the Save button.
	/// </summary>
	public ICommand SaveCommand => new RelayCommand(() =>
	{
		if (ConfigIsValid())
		{
			SaveConfig();
		}
	});

	/// <summary>
	/// Gets the discard command, bound to the abort button.
	/// </summary>
	public ICommand DiscardCommand => new RelayCommand(LoadConfiguration);

	/// <summary>
	/// Gets the reset command, bound to the Reset-all button:
	/// after confirmation all settings are set back to their defaults.
	/// </summary>
	public ICommand ResetAllCommand => new RelayCommand(() =>
	{
		if (DependencyResolver.Instance.Resolve<IMessageBox>().Show(
				Loc["msgResetAllConfirm"], Loc["msgResetAllCaption"],
				IndependentMessageBoxButtons.YesNo,
				IndependentMessageBoxIcon.Question) == IndependentDialogResult.Yes)
		{
			// The defaults only fill the form; nothing is written until Save. Values not edited
			// here still come from the shared instance when Config is read.
			Config = new ProgramConfig();
		}
	});

	/// <summary>
	/// Raises the change and, for settings, updates the dependent summaries and
	/// the dirty flag.
	/// </summary>
	protected override void OnPropertyChanged(PropertyChangedEventArgs e)
	{
		base.OnPropertyChanged(e);
		// Every property outside the view state counts as a setting and recomputes the summaries
		// and the dirty flag. Summary, CanToggle and SwitchToolTip names are left out because
		// OnSettingChanged raises them itself; without this filter each of those notifications
		// would start the loop again. IsDirty is listed in ViewStateProperties for the same
		// reason.
		if (e.PropertyName is not null
			&& !ViewStateProperties.Contains(e.PropertyName)
			&& !e.PropertyName.EndsWith("Summary", StringComparison.Ordinal)
			&& !e.PropertyName.StartsWith("CanToggle", StringComparison.Ordinal)
			&& !e.PropertyName.EndsWith("SwitchToolTip", StringComparison.Ordinal))
		{
			OnSettingChanged();
		}
	}

	private void OnValuesChanged()
	{
		OnSettingChanged();
	}

	/// <summary>
	/// Notifies all computed properties that depend on the form state; the
	/// dirty flag is recalculated against the saved configuration.
	/// </summary>
	private void OnSettingChanged()
	{
		foreach (var name in new[]
		{
			nameof(ClassicSummary), nameof(ParquetSummary), nameof(DetailSummary),
			nameof(ChaosSummary), nameof(CollageSummary),
			nameof(CanToggleClassic), nameof(CanToggleParquet),
			nameof(CanToggleDetail), nameof(CanToggleChaos),
			nameof(ClassicSwitchToolTip), nameof(ParquetSwitchToolTip),
			nameof(DetailSwitchToolTip), nameof(ChaosSwitchToolTip),
		})
		{
			OnPropertyChanged(new PropertyChangedEventArgs(name));
		}
		// The getter of Config builds a fresh ProgramConfig on each call, so this comparison
		// depends on ProgramConfig.Equals comparing values. The flag stays false until a snapshot
		// exists, so changes made before the first load never show the save and cancel buttons.
		IsDirty = savedConfig is not null
			&& (!Config.Equals(savedConfig) || SelectedLanguage?.Id != savedLanguage);
	}

	/// <summary>
	/// After a language switch the translated information blocks and the
	/// country labels are refreshed.
	/// </summary>
	private void OnLanguageChanged()
	{
		OnLicenseChanged();
		OnPropertyChanged(nameof(UpdateStatusText));
		OnPropertyChanged(nameof(InstallUpdateText));
		// The result text is in the old language, so it is cleared instead of translated.
		UpdateResultText = null; // reset on a changed language
		IsUpdateAvailable = false;
		// Without a shared configuration there is no request context, so the countries are not
		// reloaded.
		if (ProgramConfig is not null)
		{
			LoadCountriesAsync(); // the country labels follow the chosen language
		}
		OnSettingChanged();
	}

	/// <summary>
	/// Gets or sets the working configuration of the form. The getter creates a
	/// configuration whose values are the form's; the setter copies all values
	/// into the form without touching the shared configuration instance.
	/// </summary>
	public ProgramConfig Config
	{
		get
		{
			var config = new ProgramConfig();
			// Values not edited on this page are taken from the shared instance, so saving through
			// CopyTo keeps them. Without a shared instance they keep the defaults of a new
			// ProgramConfig.
			if (ProgramConfig is not null)
			{
				// paths and all not-yet-switchable creation behaviour are maintained outside of the form
				config.InputPath = ProgramConfig.InputPath;
				config.OutputPath = ProgramConfig.OutputPath;
				config.SearchPath = ProgramConfig.SearchPath;
				config.CropInputBitmap = ProgramConfig.CropInputBitmap;
				config.PrintSize = ProgramConfig.PrintSize;
				config.CollageMosaic.Landscape = ProgramConfig.CollageMosaic.Landscape;
				config.ChaosMosaic.TileAngleVariation = ProgramConfig.ChaosMosaic.TileAngleVariation;
				config.ChaosMosaic.SetBackgroundColor = ProgramConfig.ChaosMosaic.SetBackgroundColor;
				config.CollageMosaic.TileAngleVariation = ProgramConfig.CollageMosaic.TileAngleVariation;
				config.CollageMosaic.SetBackgroundColor = ProgramConfig.CollageMosaic.SetBackgroundColor;
				// Whether the collage is created is not edited on this page, which is why
				// CollageMosaic has no DoCreate switch here.
				config.CollageMosaic.DoCreate = ProgramConfig.CollageMosaic.DoCreate;
			}
			config.ClassicMosaic.DoCreate = ClassicDoCreate;
			// Only Min is stored for single-value chips; Max is ignored here.
			config.ClassicMosaic.TileSizes = ToDoubleArray(ClassicTileSizes);
			config.ParquetMosaic.DoCreate = ParquetDoCreate;
			config.ParquetMosaic.TileSizes = ToDoubleArray(ParquetTileSizes);
			config.DetailMosaic.DoCreate = DetailDoCreate;
			config.DetailMosaic.Noises = ToDoubleArray(DetailNoises);
			config.DetailMosaic.StartSize = (double)DetailStartSize;
			// The cast truncates the decimal. For example, 2.7 steps become 2.
			config.DetailMosaic.MaxRefiningSteps = (int)DetailMaxRefiningSteps;
			config.ChaosMosaic.DoCreate = ChaosDoCreate;
			// Range chips keep both ends, for example 1–3 cm becomes MinMaxD(1, 3).
			config.ChaosMosaic.TileSizes = ToMinMaxArray(ChaosTileSizes);
			config.ChaosMosaic.AddFrame = ChaosAddFrame;
			config.ChaosMosaic.AddShadow = ChaosAddShadow;
			config.ChaosMosaic.FrameColor = ToSKColor(ChaosFrameColor);
			config.ChaosMosaic.FrameWidthMm = (double)ChaosFrameWidthMm;
			config.ChaosMosaic.ShadowWidthMm = (double)ChaosShadowWidthMm;
			config.ChaosMosaic.RenderCutOffTiles = !ChaosIgnoreCroppedTiles;
			config.ChaosMosaic.BackgroundColor = ToSKColor(ChaosBackgroundColor);
			config.CollageMosaic.TileSizes = ToMinMaxArray(CollageTileSizes);
			config.CollageMosaic.AddFrame = CollageAddFrame;
			config.CollageMosaic.AddShadow = CollageAddShadow;
			config.CollageMosaic.FrameColor = ToSKColor(CollageFrameColor);
			config.CollageMosaic.FrameWidthMm = (double)CollageFrameWidthMm;
			config.CollageMosaic.ShadowWidthMm = (double)CollageShadowWidthMm;
			config.CollageMosaic.RenderCutOffTiles = !CollageIgnoreCroppedTiles;
			config.CollageMosaic.BackgroundColor = ToSKColor(CollageBackgroundColor);
			config.BlendValues = ToDoubleArray(BlendValues);
			config.CheckForUpdates = CheckUpdates;
			config.SmartCrop = SmartCrop;
			// While no country is selected, for example before the list has loaded, the value from
			// the loaded configuration is kept, so saving does not clear it.
			config.DesktopCountry = SelectedCountry?.Code ?? desktopCountry;
			return config;
		}
		set
		{
			ClassicDoCreate = value.ClassicMosaic.DoCreate;
			SetValues(ClassicTileSizes, value.ClassicMosaic.TileSizes.Items.Select(v => new ChipValue(v)));
			ParquetDoCreate = value.ParquetMosaic.DoCreate;
			SetValues(ParquetTileSizes, value.ParquetMosaic.TileSizes.Items.Select(v => new ChipValue(v)));
			DetailDoCreate = value.DetailMosaic.DoCreate;
			SetValues(DetailNoises, value.DetailMosaic.Noises.Items.Select(v => new ChipValue(v)));
			DetailStartSize = (decimal)value.DetailMosaic.StartSize;
			DetailMaxRefiningSteps = value.DetailMosaic.MaxRefiningSteps;
			ChaosDoCreate = value.ChaosMosaic.DoCreate;
			SetValues(ChaosTileSizes, value.ChaosMosaic.TileSizes.Items.Select(v => new ChipValue(v.Min, v.Max)));
			ChaosAddFrame = value.ChaosMosaic.AddFrame;
			ChaosAddShadow = value.ChaosMosaic.AddShadow;
			ChaosFrameColor = ToAvaColor(value.ChaosMosaic.FrameColor);
			ChaosFrameWidthMm = (decimal)value.ChaosMosaic.FrameWidthMm;
			ChaosShadowWidthMm = (decimal)value.ChaosMosaic.ShadowWidthMm;
			ChaosIgnoreCroppedTiles = !value.ChaosMosaic.RenderCutOffTiles;
			ChaosBackgroundColor = ToAvaColor(value.ChaosMosaic.BackgroundColor);
			SetValues(CollageTileSizes, value.CollageMosaic.TileSizes.Items.Select(v => new ChipValue(v.Min, v.Max)));
			CollageAddFrame = value.CollageMosaic.AddFrame;
			CollageAddShadow = value.CollageMosaic.AddShadow;
			CollageFrameColor = ToAvaColor(value.CollageMosaic.FrameColor);
			CollageFrameWidthMm = (decimal)value.CollageMosaic.FrameWidthMm;
			CollageShadowWidthMm = (decimal)value.CollageMosaic.ShadowWidthMm;
			CollageIgnoreCroppedTiles = !value.CollageMosaic.RenderCutOffTiles;
			CollageBackgroundColor = ToAvaColor(value.CollageMosaic.BackgroundColor);
			SetValues(BlendValues, value.BlendValues.Items.Select(v => new ChipValue(v)));
			CheckUpdates = value.CheckForUpdates;
			SmartCrop = value.SmartCrop;
			desktopCountry = value.DesktopCountry;
			// If the stored code is not in the current list yet, the previous selection stays. The
			// stored code is still kept in desktopCountry.
			SelectedCountry = Countries.FirstOrDefault(c => c.Code == value.DesktopCountry)
				?? SelectedCountry;
			// The language combo always shows the active language, not a stored setting. An
			// unsaved language choice is therefore replaced whenever Config is set.
			SelectedLanguage = Languages.FirstOrDefault(
				l => l.Id == LocalizationService.Instance.ActiveLanguage);
			OnSettingChanged();
		}
	}

	/// <summary>
	/// Validates the form content. Every tile size is valid by
	/// construction of <see cref="ChipValue"/>.
	/// </summary>
	/// <returns>True if the content of the form is valid.</returns>
	public bool ConfigIsValid()
	{
		return true;
	}

	/// <summary>
	/// The desktop country of the loaded configuration; used while no country
	/// is selected in the list.
	/// </summary>
	private string desktopCountry = string.Empty;

	/// <summary>
	/// Saves the configuration: the form's values are copied to the shared
	/// configuration instance (others keep their reference), the language is
	/// switched and the settings file is written.
	/// </summary>
	public void SaveConfig()
	{
		// The language is switched before the configuration is copied. ActiveLanguageChanged then
		// runs OnLanguageChanged, which reloads the country labels and recomputes the dirty flag
		// against the old snapshot.
		if (!string.IsNullOrEmpty(SelectedLanguage?.Id))
		{
			LocalizationService.Instance.ActiveLanguage = SelectedLanguage.Id;
		}
		if (ProgramConfig is null)
		{
			// A new instance is created only when none was injected; from then on the page works
			// with it.
			ProgramConfig = new ProgramConfig(); // not injected, then rely on the new instance
		}
		// This is read before CopyTo overwrites it; afterwards it would always equal the new
		// value, and the country change would never be raised.
		var previousCountry = ProgramConfig.DesktopCountry;
		Config.CopyTo(ProgramConfig);
		ProgramConfig.Save();
		// The snapshot is taken after the copy and the write, so IsDirty falls back to false for
		// the values now stored.
		TakeSnapshot();
		if (previousCountry != ProgramConfig.DesktopCountry)
		{
			// Raised only when the country actually changed, so that saving other settings does
			// not repeat the country request.
			DesktopApi.RaiseCountryChanged(); // a running country request repeats
		}
	}

	/// <summary>
	/// Loads the shared configuration into the form, discarding all changes.
	/// </summary>
	public void LoadConfiguration()
	{
		if (ProgramConfig is not null)
		{
			// Each property setter in Config raises its own change and recomputes IsDirty against
			// the previous snapshot. The flag is only correct again once TakeSnapshot has run.
			Config = ProgramConfig;
			TakeSnapshot();
		}
	}

	/// <summary>
	/// Records the current form state as the saved configuration.
	/// </summary>
	private void TakeSnapshot()
	{
		// The snapshot is a separate instance, so later edits in the form cannot change it.
		savedConfig = Config;
		savedLanguage = SelectedLanguage?.Id;
		OnSettingChanged();
	}

	/// <summary>
	/// Replaces the content of a chip source.
	/// </summary>
	private static void SetValues(ObservableCollection<ChipValue> target,
		IEnumerable<ChipValue> values)
	{
		// Clearing first fires CollectionChanged, so OnSettingChanged runs once per removal and
		// once per added chip. Duplicates are dropped and the rest sorted by Min, then Max. For
		// example, stored sizes 2, 1, 2 give the chips 1 and 2.
		target.Clear();
		// configurations written before the automatic cleaning
		// must not produce doubled chips
		foreach (var value in values.Distinct().OrderBy(v => v.Min).ThenBy(v => v.Max))
		{
			target.Add(value);
		}
	}

	private static DoubleArray ToDoubleArray(IEnumerable<ChipValue> values)
		=> new(values.Select(v => v.Min).ToArray());

	private static MinMaxDArray ToMinMaxArray(IEnumerable<ChipValue> values)
		=> new(values.Select(v => new MinMaxD(v.Min, v.Max)).ToArray());

	/// <summary>
	/// SKColor takes the channels as red, green, blue, alpha, while Avalonia's FromArgb takes alpha
	/// first; the two conversions mirror each other.
	/// </summary>
	private static SKColor ToSKColor(Color c) => new(c.R, c.G, c.B, c.A);

	private static Color ToAvaColor(SKColor c) => Color.FromArgb(c.Alpha, c.Red, c.Green, c.Blue);
}
