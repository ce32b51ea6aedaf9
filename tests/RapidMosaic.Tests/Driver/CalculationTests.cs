/*
 * Runs the real calculation end to end without a window. A TabManager, joined to fake pages and a
 * recording message box that are all registered in the DependencyResolver, starts the calculation.
 * Calculate then waits on the semaphore handed to the fake pages before it reads back the written
 * project. The one test builds eight small photos, one file that is no picture and a motif, then
 * creates classic and chaos mosaics with three blend values. It then switches on the collage and
 * checks that the second run leaves the cached database file as it was.
 */
using lorrira.Mosaic;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.Preprocessor;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.DependencyInjection;
using lorrira.Utils.UI;
using SkiaSharp;

namespace RapidMosaic.Tests.Driver;

/// <summary>
/// The calculation as the program runs it: the tab manager starts RapidMosaicCreator on a worker
/// and hands the written project to the viewer.
/// </summary>
[Collection("Global")]
public class CalculationTests : IDisposable
{
	/// <summary>
	/// xUnit builds a new instance for each test, so each run gets its own temporary root, which
	/// Dispose removes again.
	/// </summary>
	private readonly string root = Directory.CreateTempSubdirectory("rm-driver-").FullName;
	private readonly RecordingMessageBox messageBox = new();
	/// <summary>
	/// Starts at zero, so Wait blocks until a fake page releases it; both Calculate calls wait on
	/// it in turn.
	/// </summary>
	private readonly SemaphoreSlim finished = new(0);
	private readonly FakePage createPage, viewPage, setupPage, progressPage;

	public CalculationTests()
	{
		createPage = new FakePage("create", finished);
		viewPage = new FakePage("view", finished);
		setupPage = new FakePage("setup", finished);
		progressPage = new FakePage("progress", finished);
		MosaicDefines.AppDataFolderOverride = Path.Combine(root, "appdata");
		Directory.CreateDirectory(MosaicDefines.AppDataFolderOverride);
		// Registered per application, so these replace whatever another test of the collection
		// left; one fake page serves as both the create and the welcome page.
		DependencyResolver resolver = DependencyResolver.Instance;
		resolver.RegisterObject(typeof(IMessageBox), messageBox, InstanceScope.SingleInstancePerApplication);
		resolver.RegisterObject(typeof(ITabPageCreate), createPage, InstanceScope.SingleInstancePerApplication);
		resolver.RegisterObject(typeof(ITabPageWelcome), createPage, InstanceScope.SingleInstancePerApplication);
		resolver.RegisterObject(typeof(ITabPageView), viewPage, InstanceScope.SingleInstancePerApplication);
		resolver.RegisterObject(typeof(ITabPageSetup), setupPage, InstanceScope.SingleInstancePerApplication);
		resolver.RegisterObject(typeof(ITabPageProgress), progressPage, InstanceScope.SingleInstancePerApplication);
	}

	public void Dispose()
	{
		MosaicDefines.AppDataFolderOverride = null;
		try { Directory.Delete(root, true); } catch (IOException) { }
	}

