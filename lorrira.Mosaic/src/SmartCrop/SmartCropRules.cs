using SkiaSharp;
using lorrira.Mosaic.Defines;
using lorrira.Utils.Graphics;

namespace lorrira.Mosaic.SmartCrop;

/// <summary>
///     Reduction of detection and saliency results to at most one focus
///     region per picture.  Purely deterministic, no database needed.
/// </summary>
public static class SmartCropRules
{
    /// <summary>
    /// Minimum confidence a face detection needs to count as salient
    /// </summary>
    public const float FaceMinScore = 0.5f;

    /// <summary>
    /// Minimum confidence a detected object needs to count as salient
    /// </summary>
    public const float ObjectMinScore = 0.4f;

    /// <summary>
    /// Objects below this fraction of the largest one in the picture are
    /// treated as background
    /// </summary>
    public const float ObjectMinRelativeArea = 0.3f;

    /// <summary>
    /// Fractional border kept around salient object boxes
    /// </summary>
    public const float ObjectMargin = 0.05f;

    /// <summary>
    /// Face detection picks up background faces (statues, portraits, crowd
    /// members) as salient.  Faces below this fraction of the biggest face
    /// are no longer part of the focus region.
    /// </summary>
    public const float FaceMinRelativeSize = 0.35f;

    /// <summary>
    /// Minimum relative height of a face bounding box to take part at all
    /// </summary>
    public const float FaceMinHeight = 0.015f;

    /// <summary>
    /// Factor pulling the saliency centroid towards the picture center, so
    /// that <see cref="FocusSource.Saliency"/> focus regions stay moderate.
    /// </summary>
    public const double SaliencyDamping = 0.5;

    /// <summary>
    /// Longer image side the saliency map is computed at
    /// </summary>
    public const int SaliencySize = 96;

    /// <summary>
    /// Where to place a face focus region that fits into the crop frame.
    /// 0.5 centers it, 0.0 aligns the top edge, 1.0 the bottom edge.
    /// Slightly above center - long shot heads are usually in the upper
    /// third of the frame.
    /// </summary>
    public const double FaceVerticalBias = 0.45;

    /// <summary>
    /// Object categories treated as salient content
    /// </summary>
    public static readonly string[] ObjectCategories = ["person", "dog", "cat", "horse", "bird"];

    /// <summary>
    ///     Reduces face detection results to a single focus region.
    ///     Faces of a few percent of the picture height are too small for a
    ///     deliberate framing decision and would pull the region between
    ///     several people, so they are filtered out first.  All remaining
    ///     faces are merged into one bounding box.
    /// </summary>
    /// <param name="faces">Face detection results</param>
    /// <returns>Focus region or null if no face survived the filters</returns>
    public static FocusRegion FromFaces(IReadOnlyList<DetectedBox> faces)
    {
        List<DetectedBox> kept = faces.Where(f => f.Score >= FaceMinScore && f.Height >= FaceMinHeight && f.Width > 0).ToList();
        if (kept.Count == 0)
            return null;
        float maxHeight = kept.Max(f => f.Height);
        float x0 = 1f, y0 = 1f, x1 = 0f, y1 = 0f;
        foreach (DetectedBox face in kept.Where(f => f.Height >= maxHeight * FaceMinRelativeSize))
        {
            x0 = Math.Min(x0, face.X - face.Width * 0.25f);
            x1 = Math.Max(x1, face.X + face.Width * 1.25f);
            y0 = Math.Min(y0, face.Y - face.Height * 0.6f);
            y1 = Math.Max(y1, face.Y + face.Height * 1.3f);
        }
        return new FocusRegion(Clamp01(x0), Clamp01(y0), Clamp01(x1), Clamp01(y1), FocusSource.Faces);
    }

    /// <summary>
    ///     Reduces object detection results to a single focus region.
    ///     Detections of salient categories that are large relative to the
    ///     biggest one are grouped, small background detections are left out.
    /// </summary>
    /// <param name="objects">Object detection results</param>
    /// <returns>Focus region or null if no salient object was detected</returns>
    public static FocusRegion FromObjects(IReadOnlyList<DetectedBox> objects)
    {
        List<DetectedBox> kept = objects.Where(o => o.Score >= ObjectMinScore && ObjectCategories.Contains(o.Category) && o.Width > 0 && o.Height > 0).ToList();
        if (kept.Count == 0)
            return null;
        float maxArea = kept.Max(o => o.Width * o.Height);
        float x0 = 1f, y0 = 1f, x1 = 0f, y1 = 0f;
        foreach (DetectedBox obj in kept.Where(o => o.Width * o.Height >= maxArea * ObjectMinRelativeArea))
        {
            x0 = Math.Min(x0, obj.X - obj.Width * ObjectMargin);
            x1 = Math.Max(x1, obj.X + obj.Width * (1f + ObjectMargin));
            y0 = Math.Min(y0, obj.Y - obj.Height * ObjectMargin);
            y1 = Math.Max(y1, obj.Y + obj.Height * (1f + ObjectMargin));
        }
        return new FocusRegion(Clamp01(x0), Clamp01(y0), Clamp01(x1), Clamp01(y1), FocusSource.Objects, true);
    }

