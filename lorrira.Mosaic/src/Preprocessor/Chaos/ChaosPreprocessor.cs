/*
 * Generates a random, overlapping tile layout for the mosaic. GetOptimizationData loads the input
 * at a working resolution and keeps drawing random tiles from GetRandomRenderInfo, recording each
 * kept tile's rotated footprint in a coverage mask, until no uncovered pixels remain and the
 * requested number of add-on tiles is placed. Each kept tile carries its render info and the
 * matching crop of the working image. The list then passes through the base masking step and fills
 * the returned queue.
 */
using lorrira.Mosaic.Database;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.Licensing;
using lorrira.Mosaic.Preprocessor.Random;
using lorrira.Utils.Graphics;
using lorrira.Utils.Localization;
using lorrira.Utils.Progress;
using lorrira.Utils.Threading;
using SkiaSharp;
using System.Diagnostics;

namespace lorrira.Mosaic.Preprocessor.Chaos;

public class ChaosPreprocessor : MosaicPreprocessor
{
    private RandomPreprocessorConfig config;
    /// <summary>
    /// One generator shared by every size, angle and position draw in GetRandomRenderInfo.
    /// </summary>
    protected System.Random random = new System.Random();

    public ChaosPreprocessor(RandomPreprocessorConfig config)
        : base(config)
    {
        this.config = config;
    }

    private string ObjectName
    {
        get
        {
            return "Preprocessor.Chaos";
        }
    }

