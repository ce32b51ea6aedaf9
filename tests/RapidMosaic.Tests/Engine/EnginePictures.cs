/*
 * Helpers that write small generated pictures to disk and build a loaded MosaicDatabase of 48 x 48
 * single-colour photos. They also find a photo's item index by file name and compare colours per
 * channel within a tolerance. Database names the photos photo0.jpg, photo1.jpg and so on by their
 * position in the colour list, and IndexOf relies on that naming to find photo n's item.
 */
using lorrira.Mosaic.Database;
using lorrira.Utils.Graphics;
using SkiaSharp;

namespace RapidMosaic.Tests.Engine;

/// <summary>
/// Small generated pictures and tile databases for the engine tests.
/// </summary>
internal static class EnginePictures
{
    public static string Save(string path, int width, int height, Action<SKCanvas> draw)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
            draw(canvas);
        // Any path not ending in .png is written as JPEG, at quality 100.
        var format = path.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
        using var data = bitmap.Encode(format, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    public static string Solid(string path, int width, int height, SKColor color) =>
        Save(path, width, height, canvas => canvas.Clear(color));

    /// <summary>
    /// A database of square single-colour photos, one per colour, in that order.
    /// </summary>
    public static MosaicDatabase Database(string folder, params SKColor[] colors)
    {
        // The index i from Select gives each photo its file name, so the order of colors is kept
        // in the names.
        string[] files = colors.Select((color, i) => Solid(Path.Combine(folder, $"photo{i}.jpg"), 48, 48, color)).ToArray();
        var database = new MosaicDatabase(Path.Combine(folder, "tiles.fmedb2"));
        string[] errors = [];
        database.Add(files, 48 * 48, true, false, ref errors, null, null, ColorEffects.None);
        database.Load();
        return database;
    }

    /// <summary>
    /// FindIndex returns -1 when no item came from that photo.
    /// </summary>
    public static int IndexOf(MosaicDatabase database, int photo) =>
        database.Items.FindIndex(item => Path.GetFileName(item.Metadata.OriginalFileName) == $"photo{photo}.jpg");

    public static void AssertColor(SKColor expected, SKColor actual, int tolerance = 12)
    {
        // Alpha is not compared. For example, expected (255,0,0) and actual (245,8,3) pass at the
        // default 12, while an actual Red of 240 fails.
        Assert.True(Math.Abs(expected.Red - actual.Red) <= tolerance
            && Math.Abs(expected.Green - actual.Green) <= tolerance
            && Math.Abs(expected.Blue - actual.Blue) <= tolerance, $"expected {expected}, got {actual}");
    }
}
