/*
 * Checks each postprocessor renderer against a mosaic small enough to trace by hand. Four solid
 * colour photos from a temporary database are laid out as the quadrants of the output, over a
 * solid or split input. The complete renderer returns a bitmap, which is sampled pixel by pixel.
 * The part, Zoomify and Deep Zoom renderers write files instead, and their count, names and sizes
 * are checked by reading only each image's info. Tile sizes come from cutting the output into
 * fixed-size pieces, and the last column and row keep whatever width remains.
 */
using System.Xml.Linq;
using lorrira.Mosaic.Database;
using lorrira.Mosaic.Postprocessor.Complete;
using lorrira.Mosaic.Postprocessor.DeepZoom;
using lorrira.Mosaic.Postprocessor.Part;
using lorrira.Mosaic.Postprocessor.Zoomify;
using lorrira.Mosaic.Preprocessor;
using SkiaSharp;

namespace RapidMosaic.Tests.Engine;

public class RendererTests : IDisposable
{
    /// <summary>
    /// Index i is both the database item and the quadrant in Layout, so Colors[i] is the colour
    /// expected there: red top left, lime top right, blue bottom left and yellow bottom right.
    /// </summary>
    private static readonly SKColor[] Colors = [SKColors.Red, SKColors.Lime, SKColors.Blue, SKColors.Yellow];
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, which Dispose
    /// removes with everything in it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("rapid-post").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// A 2 x 2 layout of the four colour photos over an output of the given size, on a white input.
    /// </summary>
    private PostprocessorData Layout(MosaicDatabase database, int width, int height)
    {
        // The input keeps the output's aspect ratio at 40 pixels wide: 100 x 60 gives 40 x 24 and
        // 80 x 40 gives 40 x 20. The multiplication comes first so the integer division does not
        // lose the ratio.
        var data = new PostprocessorData
        {
            InputName = EnginePictures.Solid(Path.Combine(folder, "input.jpg"), 40, 40 * height / width, SKColors.White),
            OutputSize = new SKSizeI(width, height),
        };
        for (int i = 0; i < 4; i++)
        {
            // Quadrant i sits at column i % 2 and row i / 2, so for 100 x 100 item 3 goes to (50,
            // 50) at 50 x 50. With an odd width such as 513 both tiles are 256 wide, at x 0 and x
            // 256, so column 512 is covered by no tile.
            data.RenderInformation.Add(new RenderInfo
            {
                Position = new SKPointI(i % 2 * width / 2, i / 2 * height / 2),
                Size = new SKSizeI(width / 2, height / 2),
                CropTile = true,
                Database = database,
                DatabaseItemIndex = EnginePictures.IndexOf(database, i),
            });
        }
        return data;
    }

    /// <summary>
    /// Only the codec's image info is read, so the size is known without decoding the pixels.
    /// </summary>
    private static SKSizeI SizeOf(string file)
    {
        using var codec = SKCodec.Create(file);
        return codec.Info.Size;
    }

    [Fact]
    public void Complete_DrawsEachTileInItsQuadrant_AndBlendsHalfwayToTheInput()
    {
        using MosaicDatabase database = EnginePictures.Database(folder, Colors);
        PostprocessorData data = Layout(database, 100, 100);

        using SKBitmap plain = new CompleteRenderer(new CompleteRenderConfig()).Render(data, false, null);
        using SKBitmap blended = new CompleteRenderer(new CompleteRenderConfig { BlendPercentOriginal = 50 }).Render(data, false, null);

        Assert.Equal(new SKSizeI(100, 100), new SKSizeI(plain.Width, plain.Height));
        for (int i = 0; i < 4; i++)
        {
            // The centre of each 50 x 50 quadrant, away from the tile borders: item 1 is sampled
            // at (75, 25) and item 3 at (75, 75).
            int x = i % 2 * 50 + 25, y = i / 2 * 50 + 25;
            EnginePictures.AssertColor(Colors[i], plain.GetPixel(x, y));
            // A 50 % blend with the white input moves each channel halfway to 255, so red (255, 0,
            // 0) is expected as (255, 127, 127), with the division rounding down.
            var halfway = new SKColor((byte)((Colors[i].Red + 255) / 2), (byte)((Colors[i].Green + 255) / 2), (byte)((Colors[i].Blue + 255) / 2));
            EnginePictures.AssertColor(halfway, blended.GetPixel(x, y));
        }
    }

