/*
 * Checks the localization singleton. Switching the active language changes the returned text and
 * raises one event per switch. Lookups fall back to English and return an empty string instead of
 * throwing. Formatting applies only when the arguments fit, and the chosen language is stored per
 * app data folder. Every test puts the language back to English.
 */
using RapidMosaic.Tests.App;
using lorrira.Mosaic.Defines;
using lorrira.Utils.Localization;

namespace RapidMosaic.Tests.Localization;

[Collection("Global")]
public class LocalizationServiceTests
{
	private static readonly LocalizationService Service = LocalizationService.Instance;

	[Fact]
	public void ActiveLanguage_SwitchEnDeEn_ChangesTextAndRaisesEvent()
	{
		HeadlessApp.OnUiThread(() => Service.ActiveLanguage = "en");
		// The handler is attached only after the switch to English above, so that switch is not
		// recorded; only the de and en switches below are.
		var raised = new List<string>();
		EventHandler<LocalizationService.ActiveLanguageChangedEventArgs> handler = (_, e) => raised.Add(e.NewLanguage);
		Service.ActiveLanguageChanged += handler;
		try
		{
			string english = Service.GetString("Licensing", "errorLicenseExpired");
			HeadlessApp.OnUiThread(() => Service.ActiveLanguage = "de");
			string german = Service.GetString("Licensing", "errorLicenseExpired");
			HeadlessApp.OnUiThread(() => Service.ActiveLanguage = "en");

			Assert.NotEqual("", german);
			Assert.NotEqual(english, german);
			Assert.Equal(english, Service.GetString("Licensing", "errorLicenseExpired"));
			Assert.Equal(new[] { "de", "en" }, raised);
		}
		finally
		{
			// The service is a singleton that outlives the test, so the handler must come off even
			// when an assert fails.
			Service.ActiveLanguageChanged -= handler;
		}
	}

	[Fact]
	public void GetString_FallsBackToEnglish_FormatsOnlyWithArgs_NeverThrows()
	{
		HeadlessApp.OnUiThread(() => Service.ActiveLanguage = "de");
		try
		{
			// German "OK" is the English word, so de.json leaves it to the English text.
			Assert.Null(Service.GetStringForLanguage("Avalonia.MessageBox", "btnOK", "de"));
			// GetString falls back to the English text where the German file has none.
			Assert.Equal("OK", Service.GetString("Avalonia.MessageBox", "btnOK"));

			// A missing key or a missing section gives an empty string, not an exception.
			Assert.Equal("", Service.GetString("Licensing", "noSuchKey"));
			Assert.Equal("", Service.GetString("NoSuchSection", "errorLicenseExpired"));

			// Without args the template comes back with its placeholder; ProgressViewModel builds
			// a regex from it.
			Assert.Contains("{0}", Service.GetString("Licensing", "errorLicenseNotExist"));
			Assert.Contains("/x/license.lic", Service.GetString("Licensing", "errorLicenseNotExist", "/x/license.lic"));
			// Two placeholders, one arg: the template comes back unformatted.
			Assert.Equal(Service.GetStringForLanguage("Rapid.TabManager", "msgOutputFileDeleteException", "de"),
				Service.GetString("Rapid.TabManager", "msgOutputFileDeleteException", "/x/out.rap"));
		}
		finally
		{
			HeadlessApp.OnUiThread(() => Service.ActiveLanguage = "en");
		}
	}

	[Fact]
	public void ChosenLanguage_IsKeptInTheAppDataFolder()
	{
		string folder = Path.Combine(Path.GetTempPath(), "loc-" + Guid.NewGuid().ToString("N"));
		string other = folder + "-other";
		Directory.CreateDirectory(folder);
		Directory.CreateDirectory(other);
		MosaicDefines.AppDataFolderOverride = folder;
		try
		{
			HeadlessApp.OnUiThread(() =>
			{
				Service.ActiveLanguage = "en";
				PortableSettingsProvider.SetAppDataFolder(MosaicDefines.AppDataFolder);
				Assert.False(PortableSettingsProvider.FileNameExists);    // first start: the system language may be applied

				Service.ActiveLanguage = "de";
				// Setting a language writes the settings file into the current app data folder.
				Assert.True(PortableSettingsProvider.FileNameExists);

				// Another folder gets another choice; the first folder's file still holds German.
				PortableSettingsProvider.SetAppDataFolder(other);
				Service.ActiveLanguage = "en";
				PortableSettingsProvider.SetAppDataFolder(MosaicDefines.AppDataFolder);
				// Pointing back at the first folder brings back its stored German, so setting the
				// folder also applies the language saved there.
				Assert.Equal("de", Service.ActiveLanguage);
			});
		}
		finally
		{
			HeadlessApp.OnUiThread(() => Service.ActiveLanguage = "en");
			MosaicDefines.AppDataFolderOverride = null;
			Directory.Delete(folder, true);
			Directory.Delete(other, true);
		}
	}
}
