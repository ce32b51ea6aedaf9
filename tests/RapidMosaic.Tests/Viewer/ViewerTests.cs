/*
 * Drives ViewerViewModel on the headless app's UI thread against a project that WriteProject saves
 * into a per-test temporary folder. Tests cover opening and listing variants, switching solution
 * and rendering with the sliders, saving the shown picture with its demo mark, and a declined
 * upload. The constructor redirects the app data folder, sets English and turns DesktopApi off,
 * and Dispose undoes all three. Because each rendering is a single colour, one pixel of a saved
 * JPEG, compared with a loose colour comparer, identifies the rendering that was on screen.
 */
using lorrira.Mosaic;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.Preprocessor;
using lorrira.Mosaic.UI.AvaloniaApp.Backend;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.DependencyInjection;
using lorrira.Utils.Localization;
using lorrira.Utils.UI;
using RapidMosaic.Tests.App;
using RapidMosaic.Tests.Driver;
using SkiaSharp;

namespace RapidMosaic.Tests.Viewer;

/// <summary>
/// The viewer page through ViewerViewModel, on a project the driver's RapidMosaicData wrote: two
/// variants, Classic with two tile sizes of two blend values each; every rendering is one colour,
/// so a saved picture tells which rendering it came from.
/// </summary>
[Collection("Global")]
public class ViewerTests : IDisposable
{
  /// <summary>
  /// Row s is the tile-size solution and column r the rendering with blend r * 50; for example,
  /// TileSize 1 with Reuse 1 shows [1][1], white.
  /// </summary>
  private static readonly SKColor[][] ClassicColors =
  {
    new[] { SKColors.Blue, SKColors.Green },
    new[] { SKColors.Yellow, SKColors.White },
  };

  private readonly string folder = Directory.CreateTempSubdirectory("rapid-viewer-").FullName;

  public ViewerTests()
  {
    // This is static state shared by every test, which the Global collection runs one at a time.
    MosaicDefines.AppDataFolderOverride = folder;
    // English is required because the tests compare shown texts such as "Could not be read".
    HeadlessApp.OnUiThread(() => LocalizationService.Instance.ActiveLanguage = "en");
    DesktopApi.IsEnabled = false;
  }

  public void Dispose()
  {
    MosaicDefines.AppDataFolderOverride = null;
    DesktopApi.IsEnabled = true;
    // The recursive delete removes the project and every saved picture.
    Directory.Delete(folder, true);
  }

  [Fact]
  public Task OpenFile_ListsVariantsAndSkippedPictures_SlidersSwitchSolutionAndRendering() => Ui(() =>
  {
    var viewer = new ViewerViewModel();
    viewer.OpenFile(WriteProject());

    Assert.Equal(new[] { "Classic", "Chaos" }, viewer.Variants.Select(v => v.Name));
    Assert.True(viewer.Variants[0].HasSkippedPictures);
    Assert.False(viewer.Variants[1].HasSkippedPictures);
    Assert.Same(viewer.Variants[0], viewer.SelectedVariant);
    // The unreadable file of the whole project, then the one the first tile size left out.
    Assert.Equal(new[] { "broken.jpg", "unused00.jpg" }, viewer.SkippedPictures.Select(p => p.Name));
    Assert.Equal("Could not be read", viewer.SkippedPictures[0].Reason);
    // Two solutions give a slider maximum of index 1, and the text shows the first solution's
    // parameter "2" with its unit.
    Assert.Equal(1, viewer.TileSizeMaximum);
    Assert.Equal("2 cm", viewer.TileSizeText);

    // Index 1 picks the second solution, with parameter "4", and its second rendering, with blend
    // 50.
    viewer.TileSize = 1;
    viewer.Reuse = 1;
    Assert.Equal("4 cm", viewer.TileSizeText);
    Assert.Equal("50 %", viewer.ReuseText);
    // Three: the unreadable file plus the two photos the second tile size left out.
    Assert.Equal(3, viewer.SkippedPictures.Count);
    Assert.Equal(ClassicColors[1][1], CornerColor(SaveShown(viewer)), ColorTolerance);

    viewer.SelectedVariant = viewer.Variants[1];
    // Chaos has one solution, so its tile size is fixed at index 0, and its only rendering is red.
    Assert.False(viewer.CanChangeTileSize);
    Assert.Equal(0, viewer.TileSize);
    Assert.Equal(SKColors.Red, CornerColor(SaveShown(viewer)), ColorTolerance);
  });

  [Fact]
  public Task SaveResult_StandardEdition_CarriesTheDemoMark() => Ui(() =>
  {
    var viewer = new ViewerViewModel();
    viewer.OpenFile(WriteProject());
    string saved = SaveShown(viewer);

    // The rendering is decoded straight from the saved project; equal width shows the mark is
    // drawn onto the picture without resizing it.
    using var stored = SKBitmap.Decode(RapidMosaicData.Open(Path.Combine(folder, "test.rap")).MosaicTypes[0].Solutions[0].Renderings[0].BitmapData);
    using var marked = SKBitmap.Decode(saved);
    Assert.Equal(stored.Width, marked.Width);
    // JPEG re-encoding alone moves no pixel this far; the red DEMO letters across the middle do.
    int changed = 0;
    for (int y = 0; y < stored.Height; y++)
      for (int x = 0; x < stored.Width; x++)
        if (Distance(stored.GetPixel(x, y), marked.GetPixel(x, y)) > 120)
          changed++;
    Assert.True(changed > 100, $"only {changed} pixels carry the mark");
  });