    protected override ThreadQueue<OptimizationData> GetOptimizationData(
        PostprocessorData renderData,
        IProgressManager progressManager,
        IPreviewImageManager previewManager)
    {
        if (progressManager != null)
            progressManager.InitStart(LocalizationService.Instance.GetString(ObjectName, "iteratingTiles"), -1);

        SKBitmap bitmap = BitmapExtension.Open(renderData.InputName, config.IgnoreExifData);
        // The ratio is taken in floating point before truncation, so MosaicResolution 1000 and
        // MinTileResolution 400 give 2.5 and a working resolution of 1250.
        double scaling = (double)config.MosaicResolution / config.MinTileResolution;
        int resolution = (int)(500.0 * scaling);
        // The opened bitmap is disposed once its resized copy replaces it.
        using (SKBitmap openedBitmap = bitmap)
            bitmap = openedBitmap.Resize(resolution);
        // The coverage mask matches the working bitmap and starts fully transparent; opaque black
        // marks the covered area.
        SKBitmap coverageMask = new SKBitmap(bitmap.Width, bitmap.Height, false);
        coverageMask.Erase(SKColors.Transparent);
        List<OptimizationData> optimizationDatas = new List<OptimizationData>();

        renderData.OutputSize = BitmapExtension.GetSize(bitmap.GetSize(), config.MosaicResolution);
        // outputScaling maps working-image pixels to output pixels; tile positions drawn in output
        // space are divided by it to land on the mask.
        double outputScaling = BitmapExtension.GetScaling(bitmap.GetSize(), config.MosaicResolution);
        renderData.InputSize = bitmap.GetSize();

        // The loop runs while the last attempt placed no tile, while the mask still has alpha
        // pixels, or while add-on tiles remain to be placed. A miss sets placed back to false,
        // so placement ends right after a tile that leaves the mask fully covered and the
        // add-on quota met.
        bool placed = false;
        Stopwatch stopWatch = new Stopwatch();
        stopWatch.Start();
        int addOnCount = 0;
        while (!placed || coverageMask.HasAlphaPixel() || addOnCount < config.AddOnTileCount)
        {
            if (progressManager != null && progressManager.IsTerminated)
                break;

            OptimizationData optimizationData = new OptimizationData();
            optimizationData.RenderInfo = GetRandomRenderInfo(renderData.OutputSize);
            // For example, with outputScaling 4, a tile at (400, 200) sized 120x80 maps to (100,
            // 50) sized 30x20; the int casts truncate toward zero, so x = -5 maps to -1.
            SKRectI rect = MySkiaExtensions.ToSKRect(
                (int)(optimizationData.RenderInfo.Position.X / outputScaling),
                (int)(optimizationData.RenderInfo.Position.Y / outputScaling),
                (int)(optimizationData.RenderInfo.Size.Width / outputScaling),
                (int)(optimizationData.RenderInfo.Size.Height / outputScaling));
            bool hasAlphaPixel;
            using (SKBitmap coveredRect = coverageMask.GetBitmapRect(rect))
                hasAlphaPixel = coveredRect.HasAlphaPixel();
            // A tile is kept if it touches any uncovered pixel, or, while add-on tiles remain,
            // even when it covers nothing new; only the second kind counts toward addOnCount.
            if (hasAlphaPixel || addOnCount < config.AddOnTileCount)
            {
                if (!hasAlphaPixel)
                {
                    addOnCount++;
                }
                placed = true;
                // An opaque black rectangle the size of the mask rect is rotated by the tile angle
                // and resized back to rect.Size, so the mask records the rotated shape within the
                // tile's bounds.
                SKBitmap tempBitmap = new SKBitmap(rect.Width, rect.Height, false);
                using (SKCanvas canvas = new SKCanvas(tempBitmap))
                {
                    canvas.Clear(SKColors.Transparent);
                    SKPaint paint = new SKPaint();
                    paint.Color = SKColors.Black;
                    using (paint)
                        canvas.DrawRect(new SKRect(0, 0, tempBitmap.Width, tempBitmap.Height), paint);
                }
                using (SKBitmap rectBitmap = tempBitmap)
                using (SKBitmap rotatedBitmap = rectBitmap.Rotate(optimizationData.RenderInfo.Angle))
                    tempBitmap = rotatedBitmap.Resize(rect.Size, true);
                coverageMask.DrawOverlayBitmap(tempBitmap, rect.Location);
                tempBitmap.Dispose();
                // The preview refreshes at most once every 200 ms of placement time.
                if (previewManager != null && stopWatch.ElapsedMilliseconds > 200)
                {
                    previewManager.ShowBitmap(coverageMask);
                    stopWatch.Reset();
                    stopWatch.Start();
                }

                // The reference crop is taken from the working bitmap at the same unrotated rect
                // as the mask footprint.
                optimizationData.ReferenceBitmap = bitmap.GetBitmapRect(rect);
                optimizationDatas.Add(optimizationData);
                if (progressManager != null)
                    progressManager.Progress(LocalizationService.Instance.GetString(ObjectName, "iteratingTilesCount", new object[] { optimizationDatas.Count }));
            }
            else
            {
                placed = false;
            }
        }
        optimizationDatas = GetMaskedOptimizationData(renderData, optimizationDatas);

        // Capacity is int.MaxValue, so every tile is enqueued here up front.
        ThreadQueue<OptimizationData> optimizationQueue = new ThreadQueue<OptimizationData>(int.MaxValue, progressManager);
        for (int i = 0; i < optimizationDatas.Count; i++)
            optimizationQueue.Enqueue(optimizationDatas[i]);

        if (progressManager != null)
        {
            stopWatch.Stop();
            progressManager.End();
            progressManager.DisplayLine(LocalizationService.Instance.GetString(ObjectName, "iteratingTilesDone", new object[] { optimizationQueue.Count }));
        }

        return optimizationQueue;
    }

    /// <summary>
    /// Random.Next excludes its upper bound, so sizes and angles fall below the configured maximum,
    /// and the position ranges from minus the tile size up to just inside the output, letting tiles
    /// start partly outside the left or top edge.
    /// </summary>
    private RenderInfo GetRandomRenderInfo(SKSizeI outputSize)
    {
        RenderInfo renderInformation = new RenderInfo();
        SKSizeI minTileSize = new SKSizeI(1, 1).GetSize(config.MinTileResolution);
        SKSizeI maxTileSize = new SKSizeI(1, 1).GetSize(config.MaxTileResolution);
        renderInformation.Size = new SKSizeI(
            random.Next(minTileSize.Width, maxTileSize.Width),
            random.Next(minTileSize.Height, maxTileSize.Height));
        renderInformation.Angle = random.Next(config.MinTileAngle, config.MaxTileAngle);
        renderInformation.Position = new SKPointI(
            random.Next(-renderInformation.Size.Width, outputSize.Width),
            random.Next(-renderInformation.Size.Height, outputSize.Height));
        renderInformation.CropTile = false;
        return renderInformation;
    }
}
