/*
 * Holds the settings DetailPreprocessor reads beyond its base configuration: tile count and shape
 * for the initial grid, plus the noise threshold and the number of refinement rounds.
 */
using lorrira.Utils.Graphics;
using lorrira.Mosaic.Licensing;

namespace lorrira.Mosaic.Preprocessor.Classic;

public class DetailPreprocessorConfig : MosaicPreprocessorConfig
{
    private bool cropInputBitmap = true;
    /// <summary>
    /// Compared against the sums from CalculateNoise; tiles scoring above it are split into
    /// quarters.
    /// </summary>
    private int maxNoise = 150;
    /// <summary>
    /// Also scales the resize target, since each round can turn one tile into four, i.e. 4^3 = 64
    /// per tile by default.
    /// </summary>
    private int maxRefiningSteps = 3;
    private int tileCount = 1000;
    private PictureFormat tileFormat = PictureFormat.Landscape;

    public bool CropInputBitmap
    {
        get => this.cropInputBitmap;
        set => this.cropInputBitmap = value;
    }

    public int MaxNoise
    {
        get => this.maxNoise;
        set => this.maxNoise = value;
    }

    public int MaxRefiningSteps
    {
        get => this.maxRefiningSteps;
        set => this.maxRefiningSteps = value;
    }

    public int TileCount
    {
        get => this.tileCount;
        set => this.tileCount = value;
    }

    public PictureFormat TileFormat
    {
        get => this.tileFormat;
        set => this.tileFormat = value;
    }
}
