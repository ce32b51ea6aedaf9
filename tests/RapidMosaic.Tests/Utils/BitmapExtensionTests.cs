/*
 * Tests the SkiaSharp bitmap extensions: resizing to a size or to one side, cropping to a picture
 * format, colour effects, opening JPEGs by their EXIF orientation, and reading format names. Each
 * test builds its input in memory, mostly with RedBlue, whose colour boundary at the middle column
 * lets one sampled pixel show which half of the source ended up where. AssertColor allows a small
 * per-channel tolerance because scaling and premultiplied alpha round channel values. Only the
 * orientation test writes files, into a fresh temporary folder.
 */
using lorrira.Utils.Graphics;
using SkiaSharp;

namespace RapidMosaic.Tests.Utils;

public class BitmapExtensionTests
{
    /// <summary>Left half red, right half blue.</summary>
    private static SKBitmap RedBlue(int width, int height)
    {
        // An explicit colour type and premultiplied alpha fix the pixel layout instead of leaving
        // it to the platform default.
        var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        bitmap.Erase(SKColors.Red);
        // For width 16 the rectangle starts at x 8 and is 8 wide, so columns 8..15 turn blue; with
        // an odd width such as 5, width / 2 rounds down and the last column stays red.
        bitmap.Erase(SKColors.Blue, SKRectI.Create(width / 2, 0, width / 2, height));
        return bitmap;
    }

    private static void AssertColor(SKColor expected, SKColor actual, int tolerance = 1)
    {
        // All four channels must each lie within tolerance, and the message prints both colours so
        // a failure shows which channel drifted.
        Assert.True(Math.Abs(expected.Red - actual.Red) <= tolerance && Math.Abs(expected.Green - actual.Green) <= tolerance
            && Math.Abs(expected.Blue - actual.Blue) <= tolerance && Math.Abs(expected.Alpha - actual.Alpha) <= tolerance,
            $"expected {expected}, got {actual}");
    }

    [Fact]
    public void Resize_ScalesPixelsAndLetterboxesWhenKeepingAspect()
    {
        using SKBitmap input = RedBlue(16, 8);

        using SKBitmap scaled = input.Resize(new SKSizeI(4, 2));
        Assert.Equal(new SKSizeI(4, 2), scaled.GetSize());
        // Shrinking 16x8 to 4x2 is a factor of 4 per axis: column 0 comes from source columns 0..3
        // (all red) and column 3 from 12..15 (all blue), so neither sample touches the blended
        // boundary.
        AssertColor(SKColors.Red, scaled.GetPixel(0, 1));
        AssertColor(SKColors.Blue, scaled.GetPixel(3, 0));

        // 16x8 into 16x16 keeps 2:1: the picture fills rows 4..11, the bands above and below stay clear.
        using SKBitmap boxed = input.Resize(new SKSizeI(16, 16), true);
        // SKColors.Empty is fully transparent black, so the letterbox bands must have no paint at
        // all.
        AssertColor(SKColors.Empty, boxed.GetPixel(1, 1));
        AssertColor(SKColors.Red, boxed.GetPixel(1, 8));
        AssertColor(SKColors.Empty, boxed.GetPixel(14, 14));
    }

    [Fact]
    public void Resize_BySide_ShorterSideAndFitMaxPickTheRightSide()
    {
        using SKBitmap input = RedBlue(16, 8);
        using SKBitmap shorter = input.Resize(4, BitmapExtension.SideType.ShorterSide);
        using SKBitmap fitMax = input.Resize(4, BitmapExtension.SideType.FitMax);
        // ShorterSide scales the 8-pixel height to 4, halving 16x8 to 8x4; FitMax brings the
        // 16-pixel width down to 4, giving 4x2.
        Assert.Equal(new SKSizeI(8, 4), shorter.GetSize());
        Assert.Equal(new SKSizeI(4, 2), fitMax.GetSize());
    }

    [Fact]
    public void Crop_ToFormat_CentresOrFollowsTheCentreClampedInside()
    {
        using SKBitmap input = RedBlue(8, 4);

        using SKBitmap centred = input.Crop(new PictureFormat(1, 1));
        // A 1:1 crop of 8x4 keeps the full height of 4 and takes the middle 4 columns, source x
        // 2..5, so crop column 1 is source x 3 (red) and column 2 is source x 4 (blue); tolerance
        // 0 works because cropping copies pixels without resampling.
        Assert.Equal(new SKSizeI(4, 4), centred.GetSize());
        AssertColor(SKColors.Red, centred.GetPixel(1, 0), 0);
        AssertColor(SKColors.Blue, centred.GetPixel(2, 3), 0);

        // A centre at the left edge moves the crop inward to x 0..3: all red.
        using SKBitmap left = input.Crop(new PictureFormat(1, 1), 0.0, 0.5);
        Assert.Equal(new SKSizeI(4, 4), left.GetSize());
        // Column 3 is the last red source column, so a crop that slipped right by even one column
        // would read blue here.
        AssertColor(SKColors.Red, left.GetPixel(3, 2), 0);
    }

