/*
 * Runs the five layout preprocessors on small generated inputs and tile databases and checks the
 * layouts they return. The checks are that tiles cover the whole output, that no photo goes past
 * MaxTileUseCount, that photos follow the input's colours, and that masks and spacing retries keep
 * the limits. Setup gives every config the same 200 x 150 resolution, a ratio factor of 1.6, no
 * minimum spacing and the test's database. Create picks the preprocessor and config by name, with
 * Chaos and Collage both built from RandomConfig. Uses and AssertCovered read the returned
 * RenderInformation as counts per database item and as a pixel map of tile rectangles.
 */
using lorrira.Mosaic.Database;
using lorrira.Mosaic.Preprocessor;
using lorrira.Mosaic.Preprocessor.Chaos;
using lorrira.Mosaic.Preprocessor.Classic;
using lorrira.Mosaic.Preprocessor.Random;
using SkiaSharp;

namespace RapidMosaic.Tests.Engine;

[Collection("Global")]
public class PreprocessorTests : IDisposable
{
    /// <summary>
    /// MosaicResolution is set to their product, 30000 pixels.
    /// </summary>
    private const int Width = 200, Height = 150;
    private readonly string folder = Directory.CreateTempSubdirectory("rapid-pre").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// An 80 x 60 input split into four 40 x 30 quadrants: red top left, lime top right, blue
    /// bottom left and yellow bottom right.
    /// </summary>
    private string QuadrantInput() => EnginePictures.Save(Path.Combine(folder, "input.jpg"), 80, 60, canvas =>
    {
        using var paint = new SKPaint();
        SKColor[] colors = [SKColors.Red, SKColors.Lime, SKColors.Blue, SKColors.Yellow];
        for (int i = 0; i < 4; i++)
        {
            paint.Color = colors[i];
            // i % 2 picks the column and i / 2 the row. For example, i = 3 draws at (40,30), the
            // bottom right.
            canvas.DrawRect(i % 2 * 40, i / 2 * 30, 40, 30, paint);
        }
    });

    private static T Setup<T>(T config, string input, MosaicDatabase database) where T : MosaicPreprocessorConfig
    {
        config.InputName = input;
        config.MosaicResolution = Width * Height;
        config.MaxRatioFactor = 1.6;
        // No spacing between equal photos unless a test sets it.
        config.MinTileEqualDistance = 0;
        config.UsedDatabases.Add(database);
        return config;
    }

    private static RandomPreprocessorConfig RandomConfig(string input, MosaicDatabase database)
    {
        var config = Setup(new RandomPreprocessorConfig(), input, database);
        // As the driver sets it for Chaos and Collage: no factor, tiles of 40 to 56 px a side.
        config.MaxRatioFactor = 0;
        config.MinTileResolution = 40 * 40;
        config.MaxTileResolution = 56 * 56;
        return config;
    }

    private static (MosaicPreprocessor preprocessor, MosaicPreprocessorConfig config) Create(string type, string input, MosaicDatabase database)
    {
        switch (type)
        {
            case "Classic":
                var classic = Setup(new ClassicPreprocessorConfig { TileCount = 12 }, input, database);
                return (new ClassicPreprocessor(classic), classic);
            case "Detail":
                var detail = Setup(new DetailPreprocessorConfig { TileCount = 12, MaxRefiningSteps = 1, MaxNoise = 50 }, input, database);
                return (new DetailPreprocessor(detail), detail);
            case "Parquet":
                var parquet = Setup(new ParquetPreprocessorConfig { TileCount = 12 }, input, database);
                return (new ParquetPreprocessor(parquet), parquet);
            case "Chaos":
                var chaos = RandomConfig(input, database);
                return (new ChaosPreprocessor(chaos), chaos);
            // Any other name, Collage included, gets a RandomPreprocessor.
            default:
                var collage = RandomConfig(input, database);
                return (new RandomPreprocessor(collage), collage);
        }
    }

    /// <summary>
    /// A photo that was never placed has no key, rather than a count of 0.
    /// </summary>
    private static Dictionary<DatabaseItem, int> Uses(PostprocessorData data) =>
        data.RenderInformation.GroupBy(r => r.DatabaseItem).ToDictionary(g => g.Key, g => g.Count());