    [Fact]
    public void Part_WritesOneFilePerPart_TrimmedAtTheEdges()
    {
        using MosaicDatabase database = EnginePictures.Database(folder, Colors);
        // Parts are written as column_row files into a folder named after OutputName without its
        // extension, "out" here.
        var config = new PartRenderConfig { OutputName = Path.Combine(folder, "out.jpg"), PartSize = new SKSizeI(40, 40) };

        // Rendering in parts gives back no bitmap, only files.
        Assert.Null(new PartRenderer(config).Render(Layout(database, 100, 60), false, null));

        string parts = Path.Combine(folder, "out");
        // 100 x 60 in 40 x 40 parts is 3 columns (40, 40, 20) by 2 rows (40, 20), so six files.
        Assert.Equal(6, Directory.GetFiles(parts).Length);
        Assert.Equal(new SKSizeI(40, 40), SizeOf(Path.Combine(parts, "0_0.jpg")));
        // Column 2 keeps the remaining 100 - 80 = 20 pixels, and row 1 keeps the remaining 60 - 40
        // = 20.
        Assert.Equal(new SKSizeI(20, 40), SizeOf(Path.Combine(parts, "2_0.jpg")));
        Assert.Equal(new SKSizeI(20, 20), SizeOf(Path.Combine(parts, "2_1.jpg")));
        // The top left part lies in the red tile.
        using SKBitmap first = SKBitmap.Decode(Path.Combine(parts, "0_0.jpg"));
        EnginePictures.AssertColor(SKColors.Red, first.GetPixel(20, 20));
    }

    [Fact]
    public void Part_BlendsEachPartWithItsOwnPieceOfTheInput()
    {
        using MosaicDatabase database = EnginePictures.Database(folder, Colors);
        PostprocessorData data = Layout(database, 80, 40);
        // Input black on the left half, white on the right; blended at 100 % it covers the tiles.
        data.InputName = EnginePictures.Save(Path.Combine(folder, "halves.png"), 80, 40, canvas =>
        {
            canvas.Clear(SKColors.Black);
            using var white = new SKPaint { Color = SKColors.White };
            // DrawRect takes x, y, width and height, so this fills x 40 to 79, the right half.
            canvas.DrawRect(40, 0, 40, 40, white);
        });
        // At 100 % the output is the input alone, so a part's colour shows which piece of the
        // input it was blended with.
        var config = new PartRenderConfig { OutputName = Path.Combine(folder, "out.jpg"), PartSize = new SKSizeI(40, 40), BlendPercentOriginal = 100 };

        new PartRenderer(config).Render(data, false, null);

        using SKBitmap right = SKBitmap.Decode(Path.Combine(folder, "out", "1_0.jpg"));
        // Part 1_0 covers x 40 to 79 of the 80 x 40 output, which is the white half of the input.
        EnginePictures.AssertColor(SKColors.White, right.GetPixel(20, 20));
    }

    [Fact]
    public void Zoomify_WritesThePyramidIntoTileGroups()
    {
        using MosaicDatabase database = EnginePictures.Database(folder, Colors);
        var config = new PartRenderConfig { OutputName = Path.Combine(folder, "zoom.jpg") };

        new ZoomifyRenderer(config).Render(Layout(database, 600, 300), false, null);

        // 600 x 300 in tiles of 256: level 2 has 3 x 2 tiles, level 1 (300 x 150) 2 x 1, level 0 one.
        string group = Path.Combine(folder, "zoom", "TileGroup0");
        Assert.Equal(9, Directory.GetFiles(group).Length);
        Assert.Equal(new SKSizeI(256, 256), SizeOf(Path.Combine(group, "2-0-0.jpg")));
        // Tiles are named level-column-row, and the last tile at level 2 keeps 600 - 512 = 88 by
        // 300 - 256 = 44 pixels.
        Assert.Equal(new SKSizeI(88, 44), SizeOf(Path.Combine(group, "2-2-1.jpg")));
        Assert.Equal(new SKSizeI(256, 150), SizeOf(Path.Combine(group, "1-0-0.jpg")));
        // At level 1 the 300-pixel width leaves 300 - 256 = 44 pixels for column 1.
        Assert.Equal(new SKSizeI(44, 150), SizeOf(Path.Combine(group, "1-1-0.jpg")));
        Assert.Equal(new SKSizeI(150, 75), SizeOf(Path.Combine(group, "0-0-0.jpg")));
        XElement properties = XElement.Load(Path.Combine(folder, "zoom", "ImageProperties.xml"));
        // NUMTILES counts the tiles of all levels together: 6 + 2 + 1.
        Assert.Equal("9", properties.Attribute("NUMTILES")!.Value);
    }

