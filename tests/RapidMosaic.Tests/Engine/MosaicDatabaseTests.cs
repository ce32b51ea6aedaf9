/*
 * Exercises MosaicDatabase end to end on a temporary folder. It finds picture files, adds them
 * with per-file skip reasons, reads items back through a fresh instance, and drops items whose
 * source file is gone. It also upgrades a version 1 file and tests FocusDetector together with the
 * smart-crop centre. The constructor writes three readable pictures in JPEG and PNG, one of them
 * in a subfolder, and each test adds what else it needs. Reading back always uses a new instance
 * on the same path, so assertions see what was written to the file. AssertItem finds an item by
 * full source path and checks its stored original size and average colour.
 */
using lorrira.Mosaic.Database;
using lorrira.Mosaic.Preprocessor;
using lorrira.Mosaic.SmartCrop;
using lorrira.Utils.Graphics;
using SkiaSharp;

namespace RapidMosaic.Tests.Engine;

public class MosaicDatabaseTests : IDisposable
{
    /// <summary>
    /// The resolution passed to every Add: 576, the pixel count of a 24 x 24 square.
    /// </summary>
    private const int Resolution = 24 * 24;

    private readonly string folder = Directory.CreateTempSubdirectory("rm-db-").FullName;

    private string Pictures => Path.Combine(folder, "pictures");

    private string DatabasePath => Path.Combine(folder, "tiles.fmedb2");

