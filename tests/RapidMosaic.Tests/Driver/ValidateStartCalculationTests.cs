/*
 * Checks that TabManager.ValidateStartCalculation returns false and shows exactly one message for
 * each bad input: no motif, a motif that does not exist, no search folder, a folder that does not
 * exist, and an existing output file the user declines to replace. Each case starts from valid
 * inputs (a written motif, the temp root as folder, an absent output) and breaks one of them. The
 * expected text is looked up by key through LocalizationService, with the tab manager as context.
 */
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.DependencyInjection;
using lorrira.Utils.Localization;
using lorrira.Utils.UI;

namespace RapidMosaic.Tests.Driver;

[Collection("Global")]
public class ValidateStartCalculationTests : IDisposable
{
	private readonly string root = Directory.CreateTempSubdirectory("rm-validate-").FullName;
	/// <summary>
	/// Answering No declines the prompt about an existing output file.
	/// </summary>
	private readonly RecordingMessageBox messageBox = new() { Answer = IndependentDialogResult.No };
	private readonly TabManager tabManager = new();

	public ValidateStartCalculationTests()
	{
		// Registers the recording box as the application-wide IMessageBox, so the manager's
		// message lands in messageBox.Shown.
		DependencyResolver.Instance.RegisterObject(typeof(IMessageBox), messageBox, InstanceScope.SingleInstancePerApplication);
	}

	public void Dispose() => Directory.Delete(root, true);

	public static TheoryData<string> Cases => new() { "noMotif", "missingMotif", "noFolder", "missingFolder", "outputExistsNo" };

	[Theory]
	[MemberData(nameof(Cases))]
	public void RefusesWithItsMessage(string name)
	{
		string motif = Path.Combine(root, "motif.jpg");
		File.WriteAllText(motif, "motif");
		string output = Path.Combine(root, "out.rap");
		string missing = Path.Combine(root, "missing");
		List<string> folders = new() { root };
		string expected;
		switch (name)
		{
			case "noMotif":
				motif = string.Empty;
				expected = Text("msgInputPictureNotGiven");
				break;
			case "missingMotif":
				// This path lies under the existing root but was never written.
				motif = missing + ".jpg";
				expected = Text("msgInputPictureNotExists", motif);
				break;
			case "noFolder":
				folders.Clear();
				expected = Text("msgSearchPathNotGiven");
				break;
			case "missingFolder":
				// The valid root stays in the list, so only the second folder is missing.
				folders.Add(missing);
				expected = Text("msgSearchPathNotExists", missing);
				break;
			default:
				File.WriteAllText(output, "old project");
				expected = Text("msgOutputFileNotExistsDelete", output);
				break;
		}

		Assert.False(tabManager.ValidateStartCalculation(motif, false, folders, output));

		var shown = Assert.Single(messageBox.Shown);
		// Makes sure the lookup produced a text, so the equality below cannot pass on two empty
		// strings.
		Assert.NotEqual(string.Empty, expected);
		Assert.Equal(expected, shown.Text);
		if (name == "outputExistsNo")
			Assert.True(File.Exists(output), "An output file answered No must stay.");
	}

	private string Text(string key, params object[] args) => LocalizationService.Instance.GetString(tabManager, key, args);
}
