/*
 * Turns the input picture into a shuffled grid of equally sized tile jobs for a mosaic.
 * GetOptimizationData opens and resizes the picture, derives the output size, tile size and tile
 * grid, and, if configured, shrinks the tiles so the grid fits and crops the picture to match. It
 * then cuts one reference patch per grid cell, inserts each entry at a random position, passes the
 * list through GetMaskedOptimizationData and queues it. Along the way renderData receives the
 * input size, the output size and, when cropping, the crop rectangle. TileCount and TileSize
 * expose the grid chosen by the last run.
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

public class ClassicPreprocessor : MosaicPreprocessor
{
    private ClassicPreprocessorConfig config;
    /// <summary>
    /// Grid dimensions in tiles, columns in X and rows in Y; it starts at 0 by 0 and each
    /// GetOptimizationData call overwrites it.
    /// </summary>
    private SKPointI tileCount = new (0, 0);
    /// <summary>
    /// Pixel size of one tile in output coordinates, set by GetOptimizationData and lowered further
    /// by the crop loop when that runs.
    /// </summary>
    private SKSizeI tileSize;

    public ClassicPreprocessor(ClassicPreprocessorConfig config) : base(config)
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

    /// <summary>
    /// Key group for localized strings, used with "iteratingTiles" for the progress caption.
    /// </summary>
    private string ObjectName => "Preprocessor.Classic";

    protected override ThreadQueue<OptimizationData> GetOptimizationData(PostprocessorData renderData,
        IProgressManager? progressManager, IPreviewImageManager? previewManager)
    {
        var inputBitmap = BitmapExtension.Open(renderData.InputName, config.IgnoreExifData);
        // try to create a bitmap that fits best
        var resolution = 200 * config.TileCount;
        // The opened bitmap is disposed at the end of this statement, after its Resize result has
        // been assigned to inputBitmap.
        using (var openedBitmap = inputBitmap)
            inputBitmap = openedBitmap.Resize(resolution);
        renderData.OutputSize = BitmapExtension.GetSize(inputBitmap.GetSize(), config.MosaicResolution);
        // scaling relates working-bitmap pixels to output pixels; tile rectangles are divided by
        // it below to find their patch in inputBitmap.
        var scaling = BitmapExtension.GetScaling(inputBitmap.GetSize(), config.MosaicResolution);

        renderData.InputSize = inputBitmap.GetSize();
        // Output area is shared evenly among the requested tiles, e.g. a 4000 x 3000 output and
        // 1000 tiles give 12000; integer division drops any remainder.
        var averageTileSize = renderData.OutputSize.Height * renderData.OutputSize.Width / config.TileCount;
        tileSize = BitmapExtension.GetSize(config.TileFormat, averageTileSize);
        // Ceiling makes the grid cover the whole output, so the last column and row may overhang
        // it, e.g. width 4000 with tiles 126 wide gives ceil(31.75) = 32 columns.
        tileCount.X = (int)System.Math.Ceiling((double)renderData.OutputSize.Width / tileSize.Width);
        tileCount.Y = (int)System.Math.Ceiling((double)renderData.OutputSize.Height / tileSize.Height);

        // have to crop input bitmap to avoid neighbor images when rendering
        if (config.CropInputBitmap)
        {
            SKSizeI mosaicSize = new (TileCount.X * tileSize.Width, TileCount.Y * tileSize.Height);
            // fit to desired dimensions
            while (mosaicSize.Width > renderData.OutputSize.Width || mosaicSize.Height > renderData.OutputSize.Height)
            {
                // Each pass lowers the area by one and recomputes tile and grid size while the
                // column and row counts stay fixed, stopping once the grid fits inside the output
                // in both directions.
                averageTileSize--;
                tileSize = BitmapExtension.GetSize(config.TileFormat, averageTileSize);
                mosaicSize = new (TileCount.X * tileSize.Width, TileCount.Y * tileSize.Height);
            }

            using var refBitmap = BitmapExtension.Open(config.InputName, config.IgnoreExifData);
            var croppedWidth = tileSize.Width * TileCount.X;
            var croppedHeight = tileSize.Height * TileCount.Y;
            // Centers the grid: e.g. output width 4000 and grid width 3968 leave 32 pixels, 16
            // trimmed on each side.
            var cropX = (renderData.OutputSize.Width - croppedWidth) / 2;
            var cropY = (renderData.OutputSize.Height - croppedHeight) / 2;
            // Both ratios start from output pixels: referenceScaling maps to the reopened source
            // file for CropRect, while inputScaling maps to the resized working bitmap that is
            // cropped here.
            var referenceScaling = (double)refBitmap.Width / renderData.OutputSize.Width;
            var inputScaling = (double)inputBitmap.Width / renderData.OutputSize.Width;
            // OutputSize shrinks to the grid size only after cropX and cropY were computed from
            // the old value.
            renderData.OutputSize = new SKSizeI(croppedWidth, croppedHeight);
            renderData.CropRect = MySkiaExtensions.ToSKRect((int)(cropX * referenceScaling), (int)(cropY * referenceScaling),
                (int)(croppedWidth * referenceScaling), (int)(croppedHeight * referenceScaling));
            var uncroppedBitmap = inputBitmap;
            inputBitmap = inputBitmap.Crop(MySkiaExtensions.ToSKRect((int)(cropX * inputScaling), (int)(cropY * inputScaling),
                (int)(croppedWidth * inputScaling), (int)(croppedHeight * inputScaling)));
            // The pre-crop bitmap is disposed only when Crop returned a different object;
            // otherwise the result itself would be disposed.
            if (inputBitmap != uncroppedBitmap)
                uncroppedBitmap.Dispose();
        }

        // Progress counts grid cells and ticks once per cell in the loop below.
        progressManager?.InitStart(LocalizationService.Instance.GetString(this.ObjectName, "iteratingTiles"),
            tileCount.X * tileCount.Y);
        var optimizationDataList = new List<OptimizationData>();
        var rand = new System.Random();
        for (var x = 0; x < tileCount.X; x++)
        {
            for (var y = 0; y < tileCount.Y; y++)
            {
                progressManager?.Progress();
                var optimizationData = new OptimizationData();
                optimizationData.RenderInfo = new RenderInfo();
                optimizationData.RenderInfo.Position = new SKPointI(x * tileSize.Width, y * tileSize.Height);
                optimizationData.RenderInfo.Size = tileSize;
                optimizationData.RenderInfo.Angle = 0;
                optimizationData.RenderInfo.CropTile = true;
                // Tile position and size are in output pixels; dividing by scaling and truncating
                // gives the matching patch of the working bitmap, which becomes this tile's
                // reference.
                var bitmapRectForReference = MySkiaExtensions.ToSKRect((int)(optimizationData.RenderInfo.Position.X / scaling),
                    (int)(optimizationData.RenderInfo.Position.Y / scaling),
                    (int)(optimizationData.RenderInfo.Size.Width / scaling),
                    (int)(optimizationData.RenderInfo.Size.Height / scaling));
                optimizationData.ReferenceBitmap = inputBitmap.GetBitmapRect(bitmapRectForReference);
                // An index from 0 up to Count is drawn, so a new tile may land anywhere, the end
                // included.
                if (optimizationDataList.Count > 0)
                    optimizationDataList.Insert(rand.Next(0, optimizationDataList.Count + 1), optimizationData);
                else
                    optimizationDataList.Add(optimizationData);
            }
        }

        // Masking sees renderData with the final output size and crop rectangle, and the list it
        // returns replaces the shuffled one.
        optimizationDataList = GetMaskedOptimizationData(renderData, optimizationDataList);

        // Every entry of the masked list is enqueued in the list's order, and the queue is
        // returned for processing.
        var threadQueue = new ThreadQueue<OptimizationData>(int.MaxValue, progressManager);
        for (var i = 0; i < optimizationDataList.Count; i++)
            threadQueue.Enqueue(optimizationDataList[i]);

        progressManager?.End();
        return threadQueue;
    }
}
