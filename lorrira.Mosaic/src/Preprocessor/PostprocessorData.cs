using lorrira.Utils.Graphics;
using SkiaSharp;

namespace lorrira.Mosaic.Preprocessor;

/// <summary>
/// Result of a preprocessor: where each picture goes on an output of OutputSize, and the input
/// picture (cut to CropRect) the renderer can draw behind or blend over the tiles.
/// </summary>
public class PostprocessorData
{
    private SKRectI cropRect = SKRectI.Empty;
    private List<string> dataBaseFileNames = new List<string>();
    private string? inputMaskName;
    private string inputName = string.Empty;
    private SKSizeI inputSize;
    private SKSizeI outputSize;
    private List<RenderInfo> renderInformation = new List<RenderInfo>();

    /// <summary>
    /// Part of the input picture (in its own pixels) the output shows; empty for all of it.
    /// </summary>
    public SKRectI CropRect
    {
        get => cropRect;
        set => cropRect = value;
    }

    public List<string> DataBaseFileNames
    {
        get => dataBaseFileNames;
        set => dataBaseFileNames = value;
    }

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

    /// <summary>
    /// Size of the working copy of the input the preprocessor compared against.
    /// </summary>
    public SKSizeI InputSize
    {
        get => inputSize;
        set => inputSize = value;
    }

    public SKSizeI OutputSize
    {
        get => outputSize;
        set => outputSize = value;
    }

    public List<RenderInfo> RenderInformation
    {
        get => renderInformation;
        set => renderInformation = value;
    }

    /// <summary>
    /// Opens the input picture and cuts it to CropRect.
    /// </summary>
    public SKBitmap GetInputBitmap(bool ignoreExifData)
    {
        SKBitmap bitmap = BitmapExtension.Open(inputName, ignoreExifData);
        if (cropRect.IsEmpty)
            return bitmap;

        SKBitmap cropped = bitmap.Crop(cropRect);
        if (cropped != bitmap)
            bitmap.Dispose();
        return cropped;
    }
}