    /// <summary>
    /// Marks each tile rectangle, grown by margin on every side, and checks that every output
    /// pixel is marked.
    /// </summary>
    private static void AssertCovered(PostprocessorData data, int margin)
    {
        int width = data.OutputSize.Width, height = data.OutputSize.Height;
        Assert.True(width > 0 && height > 0);
        // One flag per output pixel, indexed row by row as y * width + x.
        var covered = new bool[width * height];
        foreach (RenderInfo info in data.RenderInformation)
        {
            // The bounds are clamped to the output, so a grown rectangle never indexes outside the
            // array.
            for (int y = Math.Max(0, info.Position.Y - margin); y < Math.Min(height, info.Position.Y + info.Size.Height + margin); y++)
                for (int x = Math.Max(0, info.Position.X - margin); x < Math.Min(width, info.Position.X + info.Size.Width + margin); x++)
                    covered[y * width + x] = true;
        }
        // The first uncovered pixel in row order, or -1 if there is none. For example, 250 in a
        // 200-wide output is pixel 50,1.
        int gap = Array.IndexOf(covered, false);
        Assert.True(gap < 0, $"pixel {gap % width},{gap / width} is not covered");
    }

    [Theory]
    [InlineData("Classic")]
    [InlineData("Detail")]
    [InlineData("Parquet")]
    [InlineData("Chaos")]
    [InlineData("Collage")]
    public void Process_CoversTheOutputWithinTheUseLimit(string type)
    {
        // Collage gets a plain white input and the others the quadrant picture, matching the
        // Collage check below that photos are shared evenly.
        string input = type == "Collage"
            ? EnginePictures.Solid(Path.Combine(folder, "canvas.jpg"), 80, 60, SKColors.White)
            : QuadrantInput();
        using MosaicDatabase database = EnginePictures.Database(folder, SKColors.Red, SKColors.Lime, SKColors.Blue, SKColors.Yellow, SKColors.Gray);
        var (preprocessor, config) = Create(type, input, database);
        bool random = config is RandomPreprocessorConfig;
        // Like the driver: the limit follows the number of positions (twice what five photos
        // need); the random layouts get a new layout on every call, so they get more room.
        int positions = preprocessor.GetRealTileCount(config, null, null);
        // For the grid layouts, 12 positions give (12 + 4) / 5 = 3, which is 12/5 rounded up,
        // times 2 = 6. The random layouts may use a photo as often as there are positions.
        config.MaxTileUseCount = random ? positions : (positions + 4) / 5 * 2;

        PostprocessorData data = preprocessor.Process(config, null, null);

        Assert.NotEmpty(data.RenderInformation);
        Assert.All(data.RenderInformation, r => Assert.Same(database, r.Database));
        // The coverage loop works on a reduced copy of the input, so a tile may miss up to one of
        // its pixels at each edge.
        int margin = random ? (int)Math.Ceiling((double)data.OutputSize.Width / data.InputSize.Width) + 1 : 0;
        AssertCovered(data, margin);
        Dictionary<DatabaseItem, int> uses = Uses(data);
        // Checked per photo, so one photo over the limit fails the test, even if the others are
        // below it.
        Assert.All(uses.Values, count => Assert.True(count <= config.MaxTileUseCount, $"{count} uses > {config.MaxTileUseCount}"));
        if (type == "Collage")
        {
            // No colours to match: every photo fits every tile, so the uses differ by one at most.
            Assert.Equal(5, uses.Count);
            // For example, 23 tiles over five photos must split as 5,5,5,4,4.
            Assert.True(uses.Values.Max() - uses.Values.Min() <= 1, string.Join(",", uses.Values));
        }
    }

    [Fact]
    public void Classic_FewPhotosManyTiles_EveryPhotoReachesTheUseLimitOnce()
    {
        string input = EnginePictures.Solid(Path.Combine(folder, "input.jpg"), 80, 60, SKColors.Gray);
        // Four equal photos for a 4 x 3 grid with a limit of three: each one is needed three times.
        using MosaicDatabase database = EnginePictures.Database(folder, SKColors.Gray, SKColors.Gray, SKColors.Gray, SKColors.Gray);
        var config = Setup(new ClassicPreprocessorConfig { TileCount = 12, TileFormat = new lorrira.Utils.Graphics.PictureFormat(1, 1) }, input, database);
        config.MaxTileUseCount = 3;

        PostprocessorData data = new ClassicPreprocessor(config).Process(config, null, null);

        Assert.Equal(12, data.RenderInformation.Count);
        // Four photos at three uses each make the twelve tiles, so every photo must sit exactly at
        // the limit.
        Assert.All(Uses(data).Values, count => Assert.Equal(3, count));
    }

