/*
 * Round-trips a ProgramConfig through Save and Load, with the app-data folder pointed at a fresh
 * temporary directory, then checks value equality, colour fields included. The constructor sets
 * the static override before each test, and Dispose clears it and deletes the folder. The Global
 * collection keeps xUnit from running these tests in parallel with others that touch the same
 * static setting.
 */
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.UI.Rapid;
using SkiaSharp;

namespace RapidMosaic.Tests.Driver;

[Collection("Global")]
public class ProgramConfigTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance per test, so each test gets its own folder.
	/// </summary>
	private readonly string root = Directory.CreateTempSubdirectory("rm-config-").FullName;

	public ProgramConfigTests() => MosaicDefines.AppDataFolderOverride = root;

	public void Dispose()
	{
		MosaicDefines.AppDataFolderOverride = null;
		Directory.Delete(root, true);
	}

	[Fact]
	public void SaveAndLoad_GivesAnEqualConfig_ColoursIncluded()
	{
		ProgramConfig config = new ProgramConfig();
		config.BlendValues = new DoubleArray(10, 30);
		config.ClassicMosaic.TileSizes = new DoubleArray(1.5, 2.5);
		config.DetailMosaic.Noises = new DoubleArray(75);
		config.ChaosMosaic.TileSizes = new MinMaxDArray(new MinMaxD(1, 2), new MinMaxD(2.5, 4));
		config.ChaosMosaic.FrameColor = new SKColor(10, 20, 30);
		// An alpha of 128 checks that the alpha channel survives the round trip, not just RGB.
		config.ChaosMosaic.BackgroundColor = new SKColor(200, 100, 50, 128);
		config.CollageMosaic.FrameColor = SKColors.Crimson;
		config.CollageMosaic.BackgroundColor = SKColors.Teal;
		config.SmartCrop = false;
		config.DesktopCountry = "AT";

		config.Save();
		ProgramConfig loaded = ProgramConfig.Load();

		Assert.Equal(config, loaded);
		Assert.Equal(new SKColor(200, 100, 50, 128), loaded.ChaosMosaic.BackgroundColor);
		// Equality is by value, so a config that differs in one colour is not equal.
		loaded.CollageMosaic.FrameColor = SKColors.Black;
		Assert.NotEqual(config, loaded);
	}
}
