/*
 * Part-rendering settings layered on the complete-render settings: where part files go, how they
 * are named, and how large each part is.
 */
using lorrira.Mosaic.Postprocessor.Complete;
using SkiaSharp;

namespace lorrira.Mosaic.Postprocessor.Part;

public class PartRenderConfig : CompleteRenderConfig
{
    private string directory;
    /// <summary>
    /// Part file name mask: {0} is the column index, {1} the row index and {2} the output name's
    /// extension with its dot, so column 3, row 1 with a .png output gives 3_1.png.
    /// </summary>
    private string fileNameMask = "{0}_{1}{2}";
    /// <summary>
    /// When true, parts on the right and bottom edges keep the full PartSize instead of being
    /// trimmed to the output edge.
    /// </summary>
    private bool forcePartSize;
    /// <summary>
    /// Default part size; ZoomifyRenderer replaces it with 256x256 before it renders.
    /// </summary>
    private SKSizeI partSize = new SKSizeI(257, 257);

    public string Directory
    {
        get => directory;
        set => directory = value;
    }

    public string FileNameMask
    {
        get => fileNameMask;
        set => fileNameMask = value;
    }

    public bool ForcePartSize
    {
        get => forcePartSize;
        set => forcePartSize = value;
    }

    public SKSizeI PartSize
    {
        get => partSize;
        set => partSize = value;
    }
}
