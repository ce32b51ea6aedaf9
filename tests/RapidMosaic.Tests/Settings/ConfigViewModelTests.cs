/*
 * Tests the settings page view model over a ProgramConfig loaded from a settings file in a fresh
 * temporary app data folder. IsDirty follows the values rather than the edits, and saving writes
 * what a fresh load reads back and switches the language. The metric entry is listed only once,
 * and the last mosaic type switched on stays on. Resetting asks first and fills in defaults
 * without saving. Each test starts in English with the desktop API turned off, and Dispose puts
 * both back.
 */
using Avalonia.Media;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.UI.AvaloniaApp.Controls;
using lorrira.Mosaic.UI.AvaloniaApp.Backend;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.DependencyInjection;
using lorrira.Utils.Localization;
using lorrira.Utils.UI;
using RapidMosaic.Tests.App;
using SkiaSharp;

namespace RapidMosaic.Tests.Settings;

/// <summary>
/// The settings page as the tab manager joins it: the shared configuration loaded from the
/// settings file, handed to the page, then the page activated.
/// </summary>
[Collection("Global")]
public class ConfigViewModelTests : IDisposable
{
	private readonly string folder = Directory.CreateTempSubdirectory("settings-").FullName;

	public ConfigViewModelTests()
	{
		MosaicDefines.AppDataFolderOverride = folder;
		HeadlessApp.OnUiThread(() => LocalizationService.Instance.ActiveLanguage = "en");
		DesktopApi.IsEnabled = false;
	}

	public void Dispose()
	{
		HeadlessApp.OnUiThread(() => LocalizationService.Instance.ActiveLanguage = "en");
		MosaicDefines.AppDataFolderOverride = null;
		DesktopApi.IsEnabled = true;
		Directory.Delete(folder, true);
	}

	private static ConfigViewModel OpenPage(ProgramConfig config)
	{
		// ProgramConfig must be set before OnActivate; a page opened this way reports no changes
		// until something is edited.
		var page = new ConfigViewModel { ProgramConfig = config };
		page.OnActivate(page, EventArgs.Empty);
		return page;
	}

	[Fact]
	public void IsDirty_FollowsTheValues_AndFallsBackWhenTheyAreSetBack()
	{
		var page = OpenPage(ProgramConfig.Load());
		Assert.False(page.IsDirty);

		page.ClassicTileSizes.Add(new ChipValue(7));
		Assert.True(page.IsDirty);
		// ChipValue compares by value, so a new ChipValue(7) removes the one added, and being back
		// at the loaded values makes the page clean again.
		page.ClassicTileSizes.Remove(new ChipValue(7));
		Assert.False(page.IsDirty);

		decimal width = page.ChaosFrameWidthMm;
		page.ChaosFrameWidthMm = width + 1;
		Assert.True(page.IsDirty);
		page.ChaosFrameWidthMm = width;
		Assert.False(page.IsDirty);

		// Choosing another language counts as a change too.
		page.SelectedLanguage = page.Languages.Single(l => l.Id == "de");
		Assert.True(page.IsDirty);
	}

	[Fact]
	public void Save_WritesWhatLoadReadsBack_ChaosAndCollageIncluded_AndSwitchesTheLanguage()
	{
		var shared = ProgramConfig.Load();
		// Not edited on the page; saving must keep it.
		shared.ChaosMosaic.TileAngleVariation = 5;
		var page = OpenPage(shared);
		string englishHeading = page.Loc["headingSettings"];

		page.BlendValues.Clear();
		page.BlendValues.Add(new ChipValue(40));
		page.ClassicTileSizes.Add(new ChipValue(12.5));
		page.ParquetDoCreate = false;
		page.DetailStartSize = 4.5m;
		page.ChaosDoCreate = true;
		// A chip with two numbers is a range and is saved as MinMaxD(6, 9).
		page.ChaosTileSizes.Add(new ChipValue(6, 9));
		page.ChaosFrameColor = Color.FromRgb(10, 20, 30);
		// This flag is the inverse of RenderCutOffTiles, which is asserted false below.
		page.ChaosIgnoreCroppedTiles = true;
		page.CollageShadowWidthMm = 3.5m;
		page.CollageBackgroundColor = Color.FromRgb(200, 100, 0);
		page.SmartCrop = false;
		page.SelectedLanguage = page.Languages.Single(l => l.Id == "de");

		// Saving switches the active language, so it runs on the UI thread like the other language
		// changes in these tests.
		HeadlessApp.OnUiThread(() => page.SaveCommand.Execute(null));

		Assert.False(page.IsDirty);
		Assert.Equal("de", LocalizationService.Instance.ActiveLanguage);
		// The page's texts follow the new language.
		Assert.NotEqual(englishHeading, page.Loc["headingSettings"]);

		var loaded = ProgramConfig.Load();
		Assert.Equal(new[] { 40.0 }, loaded.BlendValues.Items);
		Assert.Contains(12.5, loaded.ClassicMosaic.TileSizes.Items);
		Assert.False(loaded.ParquetMosaic.DoCreate);
		// Decimal page values arrive as doubles, so 4.5m becomes 4.5, and the colours become
		// SKColor values with the same channels.
		Assert.Equal(4.5, loaded.DetailMosaic.StartSize);
		Assert.True(loaded.ChaosMosaic.DoCreate);
		Assert.Contains(new MinMaxD(6, 9), loaded.ChaosMosaic.TileSizes.Items);
		Assert.Equal(new SKColor(10, 20, 30), loaded.ChaosMosaic.FrameColor);
		Assert.False(loaded.ChaosMosaic.RenderCutOffTiles);
		// Kept at 5 although the page never showed this value.
		Assert.Equal(5, loaded.ChaosMosaic.TileAngleVariation);
		Assert.Equal(3.5, loaded.CollageMosaic.ShadowWidthMm);
		Assert.Equal(new SKColor(200, 100, 0), loaded.CollageMosaic.BackgroundColor);
		Assert.False(loaded.SmartCrop);
		// A page opened on the reloaded config has nothing to save.
		Assert.False(OpenPage(loaded).IsDirty);
	}