    [Fact]
    public void Zoomify_KeepsAOnePixelEdgeColumnAtEveryLevel()
    {
        using MosaicDatabase database = EnginePictures.Database(folder, Colors);
        var config = new PartRenderConfig { OutputName = Path.Combine(folder, "zoom.jpg") };

        // Both tiles are 256 wide, at x 0 and x 256, so column 512 has no tile of its own and only
        // the input shows there.
        PostprocessorData data = Layout(database, 513, 256);
        // An input as large as the output, so the 1-pixel column has its own piece of it.
        data.InputName = EnginePictures.Solid(Path.Combine(folder, "large.jpg"), 513, 256, SKColors.White);

        new ZoomifyRenderer(config).Render(data, false, null);

        // Level 2 has 3 x 1 tiles, the last 1 pixel wide; level 1 has 2 x 1, level 0 one.
        string group = Path.Combine(folder, "zoom", "TileGroup0");
        Assert.Equal(6, Directory.GetFiles(group).Length);
        // A 1-pixel-wide tile at level 1 means 513 halved became 257, rounded up; 256 would have
        // dropped the edge column.
        Assert.Equal(new SKSizeI(1, 128), SizeOf(Path.Combine(group, "1-1-0.jpg")));
        XElement properties = XElement.Load(Path.Combine(folder, "zoom", "ImageProperties.xml"));
        Assert.Equal("6", properties.Attribute("NUMTILES")!.Value);
    }

    [Fact]
    public void ZoomifyAndDeepZoom_WriteJpgTilesForAPngOutputName()
    {
        using MosaicDatabase database = EnginePictures.Database(folder, Colors);

        new ZoomifyRenderer(new PartRenderConfig { OutputName = Path.Combine(folder, "zoom.png") }).Render(Layout(database, 600, 300), false, null);
        new DeepZoomRenderer(new DeepZoomRenderConfig { OutputName = Path.Combine(folder, "deep.png") }).Render(Layout(database, 512, 256), false, null);

        Assert.Equal(new SKSizeI(150, 75), SizeOf(Path.Combine(folder, "zoom", "TileGroup0", "0-0-0.jpg")));
        // Level 9 of a 512 x 256 picture is two 256-pixel tiles, 0_0 and 1_0, and level 8 is a
        // single 256 x 128 tile.
        Assert.Equal(new SKSizeI(256, 256), SizeOf(Path.Combine(folder, "deep", "dzi_files", "9", "1_0.jpg")));
        Assert.Equal(new SKSizeI(256, 128), SizeOf(Path.Combine(folder, "deep", "dzi_files", "8", "0_0.jpg")));
    }

    [Fact]
    public void DeepZoom_WritesOneFolderPerLevelDownToOnePixel_AndTheDescriptor()
    {
        using MosaicDatabase database = EnginePictures.Database(folder, Colors);
        var config = new DeepZoomRenderConfig { OutputName = Path.Combine(folder, "deep.jpg") };

        new DeepZoomRenderer(config).Render(Layout(database, 512, 256), false, null);

        // Level 9 is the full 512 x 256 picture, every level below halves it, level 0 is 1 x 1.
        string files = Path.Combine(folder, "deep", "dzi_files");
        // 512 is 2 to the 9th power, so halving down to one pixel gives levels 0 to 9, which is
        // ten folders.
        Assert.Equal(10, Directory.GetDirectories(files).Length);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(files, "9")).Length);
        Assert.Equal(new SKSizeI(256, 256), SizeOf(Path.Combine(files, "9", "1_0.jpg")));
        for (int level = 0; level < 9; level++)
        {
            // At level 0, 512 >> 9 is 1 and 256 >> 9 is 0, which Math.Max lifts to 1, giving 1 x
            // 1; level 8 comes out at 256 x 128.
            var expected = new SKSizeI(Math.Max(1, 512 >> (9 - level)), Math.Max(1, 256 >> (9 - level)));
            Assert.Equal(expected, SizeOf(Path.Combine(files, level.ToString(), "0_0.jpg")));
        }
        // The descriptor sits next to the dzi_files folder, and its root and Size elements are in
        // the Deep Zoom namespace, so names are compared together with it.
        XElement image = XElement.Load(Path.Combine(folder, "deep", "dzi.xml"));
        XNamespace deepZoom = "http://schemas.microsoft.com/deepzoom/2009";
        Assert.Equal(deepZoom + "Image", image.Name);
        Assert.Equal("256", image.Attribute("TileSize")!.Value);
        XElement size = image.Element(deepZoom + "Size")!;
        Assert.Equal("512", size.Attribute("Width")!.Value);
        Assert.Equal("256", size.Attribute("Height")!.Value);
    }
}