  [Fact]
  public Task Generate_AnsweredNo_UploadsNothing() => Ui(() =>
  {
    // The box answers No to every question and records each dialog it was asked to show.
    var answers = new RecordingMessageBox { Answer = IndependentDialogResult.No };
    IMessageBox? previous = TryResolve<IMessageBox>();
    // The registration is application-wide, so the finally block puts the earlier box back if
    // there was one.
    DependencyResolver.Instance.RegisterObject(typeof(IMessageBox), answers, InstanceScope.SingleInstancePerApplication);
    try
    {
      // No progress page is registered: an upload started anyway would fail on it.
      var viewer = new ViewerViewModel { TabManager = new TabManager() };
      viewer.OpenFile(WriteProject());
      viewer.GenerateCommand.Execute(null);

      // Exactly one dialog must appear: the upload question, and nothing after the No.
      var asked = Assert.Single(answers.Shown);
      Assert.Equal("Upload mosaic", asked.Caption);
      Assert.Equal(IndependentMessageBoxButtons.YesNo, asked.Buttons);
    }
    finally
    {
      if (previous != null)
        DependencyResolver.Instance.RegisterObject(typeof(IMessageBox), previous, InstanceScope.SingleInstancePerApplication);
    }
  });

  private static readonly ColorComparer ColorTolerance = new();

  /// <summary>
  /// Dispatch runs the body on the headless UI thread and returns a Task for xUnit to await.
  /// </summary>
  private static Task Ui(Action test) => HeadlessApp.Session.Dispatch(test, CancellationToken.None);

  private string SaveShown(ViewerViewModel viewer)
  {
    // A fresh name for each save keeps saves within one test from overwriting each other.
    string path = Path.Combine(folder, Guid.NewGuid() + ".jpg");
    viewer.SaveResult(path);
    return path;
  }

  private static SKColor CornerColor(string jpeg)
  {
    using var bitmap = SKBitmap.Decode(jpeg);
    // Every rendering is uniform, so a pixel near the corner tells its colour while staying clear
    // of the mark across the middle.
    return bitmap.GetPixel(2, 2);
  }

  private static int Distance(SKColor a, SKColor b) =>
    Math.Abs(a.Red - b.Red) + Math.Abs(a.Green - b.Green) + Math.Abs(a.Blue - b.Blue);

  private sealed class ColorComparer : IEqualityComparer<SKColor>
  {
    /// <summary>
    /// Distances under 40 treat JPEG noise as equal; the constant hash code makes every comparison
    /// go through Equals.
    /// </summary>
    public bool Equals(SKColor a, SKColor b) => Distance(a, b) < 40;
    public int GetHashCode(SKColor color) => 0;
  }

  private string WriteProject()
  {
    // ReadErrors holds the project-wide unreadable file, which the viewer lists before each
    // solution's own skipped photos.
    var data = new RapidMosaicData
    {
      InputPath = "motif.jpg",
      PictureCount = 4,
      PrintSize = new PrintSize(new SKSize(40, 30), PrintSize.Unit.Centimeter, "40 × 30", 150),
      ReadErrors = { new SkippedPicture("/photos/broken.jpg", PictureSkipReason.Unreadable, "broken.jpg") }
    };
    var classic = new MosaicType { PreprocessorType = PreprocessorTypes.Classic };
    for (int s = 0; s < 2; s++)
    {
      // The parameter values are "2" and "4", shown as the tile size texts.
      var solution = new MosaicSolution { Param = new MosaicSolutionParam("TileSize [cm]", (2 * (s + 1)).ToString()) };
      // The first tile size leaves one photo out, the second two.
      for (int p = 0; p <= s; p++)
        solution.MosaicInfo.SkippedPictures.Add(new SkippedPicture($"/photos/unused{s}{p}.jpg", PictureSkipReason.NotPlaced, $"unused{s}{p}.jpg"));
      for (int r = 0; r < 2; r++)
        solution.Renderings.Add(Rendering(ClassicColors[s][r], r * 50));
      classic.Solutions.Add(solution);
    }
    var chaos = new MosaicType { PreprocessorType = PreprocessorTypes.Chaos };
    chaos.Solutions.Add(new MosaicSolution { Param = new MosaicSolutionParam("TileSize [cm]", "3"), Renderings = { Rendering(SKColors.Red, 0) } });
    data.MosaicTypes.Add(classic);
    data.MosaicTypes.Add(chaos);
    string path = Path.Combine(folder, "test.rap");
    data.Save(path);
    return path;
  }

  private static MosaicRendering Rendering(SKColor color, double blend)
  {
    using var bitmap = new SKBitmap(280, 200);
    bitmap.Erase(color);
    var rendering = new MosaicRendering { BlendValue = blend };
    // The bitmap is stored as encoded bytes in BitmapData, which the demo-mark test decodes again.
    rendering.SetBitmapData(bitmap);
    return rendering;
  }

  private static T? TryResolve<T>() where T : class
  {
    try
    {
      return DependencyResolver.Instance.Resolve<T>();
    }
    catch (InvalidOperationException)
    {
      // An InvalidOperationException from Resolve is treated as nothing being registered, so there
      // is nothing to restore.
      return null;
    }
  }
}
