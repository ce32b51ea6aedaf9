using lorrira.Utils.Graphics;
using SkiaSharp;

namespace RapidMosaic.Tests.Utils;

public class BitmapExtensionTests
{
    /// <summary>Left half red, right half blue.</summary>
    private static SKBitmap RedBlue(int width, int height)
    {
        var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        bitmap.Erase(SKColors.Red);
        bitmap.Erase(SKColors.Blue, SKRectI.Create(width / 2, 0, width / 2, height));
        return bitmap;
    }

    private static void AssertColor(SKColor expected, SKColor actual, int tolerance = 1)
    {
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
        AssertColor(SKColors.Red, scaled.GetPixel(0, 1));
        AssertColor(SKColors.Blue, scaled.GetPixel(3, 0));

        // 16x8 into 16x16 keeps 2:1: the picture fills rows 4..11, the bands above and below stay clear.
        using SKBitmap boxed = input.Resize(new SKSizeI(16, 16), true);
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
        Assert.Equal(new SKSizeI(8, 4), shorter.GetSize());
        Assert.Equal(new SKSizeI(4, 2), fitMax.GetSize());
    }

    [Fact]
    public void Crop_ToFormat_CentresOrFollowsTheCentreClampedInside()
    {
        using SKBitmap input = RedBlue(8, 4);

        using SKBitmap centred = input.Crop(new PictureFormat(1, 1));
        Assert.Equal(new SKSizeI(4, 4), centred.GetSize());
        AssertColor(SKColors.Red, centred.GetPixel(1, 0), 0);
        AssertColor(SKColors.Blue, centred.GetPixel(2, 3), 0);

        // A centre at the left edge moves the crop inward to x 0..3: all red.
        using SKBitmap left = input.Crop(new PictureFormat(1, 1), 0.0, 0.5);
        Assert.Equal(new SKSizeI(4, 4), left.GetSize());
        AssertColor(SKColors.Red, left.GetPixel(3, 2), 0);
    }

    [Fact]
    public void ApplyColorEffect_BlackWhiteAndSepiaRecolourOpaqueAndTranslucentPixels()
    {
        using var input = new SKBitmap(2, 1, SKColorType.Bgra8888, SKAlphaType.Premul);
        input.SetPixel(0, 0, new SKColor(200, 100, 50));
        input.SetPixel(1, 0, new SKColor(200, 100, 50, 128));

        // Gray = 0.3 R + 0.59 G + 0.11 B = 124; sepia keeps it in red, 0.95 in green, 0.82 in blue.
        using SKBitmap gray = input.ApplyColorEffect(ColorEffects.BlackWhite);
        AssertColor(new SKColor(124, 124, 124), gray.GetPixel(0, 0));
        AssertColor(new SKColor(124, 124, 124, 128), gray.GetPixel(1, 0), 3);

        using SKBitmap sepia = input.ApplyColorEffect(ColorEffects.Sepia);
        AssertColor(new SKColor(124, 117, 101), sepia.GetPixel(0, 0));
        AssertColor(new SKColor(124, 117, 101, 128), sepia.GetPixel(1, 0), 3);

        Assert.Same(input, input.ApplyColorEffect(ColorEffects.None));
    }

    [Fact]
    public void GetFormatFromString_ReadsTheStoredFormatNameAndFallsBackToJpeg()
    {
        foreach (SKEncodedImageFormat format in Enum.GetValues<SKEncodedImageFormat>())
            Assert.Equal(format, format.ToString().GetFormatFromString());
        Assert.Equal(SKEncodedImageFormat.Jpeg, "unknown".GetFormatFromString());
    }
}