	[Fact]
	public void StartCalculation_WritesProjectWithEveryTypeSizeAndBlend_ThenACollageReusingTheDatabase()
	{
		string photos = Path.Combine(root, "photos");
		Directory.CreateDirectory(photos);
		SKColor[] colors = { SKColors.Red, SKColors.Green, SKColors.Blue, SKColors.Yellow, SKColors.Cyan, SKColors.Magenta, SKColors.Orange, SKColors.Gray };
		// Each photo's right half takes the colour three places further on: photo0 is red and
		// yellow, photo7 grey and blue.
		for (int i = 0; i < colors.Length; i++)
		{
			// Landscape and portrait photos, as the parquet patterns need both.
			SavePicture(Path.Combine(photos, $"photo{i}.jpg"), i % 2 == 0 ? 40 : 30, i % 2 == 0 ? 30 : 40, colors[i], colors[(i + 3) % colors.Length]);
		}
		// Not a picture; the run lists it among the project's read errors instead of showing a
		// message.
		string broken = Path.Combine(photos, "broken.jpg");
		File.WriteAllText(broken, "no picture");
		string motif = Path.Combine(root, "motif.jpg");
		SavePicture(motif, 120, 90, SKColors.Navy, SKColors.Gold);

		TabManager tabManager = new TabManager();
		tabManager.RegisterComponents(new FakeContainer(), new FakeButton(), new FakeButton(), new FakeButton(), new FakeButton(), new FakeButton());
		// Initialize comes before ProgramConfig is read, and the view page is handed that same
		// config object.
		tabManager.Initialize();
		ProgramConfig config = tabManager.ProgramConfig;
		Assert.Same(config, viewPage.ProgramConfig);
		config.InputPath = motif;
		config.SearchPaths = new List<string> { photos };
		config.OutputPath = Path.Combine(root, "first.rap");
		config.PrintSize = new PrintSize(new SKSize(8, 6), PrintSize.Unit.Centimeter, "Test", 25f);
		config.ClassicMosaic.DoCreate = true;
		// Two classic tile sizes give two solutions and the one chaos range gives one; every
		// solution gets one rendering per blend value.
		config.ClassicMosaic.TileSizes = new DoubleArray(1, 2);
		config.ParquetMosaic.DoCreate = false;
		config.DetailMosaic.DoCreate = false;
		config.ChaosMosaic.DoCreate = true;
		config.ChaosMosaic.TileSizes = new MinMaxDArray(new MinMaxD(1.5, 2.5));
		// Magenta, so the full-blend check below can find the chaos background by its colour.
		config.ChaosMosaic.BackgroundColor = SKColors.Magenta;
		config.CollageMosaic.DoCreate = false;
		config.BlendValues = new DoubleArray(0, 50, 100);

		RapidMosaicData data = Calculate(tabManager, config.OutputPath);

		Assert.Equal(new[] { PreprocessorTypes.Classic, PreprocessorTypes.Chaos }, data.MosaicTypes.Select(t => t.PreprocessorType));
		Assert.Equal(2, data.MosaicTypes[0].Solutions.Count);
		Assert.Single(data.MosaicTypes[1].Solutions);
		// The motif is cropped to the print's 4:3; the mosaic has the print's pixels (79 x 59 at
		// 25 ppi), less what whole tiles leave over.
		SKSize printPixels = config.PrintSize.GetSize(PrintSize.Unit.Inch);
		// Worked example: 8 x 6 cm is 3.15 x 2.36 inches, and at 25 ppi that is 78.7 x 59.1
		// pixels, so the width must lie between 66.9 and 79.7.
		printPixels = new SKSize(printPixels.Width * config.PrintSize.Ppi, printPixels.Height * config.PrintSize.Ppi);
		foreach (MosaicSolution solution in data.MosaicTypes.SelectMany(t => t.Solutions))
		{
			Assert.Equal(new[] { 0d, 50d, 100d }, solution.Renderings.Select(r => r.BlendValue));
			using SKBitmap first = SKBitmap.Decode(solution.Renderings[0].BitmapData);
			Assert.InRange(first.Width, printPixels.Width * 0.85, printPixels.Width + 1);
			Assert.InRange(first.Height, printPixels.Height * 0.85, printPixels.Height + 1);
			foreach (MosaicRendering rendering in solution.Renderings)
			{
				using SKBitmap bitmap = SKBitmap.Decode(rendering.BitmapData);
				Assert.Equal(first.Info.Size, bitmap.Info.Size);
			}
		}
		// Where the chaos tiles leave its background, the blended motif is cut out, so the chaos
		// background colour stays even at full blend.
		using (SKBitmap chaos = SKBitmap.Decode(data.MosaicTypes[1].Solutions[0].Renderings[2].BitmapData))
			Assert.Contains(chaos.Pixels, p => p.Red > 200 && p.Green < 80 && p.Blue > 200);
		Assert.Contains(data.ReadErrors, e => e.Path == broken);
		Assert.Empty(messageBox.Shown);

		// The first run leaves exactly one database file; its length and UTC write time are kept
		// to compare after the collage run.
		string database = Assert.Single(Directory.GetFiles(Path.Combine(MosaicDefines.CacheFolder, "databases")));
		long length = new FileInfo(database).Length;
		DateTime written = File.GetLastWriteTimeUtc(database);

		// A collage of the same folders: one blank-canvas rendering per collage tile size.
		config.OutputPath = Path.Combine(root, "collage.rap");
		// Classic and chaos stay switched on, yet the asserts below expect the collage as the only
		// type, with one solution per size range and a single rendering at blend 0 each.
		config.CollageMosaic.DoCreate = true;
		config.CollageMosaic.TileSizes = new MinMaxDArray(new MinMaxD(2, 3), new MinMaxD(3, 4));
		RapidMosaicData collage = Calculate(tabManager, config.OutputPath);

		MosaicType collageType = Assert.Single(collage.MosaicTypes);
		Assert.Equal(PreprocessorTypes.Collage, collageType.PreprocessorType);
		Assert.Equal(2, collageType.Solutions.Count);
		Assert.All(collageType.Solutions, s => Assert.Equal(0d, Assert.Single(s.Renderings).BlendValue));
		// Same file, same length and same write time show that the collage run reused the database
		// without writing it.
		Assert.Equal(database, Assert.Single(Directory.GetFiles(Path.Combine(MosaicDefines.CacheFolder, "databases"))));
		Assert.Equal(length, new FileInfo(database).Length);
		Assert.Equal(written, File.GetLastWriteTimeUtc(database));
	}

	/// <summary>
	/// StartCalculation returns while the run goes on. A finished run is marked by the wait ending
	/// within a minute, no error on the progress page and the viewer asked for this exact path; the
	/// project is then read back from disk.
	/// </summary>
	private RapidMosaicData Calculate(TabManager tabManager, string outputPath)
	{
		tabManager.StartCalculation();
		Assert.True(finished.Wait(TimeSpan.FromMinutes(1)), "The viewer was not asked to open the project.");
		Assert.Null(progressPage.Error);
		Assert.Equal(outputPath, viewPage.OpenedFile);
		return RapidMosaicData.Open(outputPath);
	}

	/// <summary>
	/// Fills the picture with the left colour and paints the right half over it; for a width of 120
	/// the rectangle starts at 60 and is 60 wide.
	/// </summary>
	private static void SavePicture(string fileName, int width, int height, SKColor left, SKColor right)
	{
		using SKBitmap bitmap = new SKBitmap(width, height);
		using (SKCanvas canvas = new SKCanvas(bitmap))
		{
			canvas.Clear(left);
			using SKPaint paint = new SKPaint { Color = right };
			canvas.DrawRect(width / 2, 0, width - width / 2, height, paint);
		}
		using FileStream stream = File.Create(fileName);
		bitmap.Encode(stream, SKEncodedImageFormat.Jpeg, 90);
	}
}