    [Fact]
    public void ApplyColorEffect_BlackWhiteAndSepiaRecolourOpaqueAndTranslucentPixels()
    {
        using var input = new SKBitmap(2, 1, SKColorType.Bgra8888, SKAlphaType.Premul);
        input.SetPixel(0, 0, new SKColor(200, 100, 50));
        // The same colour once opaque and once at alpha 128; premultiplied storage rounds the
        // translucent pixel's channels, which is why its checks allow a tolerance of 3.
        input.SetPixel(1, 0, new SKColor(200, 100, 50, 128));

        // Gray = 0.3 R + 0.59 G + 0.11 B = 124; sepia keeps it in red, 0.95 in green, 0.82 in blue.
        using SKBitmap gray = input.ApplyColorEffect(ColorEffects.BlackWhite);
        AssertColor(new SKColor(124, 124, 124), gray.GetPixel(0, 0));
        AssertColor(new SKColor(124, 124, 124, 128), gray.GetPixel(1, 0), 3);

        using SKBitmap sepia = input.ApplyColorEffect(ColorEffects.Sepia);
        AssertColor(new SKColor(124, 117, 101), sepia.GetPixel(0, 0));
        AssertColor(new SKColor(124, 117, 101, 128), sepia.GetPixel(1, 0), 3);

        // With no effect the input itself comes back, not a copy, so disposing the result also
        // disposes the input.
        Assert.Same(input, input.ApplyColorEffect(ColorEffects.None));
    }

    [Fact]
    public void Open_TurnsAJpegByItsExifOrientationAsEveryTagValueDefines()
    {
        // Six 8x8 blocks in three columns and two rows; each orientation maps stored (x, y) to
        // displayed (dx, dy) on a w x h or h x w picture.
        const int w = 24, h = 16;
        // Tags 5 to 8 swap the axes: tag 6, for example, sends stored (0, 0) to (15, 0), the
        // top-right corner of the 16-wide display, which is a clockwise quarter turn.
        var mappings = new Dictionary<ushort, Func<int, int, (int, int)>>
        {
            [1] = (x, y) => (x, y),
            [2] = (x, y) => (w - 1 - x, y),
            [3] = (x, y) => (w - 1 - x, h - 1 - y),
            [4] = (x, y) => (x, h - 1 - y),
            [5] = (x, y) => (y, x),
            [6] = (x, y) => (h - 1 - y, x),
            [7] = (x, y) => (h - 1 - y, w - 1 - x),
            [8] = (x, y) => (y, w - 1 - x),
        };
        // Six distinct colours make every block identify its stored position, so any wrong turn or
        // flip puts a different colour at the checked pixel.
        SKColor[] colors = [SKColors.Red, SKColors.Lime, SKColors.Blue, SKColors.Yellow, SKColors.Magenta, SKColors.White];
        using var blocks = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        for (int i = 0; i < colors.Length; i++)
            blocks.Erase(colors[i], SKRectI.Create(i % 3 * 8, i / 3 * 8, 8, 8));
        byte[] jpeg = blocks.Encode(SKEncodedImageFormat.Jpeg, 100).ToArray();
        // A fresh temporary subdirectory keeps this file apart from other runs; it is overwritten
        // for each tag.
        string file = Path.Combine(Directory.CreateTempSubdirectory("orientation-").FullName, "photo.jpg");

        foreach ((ushort tag, Func<int, int, (int, int)> map) in mappings)
        {
            // An APP1 segment right after the start marker with one big-endian IFD entry: 0x0112 Orientation, SHORT.
            byte[] exif = [0xFF, 0xE1, 0, 34, .. "Exif\0\0"u8, .. "MM\0*"u8, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, (byte)tag, 0, 0, 0, 0, 0, 0];
            // The segment goes right after the two-byte JPEG start-of-image marker, ahead of the
            // encoded image data.
            File.WriteAllBytes(file, [.. jpeg[..2], .. exif, .. jpeg[2..]]);
            using SKBitmap stored = BitmapExtension.Open(file, true);
            using SKBitmap shown = BitmapExtension.Open(file, false);
            // Only tags 5 to 8 turn the picture on its side, so only they swap width and height.
            Assert.Equal(tag >= 5 ? new SKSizeI(h, w) : new SKSizeI(w, h), shown.GetSize());
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    (int dx, int dy) = map(x, y);
                    // Exact equality holds because both bitmaps decode the same bytes; JPEG loss
                    // is identical in each, and only the orientation step differs.
                    Assert.True(stored.GetPixel(x, y) == shown.GetPixel(dx, dy), $"orientation {tag}: ({x}, {y}) is not at ({dx}, {dy})");
                }
        }
    }

    [Fact]
    public void GetFormatFromString_ReadsTheStoredFormatNameAndFallsBackToJpeg()
    {
        // Every enum value must round-trip through its own name; any unrecognised name falls back
        // to Jpeg.
        foreach (SKEncodedImageFormat format in Enum.GetValues<SKEncodedImageFormat>())
            Assert.Equal(format, format.ToString().GetFormatFromString());
        Assert.Equal(SKEncodedImageFormat.Jpeg, "unknown".GetFormatFromString());
    }
}
