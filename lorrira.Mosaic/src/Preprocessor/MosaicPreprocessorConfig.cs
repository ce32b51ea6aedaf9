using lorrira.Mosaic.Database;
using SkiaSharp;

namespace lorrira.Mosaic.Preprocessor;

/// <summary>
/// Settings shared by all preprocessors: input, databases, use and spacing limits, and which
/// picture ratios may fill a tile.
/// </summary>
public class MosaicPreprocessorConfig
{
    private bool forceUseAllTiles;
    private bool ignoreExifData;
    private string? inputMaskName;
    private string inputName = string.Empty;
    private bool isDemo;
    private double maxRatioDiff = 0.5;
    private double maxRatioFactor;
    private int maxTileUseCount = 3;
    private int minTileEqualDistance;
    private int mosaicResolution;
    private string? previewFileName = null;
    private int previewResolution;
    private bool smartCrop;
    private List<MosaicDatabase> usedDatabases = new List<MosaicDatabase>();

    public bool ForceUseAllTiles
    {
        get => forceUseAllTiles;
        set => forceUseAllTiles = value;
    }

    public bool IgnoreExifData
    {
        get => ignoreExifData;
        set => ignoreExifData = value;
    }

    /// <summary>
    /// Picture whose non-white areas get no tiles; no file means no mask.
    /// </summary>
    public string? InputMaskName
    {
        get => inputMaskName;
        set => inputMaskName = value;
    }

    public string InputName
    {
        get => inputName;
        set => inputName = value;
    }

    public bool IsDemo
    {
        get => isDemo;
        set => isDemo = value;
    }

    /// <summary>
    /// Largest difference of tile and picture aspect (width / height), used while MaxRatioFactor
    /// is not set.
    /// </summary>
    public double MaxRatioDiff
    {
        get => maxRatioDiff;
        set => maxRatioDiff = value;
    }

    /// <summary>
    /// Largest factor between tile and picture aspect, e.g. 1.6 accepts a 4:3 picture on a 16:9
    /// tile; 0 leaves the check to MaxRatioDiff.
    /// </summary>
    public double MaxRatioFactor
    {
        get => maxRatioFactor;
        set => maxRatioFactor = value;
    }

    public int MaxTileUseCount
    {
        get => maxTileUseCount;
        set => maxTileUseCount = value;
    }

    public int MinTileEqualDistance
    {
        get => minTileEqualDistance;
        set => minTileEqualDistance = value;
    }

    /// <summary>
    /// Pixel count of the output picture.
    /// </summary>
    public int MosaicResolution
    {
        get => mosaicResolution;
        set => mosaicResolution = value;
    }

    public string? PreviewFileName
    {
        get => previewFileName;
        set => previewFileName = value;
    }

    public int PreviewResolution
    {
        get => previewResolution;
        set => previewResolution = value;
    }

    public bool SmartCrop
    {
        get => smartCrop;
        set => smartCrop = value;
    }

    public List<MosaicDatabase> UsedDatabases
    {
        get => usedDatabases;
        set => usedDatabases = value;
    }

    public bool AcceptsRatio(SKSizeI tileSize, SKSizeI pictureSize)
    {
        return AcceptsRatio((double)tileSize.Width / tileSize.Height, (double)pictureSize.Width / pictureSize.Height);
    }

    public bool AcceptsRatio(double tileRatio, double pictureRatio)
    {
        if (maxRatioFactor > 0)
            return Math.Max(tileRatio, pictureRatio) / Math.Min(tileRatio, pictureRatio) <= maxRatioFactor;
        return Math.Abs(tileRatio - pictureRatio) <= maxRatioDiff;
    }
}