	[Fact]
	public void SavedMetricSetting_IsListedOnce_AsTheMetricEntry_AndNotSentAsACountry()
	{
		var config = ProgramConfig.Load();
		// "cm" is held in the country setting but stands for the metric choice, not a country
		// code.
		config.DesktopCountry = "cm";
		var page = OpenPage(config);

		var metric = Assert.Single(page.Countries, c => c.Code == "cm");
		Assert.Equal(page.Loc["countryOtherMetric"], metric.Label);
		Assert.Same(metric, page.SelectedCountry);
		// LinkUrl sends no country for the metric entry.
		Assert.DoesNotContain("country=", DesktopApi.LinkUrl("shop", config));
	}

	[Fact]
	public void TheLastTypeSwitchedOn_CannotBeSwitchedOff()
	{
		var page = OpenPage(ProgramConfig.Load());
		page.ClassicDoCreate = true;
		page.ParquetDoCreate = true;
		page.DetailDoCreate = false;
		page.ChaosDoCreate = false;
		Assert.True(page.CanToggleClassic);
		Assert.Null(page.ClassicSwitchToolTip);

		// This leaves classic as the only type switched on.
		page.ParquetDoCreate = false;

		// Switching classic off would leave no type on, so its toggle is locked and the tool tip
		// says why.
		Assert.False(page.CanToggleClassic);
		Assert.Equal(page.Loc["msgMinOneType"], page.ClassicSwitchToolTip);
		// The others may still be switched on.
		Assert.True(page.CanToggleParquet);
		Assert.True(page.CanToggleChaos);
	}

	[Fact]
	public void ResetAll_AnsweredNo_ChangesNothing_AnsweredYes_FillsTheDefaultsUnsaved()
	{
		IMessageBox? appMessageBox = null;
		try
		{
			// Resolve throws InvalidOperationException when no box is registered, and then there
			// is nothing to restore.
			appMessageBox = DependencyResolver.Instance.Resolve<IMessageBox>();
		}
		catch (InvalidOperationException)
		{
		}
		var answers = new AnsweringMessageBox();
		// It is registered for the whole application, so the reset's question reaches it.
		DependencyResolver.Instance.RegisterObject(typeof(IMessageBox), answers, InstanceScope.SingleInstancePerApplication);
		try
		{
			ResetAll(answers);
		}
		finally
		{
			if (appMessageBox is not null)
			{
				DependencyResolver.Instance.RegisterObject(typeof(IMessageBox), appMessageBox, InstanceScope.SingleInstancePerApplication);
			}
		}
	}

	private static void ResetAll(AnsweringMessageBox answers)
	{
		var page = OpenPage(ProgramConfig.Load());
		page.ClassicTileSizes.Add(new ChipValue(12.5));
		page.ChaosShadowWidthMm = 9;

		answers.Answer = IndependentDialogResult.No;
		// Answered No: the question is asked once, and both edits stay, still unsaved.
		page.ResetAllCommand.Execute(null);

		Assert.Equal(1, answers.Asked);
		Assert.Contains(new ChipValue(12.5), page.ClassicTileSizes);
		Assert.Equal(9, page.ChaosShadowWidthMm);
		Assert.True(page.IsDirty);

		answers.Answer = IndependentDialogResult.Yes;
		// Answered Yes: the page's values become those of a new ProgramConfig.
		page.ResetAllCommand.Execute(null);

		Assert.DoesNotContain(new ChipValue(12.5), page.ClassicTileSizes);
		Assert.Equal((decimal)new ProgramConfig().ChaosMosaic.ShadowWidthMm, page.ChaosShadowWidthMm);
		// Reset only fills the page, so the settings file still lacks the 12.5 added above, since
		// nothing was saved.
		Assert.DoesNotContain(12.5, ProgramConfig.Load().ClassicMosaic.TileSizes.Items);
	}

	private sealed class AnsweringMessageBox : IMessageBox
	{
		public IndependentDialogResult Answer { get; set; }

		public int Asked { get; private set; }

		/// <summary>
		/// Every overload passes its defaults down to the four-argument one, which gives the preset
		/// Answer whatever was asked.
		/// </summary>
		public IndependentDialogResult Show(string text) => Show(text, string.Empty);

		public IndependentDialogResult Show(string text, string caption) => Show(text, caption, IndependentMessageBoxButtons.OK);

		public IndependentDialogResult Show(string text, string caption, IndependentMessageBoxButtons buttons) =>
			Show(text, caption, buttons, IndependentMessageBoxIcon.None);

		public IndependentDialogResult Show(string text, string caption, IndependentMessageBoxButtons buttons, IndependentMessageBoxIcon icon)
		{
			// Counted once per call, so a reset that asks once leaves Asked at 1.
			Asked++;
			return Answer;
		}
	}
}
