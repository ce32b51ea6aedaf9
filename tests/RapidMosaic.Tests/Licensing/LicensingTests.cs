/*
 * Checks that licence files and result unlocks are refused with the right reason and leave nothing
 * on disk, using only signatures that cannot verify. The app data folder is redirected to a fresh
 * temporary folder and the language is set to German, so refusal texts are compared with the
 * German strings.
 */
using RapidMosaic.Tests.App;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.Licensing;
using lorrira.Utils.Localization;

namespace RapidMosaic.Tests.Licensing;

/// <summary>
/// No private key exists here, so only refusals can be tested.
/// </summary>
[Collection("Global")]
public class LicensingTests : IDisposable
{
	private readonly string folder = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));

	public LicensingTests()
	{
		Directory.CreateDirectory(folder);
		// Both settings are shared static state and are undone in Dispose. The Global collection
		// keeps xUnit from running other classes in it at the same time.
		MosaicDefines.AppDataFolderOverride = folder;
		HeadlessApp.OnUiThread(() => LocalizationService.Instance.ActiveLanguage = "de");
	}

	public void Dispose()
	{
		HeadlessApp.OnUiThread(() => LocalizationService.Instance.ActiveLanguage = "en");
		MosaicDefines.AppDataFolderOverride = null;
		Directory.Delete(folder, true);
	}

	private static string German(string key) => LocalizationService.Instance.GetStringForLanguage("Licensing", key, "de")!;

	private string Write(string name, string content)
	{
		string file = Path.Combine(folder, name);
		File.WriteAllText(file, content);
		return file;
	}

	[Fact]
	public void LicenseManager_Import_RefusesBadSignatureMalformedAndMissingFiles()
	{
		// It is well formed with every element present, but its signature does not verify, so the
		// refusal is the not-valid one.
		string forged = Write("forged.lic", "<License><Name>A</Name><Email>a@example.org</Email><UnlockedFeatures>3</UnlockedFeatures>"
			+ "<Signature>" + Convert.ToBase64String(new byte[128]) + "</Signature></License>");
		// The unclosed XML fails to parse, so the message starts with the exception template
		// followed by the details.
		string malformed = Write("malformed.lic", "<License><Name>A</Name>");
		string missing = Path.Combine(folder, "missing.lic");

		Assert.False(LicenseManager.Import(forged, out string forgedMessage));
		Assert.Equal(German("errorLicenseNotValid"), forgedMessage);

		Assert.False(LicenseManager.Import(malformed, out string malformedMessage));
		Assert.StartsWith(German("errorLicenseException"), malformedMessage);

		Assert.False(LicenseManager.Import(missing, out string missingMessage));
		Assert.Equal(string.Format(German("errorLicenseNotExist"), missing), missingMessage);

		// None of the three refusals may write the licence file.
		Assert.False(File.Exists(LicenseManager.LicenseFileName));
		Assert.Null(LicenseManager.Load(forged, out _));
	}

	[Fact]
	public void ResultUnlockManager_RefusesIdsThatAreNot64Hex_AndUnsignedUnlocks()
	{
		string Unlock(string id) => "<ResultUnlock><ResultId>" + id + "</ResultId><Email>a@example.org</Email><Date>2030-01-01</Date>"
			+ "<Signature>" + Convert.ToBase64String(new byte[70]) + "</Signature></ResultUnlock>";
		// This id is 64 hex characters, so only its made-up signature keeps it from being
		// accepted.
		string validId = new string('a', 64);

		// Dots and slashes make this id fail the 64-hex rule.
		Assert.Null(ResultUnlockManager.Import(Unlock("../../license")));
		Assert.Null(ResultUnlockManager.Import(Unlock(validId)));

		Assert.False(ResultUnlockManager.IsUnlocked("../../license"));
		Assert.False(ResultUnlockManager.IsUnlocked(validId));
		// Neither refusal may create the unlocks folder.
		Assert.False(Directory.Exists(Path.Combine(folder, "unlocks")));
	}
}
