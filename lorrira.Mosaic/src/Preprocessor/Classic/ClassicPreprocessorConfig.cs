/*
 * Holds the settings ClassicPreprocessor reads beyond its base configuration: whether to crop the
 * input so the tile grid fits the output exactly, how many tiles to aim for, and the tile shape.
 */
using lorrira.Utils.Graphics;
using lorrira.Mosaic.Licensing;

namespace lorrira.Mosaic.Preprocessor.Classic;

public class ClassicPreprocessorConfig : MosaicPreprocessorConfig
{
    private bool cropInputBitmap = true;
    private int tileCount = 1000;
    private PictureFormat tileFormat = PictureFormat.Landscape;

    public bool CropInputBitmap
    {
        get => this.cropInputBitmap;
        set => this.cropInputBitmap = value;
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