    [Fact]
    public void Classic_SpacingLeavesPositionsOpen_RetryRoundsKeepTheUseLimit()
    {
        string input = EnginePictures.Solid(Path.Combine(folder, "input.jpg"), 80, 60, SKColors.Gray);
        // The spacing exceeds the output, so the first pass places each photo once and only the
        // last retry round, without spacing, fills more: two photos, limit three, six tiles.
        using MosaicDatabase database = EnginePictures.Database(folder, SKColors.Gray, SKColors.Gray);
        var config = Setup(new ClassicPreprocessorConfig { TileCount = 12, TileFormat = new lorrira.Utils.Graphics.PictureFormat(1, 1) }, input, database);
        config.MaxTileUseCount = 3;
        config.MinTileEqualDistance = 1000;

        PostprocessorData data = new ClassicPreprocessor(config).Process(config, null, null);

        // Two photos at three uses each give six tiles, so six of the twelve positions stay empty.
        Assert.Equal(6, data.RenderInformation.Count);
        Assert.All(Uses(data).Values, count => Assert.Equal(3, count));
    }

    [Fact]
    public void Parquet_BoxPattern_PlacesEachPositionOnce()
    {
        using MosaicDatabase database = EnginePictures.Database(folder, SKColors.Red, SKColors.Lime, SKColors.Blue, SKColors.Yellow);
        var config = Setup(new ParquetPreprocessorConfig { TileCount = 14, Pattern = ParquetPreprocessor.Patterns.P3L4_Box_3_4 }, QuadrantInput(), database);
        config.MaxTileUseCount = 100;

        PostprocessorData data = new ParquetPreprocessor(config).Process(config, null, null);

        Assert.NotEmpty(data.RenderInformation);
        // The number of distinct (position, size) pairs must equal the tile count, so no position
        // is filled twice.
        Assert.Equal(data.RenderInformation.Count, data.RenderInformation.Select(r => (r.Position, r.Size)).Distinct().Count());
    }

    [Fact]
    public void Classic_HalfRedHalfBlueInput_EachHalfGetsPhotosOfItsColour()
    {
        // An 80 x 40 input, red on the left half and blue on the right.
        string input = EnginePictures.Save(Path.Combine(folder, "input.jpg"), 80, 40, canvas =>
        {
            canvas.Clear(SKColors.Blue);
            using var paint = new SKPaint { Color = SKColors.Red };
            canvas.DrawRect(0, 0, 40, 40, paint);
        });
        using MosaicDatabase database = EnginePictures.Database(folder,
            new SKColor(230, 20, 20), new SKColor(200, 0, 0), new SKColor(20, 20, 230), new SKColor(0, 0, 200));
        var config = Setup(new ClassicPreprocessorConfig { TileCount = 8, TileFormat = new lorrira.Utils.Graphics.PictureFormat(1, 1) }, input, database);
        // 20000 pixels, given as 200 x 100 to match the input's 2:1 shape.
        config.MosaicResolution = 200 * 100;
        // The limit equals the tile count, so a single photo could fill every tile on its own.
        config.MaxTileUseCount = 8;

        PostprocessorData data = new ClassicPreprocessor(config).Process(config, null, null);

        Assert.Equal(8, data.RenderInformation.Count);
        foreach (RenderInfo info in data.RenderInformation)
        {
            SKColor photo = info.DatabaseItem.AverageColors.ToBitmap().GetPixel(0, 0);
            // A tile counts as left when its horizontal centre lies left of the output's middle.
            // For example, in a 200-wide output a tile at X 50 and width 50 has centre 75 < 100.
            bool leftHalf = info.Position.X + info.Size.Width / 2 < data.OutputSize.Width / 2;
            // A left tile needs a photo with more red than blue, and a right tile the reverse.
            Assert.True(leftHalf ? photo.Red > photo.Blue : photo.Blue > photo.Red, $"tile at {info.Position} got {photo}");
        }
    }

    [Fact]
    public void Classic_WithMask_PlacesNoTileInTheMaskedArea()
    {
        string input = QuadrantInput();
        // Black (masked) on the left half, white on the right.
        string mask = EnginePictures.Save(Path.Combine(folder, "input_mask.png"), 80, 60, canvas =>
        {
            canvas.Clear(SKColors.White);
            using var paint = new SKPaint { Color = SKColors.Black };
            canvas.DrawRect(0, 0, 40, 60, paint);
        });
        using MosaicDatabase database = EnginePictures.Database(folder, SKColors.Red, SKColors.Lime, SKColors.Blue, SKColors.Yellow);
        var config = Setup(new ClassicPreprocessorConfig { TileCount = 48 }, input, database);
        config.InputMaskName = mask;
        // The limit equals the tile count, so it does not stop any photo from being placed.
        config.MaxTileUseCount = 48;

        PostprocessorData data = new ClassicPreprocessor(config).Process(config, null, null);

        Assert.NotEmpty(data.RenderInformation);
        // Every tile must start in the right half. For a 200-wide output, X must be at least 100.
        Assert.All(data.RenderInformation, info => Assert.True(info.Position.X >= data.OutputSize.Width / 2, $"tile at {info.Position}"));
    }
}
