/*
 * Extends the part-rendering settings with a tile grid count, held as an integer point, and a
 * floating-point tile ratio, both stored as given.
 */
using SkiaSharp;

namespace lorrira.Mosaic.Postprocessor.Part;

public class DeepZoomRenderConfig : PartRenderConfig
{
    private SKPointI tileCount;
    private double tileRatio;

    public SKPointI TileCount
    {
        get => tileCount;
        set => tileCount = value;
    }

    public double TileRatio
    {
        get => tileRatio;
        set => tileRatio = value;
    }
}
