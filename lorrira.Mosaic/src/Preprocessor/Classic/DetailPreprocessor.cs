/*
 * Builds tile jobs for a mosaic whose tiles get smaller where the picture is busy.
 * GetOptimizationData lays an even grid and gives each tile a reference patch. It scores each
 * tile's noise by splitting it two by two and summing color differences between consecutive parts,
 * and shuffles the tiles. Then, for up to MaxRefiningSteps rounds, every tile scoring above
 * MaxNoise is replaced by its four quarters, each scored the same way. The result is masked and
 * queued, while SetReferenceBitmap and SplitOptimizationData supply patches and sub-tiles for both
 * stages.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using lorrira.Mosaic.Database;
using lorrira.Utils.Graphics;
using lorrira.Utils.Localization;
using lorrira.Utils.Progress;
using lorrira.Utils.Threading;

namespace lorrira.Mosaic.Preprocessor.Classic;

public class DetailPreprocessor : MosaicPreprocessor
{
    private DetailPreprocessorConfig config;
    /// <summary>
    /// Columns and rows of the initial, unrefined grid; sub-tiles added by refinement are not
    /// counted here.
    /// </summary>
    private SKPointI tileCount = new (0, 0);
    private SKSizeI tileSize;

    public DetailPreprocessor(DetailPreprocessorConfig config) : base(config)
    {
        this.config = config;
    }

    public SKPointI TileCount
    {
        get => tileCount;
        set => tileCount = value;
    }

    public SKSizeI TileSize
    {
        get => tileSize;
        set => tileSize = value;
    }
    
    private string ObjectName => "Preprocessor.Detail";
    
    protected override ThreadQueue<OptimizationData> GetOptimizationData(PostprocessorData renderData, IProgressManager? progressManager, IPreviewImageManager? previewManager)
    {
        int refinementFactor = 2; // Every tile is split into factor^2 other tiles
        // The resize target counts the base tiles plus the most sub-tiles refinement could produce
        // per tile: with the defaults it is 200 * (1000 + 1000 * 2^6) = 13,000,000.
        var inputBitmap = BitmapExtension.Open(renderData.InputName, config.IgnoreExifData);
        // try to create a bitmap that fits best
        var resolution = 200 * (config.TileCount + config.TileCount * (int)System.Math.Pow(refinementFactor, refinementFactor * config.MaxRefiningSteps));
        using (var openedBitmap = inputBitmap)
            inputBitmap = openedBitmap.Resize(resolution);
        renderData.OutputSize = BitmapExtension.GetSize(inputBitmap.GetSize(), config.MosaicResolution);
        var scaling = BitmapExtension.GetScaling(inputBitmap.GetSize(), config.MosaicResolution);
        
        renderData.InputSize = inputBitmap.GetSize();
        // Tile area and grid counts are derived the same way as in ClassicPreprocessor, e.g. a
        // 4000 x 3000 output and 1000 tiles give an area of 12000.
        var averageTileSize = renderData.OutputSize.Height * renderData.OutputSize.Width / config.TileCount;
        tileSize = BitmapExtension.GetSize(config.TileFormat, averageTileSize);
        tileCount.X = (int)System.Math.Ceiling((double)renderData.OutputSize.Width / tileSize.Width);
        tileCount.Y = (int)System.Math.Ceiling((double)renderData.OutputSize.Height / tileSize.Height);

        progressManager?.InitStart(LocalizationService.Instance.GetString(this.ObjectName, "iteratingTiles"), tileCount.X * tileCount.Y);
        var optimizationDataList = new List<OptimizationData>();
        var rand = new System.Random();
        for (int x = 0; x < tileCount.X; x++)
            for (int y = 0; y < tileCount.Y; y++)
            {
                progressManager?.Progress();
                var optimizationData = new OptimizationData();
                optimizationData.RenderInfo = new RenderInfo();
                optimizationData.RenderInfo.Position = new SKPointI(x * tileSize.Width, y * tileSize.Height);
                optimizationData.RenderInfo.Size = tileSize;
                optimizationData.RenderInfo.Angle = 0;
                optimizationData.RenderInfo.CropTile = true;
                // The reference patch comes from dividing the tile's output rectangle by scaling.
                SetReferenceBitmap(optimizationData, inputBitmap, scaling);
                // The four quarters made here exist only to score the tile and are then dropped;
                // their AverageColor values feed CalculateNoise.
                optimizationData.Noise = CalculateNoise(SplitOptimizationData(optimizationData, inputBitmap, scaling, refinementFactor, refinementFactor));
                if (optimizationDataList.Count > 0)
                    optimizationDataList.Insert(rand.Next(0, optimizationDataList.Count + 1), optimizationData);
                else
                    optimizationDataList.Add(optimizationData);
            }

        // now refine the ones with the greatest noise
        for (int steps = 0; steps < config.MaxRefiningSteps; steps++)
        {
            // Walking backwards means RemoveAt(i) shifts only entries already visited. Quarters
            // appended at the end lie past the start index, so they are examined only in the next
            // round.
            for (int i = optimizationDataList.Count - 1; i >= 0; i--)
            {
                // The comparison is strictly greater, so a tile scoring exactly MaxNoise is kept.
                if (optimizationDataList[i].Noise > config.MaxNoise)
                {
                    var splitData = SplitOptimizationData(optimizationDataList[i], inputBitmap, scaling, refinementFactor, refinementFactor);
                    for (int j = 0; j < splitData.Count; j++)
                    {
                        splitData[j].Noise = CalculateNoise(SplitOptimizationData(splitData[j], inputBitmap, scaling, refinementFactor, refinementFactor));
                        // Sub-tiles are appended rather than inserted at random, so they follow
                        // the shuffled base tiles in the queue.
                        optimizationDataList.Add(splitData[j]);
                    }
                    // The parent is removed only after its quarters were added, so each split
                    // replaces one entry with four.
                    optimizationDataList.RemoveAt(i);
                }
            }
        }

        optimizationDataList = GetMaskedOptimizationData(renderData, optimizationDataList);

        var threadQueue = new ThreadQueue<OptimizationData>(int.MaxValue, progressManager);
        for (int i = 0; i < optimizationDataList.Count; i++)
            threadQueue.Enqueue(optimizationDataList[i]);

        progressManager?.End();
        return threadQueue;
    }
    
    /// <summary>
    /// Sums GetColorDifference over consecutive pairs in list order. For a 2 by 2 split the order
    /// is top-left, bottom-left, top-right, bottom-right, giving three differences. Empty or
    /// single-entry lists score 0.
    /// </summary>
    private static double CalculateNoise(List<OptimizationData> optimizationDataList)
    {
        var result = 0.0;
        for (int i = 1; i < optimizationDataList.Count; i++)
        {
            result += BitmapExtension.GetColorDifference(optimizationDataList[i - 1].AverageColor, optimizationDataList[i].AverageColor);
        }
        return result;
    }

    /// <summary>
    /// Casting truncates each coordinate after dividing by scaling, so patch edges round toward
    /// zero.
    /// </summary>
    private static void SetReferenceBitmap(OptimizationData optimizationData, SKBitmap inputBitmap, double scaling)
    {
        var bitmapRectForReference = MySkiaExtensions.ToSKRect((int)(optimizationData.RenderInfo.Position.X / scaling),
            (int)(optimizationData.RenderInfo.Position.Y / scaling),
            (int)(optimizationData.RenderInfo.Size.Width / scaling),
            (int)(optimizationData.RenderInfo.Size.Height / scaling));
        optimizationData.ReferenceBitmap = inputBitmap.GetBitmapRect(bitmapRectForReference);
    }

    /// <summary>
    /// Child size is rounded up: a 125 by 100 tile split 2 by 2 yields 63 by 50 children at x
    /// offsets 0 and 63 and y offsets 0 and 50. Children keep angle 0 and cropping on, and each
    /// gets its own reference patch.
    /// </summary>
    private static List<OptimizationData> SplitOptimizationData(OptimizationData optimizationData, SKBitmap inputBitmap, double scaling, int countX, int countY)
    {
        var result = new List<OptimizationData>();
        var newSplitSize = new SKSizeI((int)System.Math.Ceiling((double)optimizationData.RenderInfo.Size.Width / countX),
            (int)System.Math.Ceiling((double)optimizationData.RenderInfo.Size.Height / countY));
        // X is the outer loop, so the children come out column by column.
        for (int splitX = 0; splitX < countX; splitX++)
            for (int splitY = 0; splitY < countY; splitY++)
            {
                var splitOptimizationData = new OptimizationData();
                splitOptimizationData.RenderInfo = new RenderInfo();
                splitOptimizationData.RenderInfo.Position = new SKPointI(optimizationData.RenderInfo.Position.X + splitX * newSplitSize.Width,
                    optimizationData.RenderInfo.Position.Y + splitY * newSplitSize.Height);
                splitOptimizationData.RenderInfo.Size = newSplitSize;
                splitOptimizationData.RenderInfo.Angle = 0;
                splitOptimizationData.RenderInfo.CropTile = true;
                SetReferenceBitmap(splitOptimizationData, inputBitmap, scaling);
                result.Add(splitOptimizationData);
            }
        return result;
    }
}