    public MosaicDatabaseTests()
    {
        Directory.CreateDirectory(Path.Combine(Pictures, "sub"));
        WritePicture("red.jpg", 48, 32, SKColors.Red, SKEncodedImageFormat.Jpeg);
        WritePicture("sub/green.png", 30, 45, SKColors.Lime, SKEncodedImageFormat.Png);
        WritePicture("blue.jpg", 40, 40, SKColors.Blue, SKEncodedImageFormat.Jpeg);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    [Fact]
    public void BuildsDatabaseFromFolderAndReadsItBackWithSkippedFiles()
    {
        byte[] jpeg = Encode(96, 96, SKColors.Orange, SKEncodedImageFormat.Jpeg, true);
        // Keeps only the first half of a valid JPEG; the test expects this file to be reported as
        // Damaged, while the text file named notes.jpg is expected as Unreadable.
        File.WriteAllBytes(Path.Combine(Pictures, "truncated.jpg"), jpeg[..(jpeg.Length / 2)]);
        File.WriteAllText(Path.Combine(Pictures, "notes.jpg"), "not a picture");
        File.WriteAllText(Path.Combine(Pictures, "scan.tif"), "tiff");
        File.WriteAllText(Path.Combine(Pictures, "readme.txt"), "text");

        List<string> illegalFiles = [];
        // Five files are found: red, sub/green, blue, truncated and notes. scan.tif goes to
        // illegalFiles, and readme.txt appears in neither list.
        string[] files = MosaicDatabase.FindBitmaps(Pictures, SearchOption.AllDirectories, true, null, illegalFiles);
        Assert.Equal(5, files.Length);
        Assert.Equal([Path.Combine(Pictures, "scan.tif")], illegalFiles);

        string[] errors = [];
        using (MosaicDatabase database = new MosaicDatabase(DatabasePath))
        {
            database.Add(files, Resolution, true, false, ref errors, null, null, ColorEffects.None);
            // One entry per skipped file, namely the two .jpg files that do not decode.
            Assert.Equal(2, errors.Length);
            Assert.Equal(
                new[] { (Path.Combine(Pictures, "notes.jpg"), PictureSkipReason.Unreadable), (Path.Combine(Pictures, "truncated.jpg"), PictureSkipReason.Damaged) },
                database.AddErrors.Select(e => (e.Path, e.Reason)).OrderBy(e => e.Item1));
        }

        using (MosaicDatabase database = new MosaicDatabase(DatabasePath))
        {
            // The two skipped files left no item, so only the three readable pictures remain.
            Assert.Equal(3, database.Count);
            AssertItem(database, "red.jpg", 48, 32, SKColors.Red);
            AssertItem(database, "sub/green.png", 30, 45, SKColors.Lime);
            AssertItem(database, "blue.jpg", 40, 40, SKColors.Blue);

            // Lazy reads of many threads share the file's stream.
            Parallel.For(0, 3000, i =>
            {
                DatabaseItem item = database.Items[i % 3];
                using SKBitmap bitmap = item.BitmapStorage.GetBitmap();
                // Each decoded bitmap must have the size the item records.
                Assert.Equal(item.BitmapStorage.Size, new SKSizeI(bitmap.Width, bitmap.Height));
            });

            // Files already in the database are not added again.
            database.Add(files, Resolution, true, false, ref errors, null, null, ColorEffects.None);
            // Load is called before counting, so the count covers whatever the second Add stored.
            database.Load();
            Assert.Equal(3, database.Count);
        }
    }

    [Fact]
    public void ItemOfRemovedFileIsDeletedAndGoneAfterReload()
    {
        AddFolder();
        File.Delete(Path.Combine(Pictures, "red.jpg"));
        // The second pass runs on the folder without red.jpg; the reopened database must then hold
        // only green and blue.
        AddFolder();

        using MosaicDatabase database = new MosaicDatabase(DatabasePath);
        Assert.Equal(2, database.Count);
        Assert.DoesNotContain(database.Items, i => i.Metadata.OriginalFileName.EndsWith("red.jpg"));
        AssertItem(database, "blue.jpg", 40, 40, SKColors.Blue);
    }

    [Fact]
    public void UpgradeFormatAnalysesFocusOfVersion1Records()
    {
        // Writes only a header, the four-byte tag followed by the Int32 1 as the format version,
        // with no records yet.
        File.WriteAllBytes(DatabasePath, [.. "FMDB"u8, 1, 0, 0, 0]);
        // The three pictures are added while the header still says version 1.
        AddFolder();

        MosaicDatabase.UpgradeFormat(DatabasePath, null);

        // Offset 4 is where the version Int32 was written above.
        Assert.Equal(MosaicDatabase.CurrentFormatVersion, BitConverter.ToInt32(File.ReadAllBytes(DatabasePath), 4));
        using MosaicDatabase database = new MosaicDatabase(DatabasePath);
        Assert.Equal(3, database.Count);
        Assert.All(database.Items, i => Assert.True(i.Metadata.FocusAnalyzed));
        AssertItem(database, "red.jpg", 48, 32, SKColors.Red);
    }

    [Fact]
    public void FocusDetectorFindsBrightObjectOnDarkGround()
    {
        using SKBitmap bitmap = new SKBitmap(90, 60);
        using (SKCanvas canvas = new SKCanvas(bitmap))
        {
            // A dark ground with a white 30 x 24 rectangle at (50,30), in the lower right of the
            // 90 x 60 picture.
            canvas.Clear(new SKColor(20, 20, 30));
            using SKPaint paint = new SKPaint { Color = SKColors.White };
            canvas.DrawRect(50, 30, 30, 24, paint);
        }

        FocusRegion? focus = FocusDetector.Detect(bitmap);

        Assert.NotNull(focus);
        Assert.Equal(FocusSource.Saliency, focus.Source);
        // X0 and Y0 are fractions of the width and height. They must lie in the rectangle's span:
        // 50/90 ≈ 0.56 to 80/90 ≈ 0.89 across, and 0.5 to 0.9 down.
        Assert.InRange(focus.X0, 50 / 90f, 80 / 90f);
        Assert.InRange(focus.Y0, 30 / 60f, 54 / 60f);
        // A square crop of the landscape picture moves from the centre towards the object.
        Assert.True(SmartCropRules.ComputeRelCenter(1.5, 1, focus).X > 0.5);

        // A uniform picture offers nothing to single out, and the test expects no region.
        bitmap.Erase(SKColors.Gray);
        Assert.Null(FocusDetector.Detect(bitmap));
    }

    /// <summary>
    /// Each call opens and disposes its own instance, so successive calls build on what the file
    /// holds.
    /// </summary>
    private void AddFolder()
    {
        string[] errors = [];
        using MosaicDatabase database = new MosaicDatabase(DatabasePath);
        database.Add(MosaicDatabase.FindBitmaps(Pictures, SearchOption.AllDirectories, true, null, null), Resolution, true, false, ref errors, null, null, ColorEffects.None);
    }

    private void AssertItem(MosaicDatabase database, string name, int width, int height, SKColor color)
    {
        string path = Path.GetFullPath(Path.Combine(Pictures, name));
        // GetFullPath on both sides normalises separators, so "sub/green.png" matches the stored
        // path on any platform.
        DatabaseItem item = Assert.Single(database.Items, i => Path.GetFullPath(i.Metadata.OriginalFileName) == path);
        Assert.Equal(new SKSizeI(width, height), item.Metadata.OriginalSize);
        SKColor average = item.AverageColors.ToBitmap().GetPixel(0, 0);
        // The sum of the three channel differences may be up to 30, leaving room for JPEG's shift
        // of solid colours.
        Assert.InRange(Math.Abs(average.Red - color.Red) + Math.Abs(average.Green - color.Green) + Math.Abs(average.Blue - color.Blue), 0, 30);
    }

    private void WritePicture(string name, int width, int height, SKColor color, SKEncodedImageFormat format)
    {
        File.WriteAllBytes(Path.Combine(Pictures, name), Encode(width, height, color, format));
    }

    /// <summary>
    /// A picture of one colour, or of colour noise over a gradient from that colour to black.
    /// </summary>
    private static byte[] Encode(int width, int height, SKColor color, SKEncodedImageFormat format, bool gradient = false)
    {
        using SKBitmap bitmap = new SKBitmap(width, height);
        using (SKCanvas canvas = new SKCanvas(bitmap))
        using (SKPaint paint = new SKPaint { Color = color })
        {
            if (gradient)
                paint.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(width, height), [color, SKColors.Black], SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, width, height, paint);
        }
        if (gradient)
        {
            // Seed 1 makes the noise, and so the encoded bytes, the same on every run.
            Random random = new Random(1);
            // Sets a quarter of the pixel count at random spots, which may repeat. For the 96 x 96
            // picture that is 96*96/4 = 2304 settings.
            for (int i = 0; i < width * height / 4; i++)
                bitmap.SetPixel(random.Next(width), random.Next(height), new SKColor((uint)random.Next() | 0xFF000000));
        }
        using SKData data = bitmap.Encode(format, 90);
        return data.ToArray();
    }
}
