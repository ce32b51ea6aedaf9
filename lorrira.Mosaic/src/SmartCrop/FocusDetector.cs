using SkiaSharp;

namespace lorrira.Mosaic.SmartCrop;

/// <summary>
///     Finds the focus region of a picture for the smart crop.  The order of
///     <see cref="FocusSource"/> is faces, then objects, then saliency; no face
///     or object detector ships with the program, so the chain starts at its
///     last step, the saliency map of <see cref="SmartCropRules.FromSaliency"/>.
///     Keeps no state, so it may be called from many threads at once.
/// </summary>
public static class FocusDetector
{
    /// <summary>
    ///     Detects the focus region of a picture
    /// </summary>
    /// <param name="bitmap">Picture to analyse, it is only read</param>
    /// <returns>Focus region or null if the picture has no focus</returns>
    public static FocusRegion Detect(SKBitmap bitmap)
    {
        return SmartCropRules.FromSaliency(bitmap);
    }
}
