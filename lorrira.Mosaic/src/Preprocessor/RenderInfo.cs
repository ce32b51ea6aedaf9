using lorrira.Mosaic.Database;
using lorrira.Utils.Graphics;
using SkiaSharp;

namespace lorrira.Mosaic.Preprocessor;

/// <summary>
/// One tile of the output: its place, size and angle, and the database picture that fills it.
/// </summary>
public class RenderInfo
{
    private float angle;
    private double cropCenterX = 0.5;
    private double cropCenterY = 0.5;
    private bool cropTile;
    private MosaicDatabase database = null!;
    private int databaseIndex = -1;
    private int databaseItemIndex = -1;
    private SKPointI position;
    private SKSizeI size;

    public float Angle
    {
        get => angle;
        set => angle = value;
    }

    /// <summary>
    /// Relative horizontal centre (0..1) of the picture part a cropped tile shows.
    /// </summary>
    public double CropCenterX
    {
        get => cropCenterX;
        set => cropCenterX = value;
    }

    /// <summary>
    /// Relative vertical centre (0..1) of the picture part a cropped tile shows.
    /// </summary>
    public double CropCenterY
    {
        get => cropCenterY;
        set => cropCenterY = value;
    }

    /// <summary>
    /// True: the picture is cut to the tile's format; false: it keeps its own aspect.
    /// </summary>
    public bool CropTile
    {
        get => cropTile;
        set => cropTile = value;
    }

    public MosaicDatabase Database
    {
        get => database;
        set => database = value;
    }

    public int DatabaseIndex
    {
        get => databaseIndex;
        set => databaseIndex = value;
    }

    public DatabaseItem DatabaseItem => database.Items[databaseItemIndex];

    public int DatabaseItemIndex
    {
        get => databaseItemIndex;
        set => databaseItemIndex = value;
    }

    public PictureFormat PictureFormat => new PictureFormat(size.Width, size.Height);

    public SKPointI Position
    {
        get => position;
        set => position = value;
    }

    public SKSizeI Size
    {
        get => size;
        set => size = value;
    }

    /// <summary>
    /// The picture while it is rendered; null otherwise.
    /// </summary>
    public SKBitmap? SKBitmap { get; set; }

    public void LoadDatabaseBitmap()
    {
        SKBitmap = DatabaseItem.BitmapStorage.GetBitmap();
    }

    public void UnloadDatabaseBitmap()
    {
        SKBitmap?.Dispose();
        SKBitmap = null;
    }
}
