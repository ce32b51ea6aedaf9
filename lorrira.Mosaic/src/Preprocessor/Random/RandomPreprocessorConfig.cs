namespace lorrira.Mosaic.Preprocessor.Random;

/// <summary>
/// Settings for the random layouts (Chaos, Collage): tile angle and tile resolution ranges, and
/// how many tiles to add once the output is covered.
/// </summary>
public class RandomPreprocessorConfig : MosaicPreprocessorConfig
{
    private int addOnTileCount;
    private int maxTileAngle;
    private int maxTileResolution;
    private int minTileAngle;
    private int minTileResolution;

    public int AddOnTileCount
    {
        get => addOnTileCount;
        set => addOnTileCount = value;
    }

    public int MaxTileAngle
    {
        get => maxTileAngle;
        set => maxTileAngle = value;
    }

    /// <summary>
    /// Pixel count of the largest tile.
    /// </summary>
    public int MaxTileResolution
    {
        get => maxTileResolution;
        set => maxTileResolution = value;
    }

    public int MinTileAngle
    {
        get => minTileAngle;
        set => minTileAngle = value;
    }

    /// <summary>
    /// Pixel count of the smallest tile.
    /// </summary>
    public int MinTileResolution
    {
        get => minTileResolution;
        set => minTileResolution = value;
    }
}