    /// <summary>
    ///     Reduces a saliency map to a single point focus region
    /// </summary>
    /// <param name="bitmap">Picture to analyse</param>
    /// <returns>Focus region or null if the picture is too small or has no detail</returns>
    public static FocusRegion FromSaliency(SKBitmap bitmap)
    {
        if (bitmap == null || bitmap.Width < 3 || bitmap.Height < 3)
            return null;
        double scale = (double)SaliencySize / Math.Max(bitmap.Width, bitmap.Height);
        int width = Math.Max(3, (int)Math.Round(bitmap.Width * scale));
        int height = Math.Max(3, (int)Math.Round(bitmap.Height * scale));
        SKColor[] pixels;
        using (SKBitmap resized = bitmap.Resize(new SKSizeI(width, height)))
        {
            pixels = resized.Pixels;
        }
        float[] gray = new float[width * height];
        for (int i = 0; i < gray.Length; i++)
        {
            gray[i] = .299f * pixels[i].Red + .587f * pixels[i].Green + .114f * pixels[i].Blue;
        }
        double weightSum = 0, centroidX = 0, centroidY = 0;
        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                int i = y * width + x;
                double residual = Math.Abs(gray[i + 1] - gray[i - 1]) + Math.Abs(gray[i + width] - gray[i - width]);
                weightSum += residual;
                centroidX += residual * x;
                centroidY += residual * y;
            }
        }
        if (weightSum <= 0)
            return null;
        float cx = (float)(.5 + ((centroidX / weightSum + .5) / width - .5) * SaliencyDamping);
        float cy = (float)(.5 + ((centroidY / weightSum + .5) / height - .5) * SaliencyDamping);
        return new FocusRegion(cx, cy, cx, cy, FocusSource.Saliency);
    }

    /// <summary>
    ///     Computes the relative position a crop centers on its picture from a
    ///     single focus region.  A region that is larger than the crop window
    ///     along an axis is centered on that axis, or aligned to its start if
    ///     it overflows at the top; smaller regions are placed by the bias.
    /// </summary>
    /// <param name="imageAspect">Aspect ratio (width / height, > 0) of the picture</param>
    /// <param name="cropAspect">Aspect ratio (width / height, > 0) of the crop</param>
    /// <param name="focus">Focus region of the picture</param>
    /// <param name="zoom">
    /// Extra zoom of the crop picture, 1.0 is no zoom.  The relative crop
    /// window is the aspect based window divided by the zoom.
    /// </param>
    /// <returns>Relative center, each 0..1; (0.5, 0.5) if no focus or a degenerate aspect ratio is given</returns>
    public static (double X, double Y) ComputeRelCenter(double imageAspect, double cropAspect, FocusRegion focus, double zoom = 1)
    {
        if (focus == null || !(imageAspect > 0) || !(cropAspect > 0))
            return (.5, .5);
        double winX, winY;
        if (imageAspect > cropAspect)
        {
            winX = cropAspect / imageAspect;
            winY = 1;
        }
        else
        {
            winX = 1;
            winY = imageAspect / cropAspect;
        }
        double zoomRatio = zoom > 0 ? zoom : 1;
        winX /= zoomRatio;
        winY /= zoomRatio;
        return (PositionAxis(focus.X0, focus.X1, winX, .5, false), PositionAxis(focus.Y0, focus.Y1, winY, focus.Source == FocusSource.Faces ? FaceVerticalBias : .5, focus.OverflowTop));
    }

    /// <summary>
    ///     Like the aspect based overload, using a crop picture format
    /// </summary>
    /// <param name="imageSize">Size of the picture</param>
    /// <param name="cropFormat">Picture format of the crop</param>
    /// <param name="focus">Focus region of the picture</param>
    /// <returns>Relative center, each 0..1</returns>
    public static (double X, double Y) ComputeRelCenter(SKSizeI imageSize, PictureFormat cropFormat, FocusRegion focus)
    {
        if (imageSize.Width <= 0 || imageSize.Height <= 0)
            return (.5, .5);
        return ComputeRelCenter((double)imageSize.Width / imageSize.Height, cropFormat.AspectRatio, focus, 1);
    }

    private static float Clamp01(float v)
    {
        return Math.Clamp(v, 0, 1);
    }

    private static double PositionAxis(double a, double b, double win, double bias, bool overflowStart)
    {
        if (win >= 1)
            return .5;
        double min = Math.Min(a, b), max = Math.Max(a, b), midpoint = (min + max) / 2;
        double start;
        if (max - min <= win)
        {
            start = midpoint - bias * win;
            start = Math.Min(Math.Max(start, max - win), min);
        }
        else if (overflowStart)
        {
            start = min;
        }
        else
        {
            start = midpoint - win / 2;
        }
        start = Math.Min(Math.Max(start, 0), 1 - win);
        return start + win / 2;
    }
}
