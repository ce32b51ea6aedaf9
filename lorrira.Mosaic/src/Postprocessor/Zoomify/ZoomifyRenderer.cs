/*
 * Builds a multi-level tile pyramid on disk. Render fixes tiles at 256x256, lets PartRenderer
 * write the full-resolution tiles as the deepest level, writes ImageProperties.xml, then calls
 * Merge, which halves each 2x2 block of tiles into one tile of the next coarser level until level
 * 0 holds a single tile. Finally the tiles are moved into TileGroupN folders of 256 files each,
 * coarsest level first. Each phase restarts the progress manager and returns early once it reports
 * termination.
 */
using lorrira.Mosaic.Postprocessor.Part;
using lorrira.Mosaic.Preprocessor;
using lorrira.Utils.Graphics;
using lorrira.Utils.Localization;
using lorrira.Utils.Progress;
using SkiaSharp;

namespace lorrira.Mosaic.Postprocessor.Zoomify;

public class ZoomifyRenderer : PartRenderer
{
    /// <summary>
    /// Same config object the base renderer holds, so changes made here, such as PartSize and
    /// FileNameMask, steer the base rendering.
    /// </summary>
    private PartRenderConfig config;

    public ZoomifyRenderer(PartRenderConfig config)
        : base(config)
    {
        this.config = config;
    }

    public override string ObjectName
    {
        get
        {
            return "Postprocessor.Zoomify";
        }
    }

    /// <summary>
    /// Reads the tiles of the given level, a countX by countY grid, and writes the grid of the next
    /// coarser level, level - 1, then recurses down to level 0. Every file is named level-x-y.jpg
    /// inside config.Directory.
    /// </summary>
    public void Merge(int countX, int countY, int level, SKSizeI partSize, IProgressManager progressManager)
    {
        int indexX = 0;
        for (int x = 0; x < countX; x += 2)
        {
            int indexY = 0;
            for (int y = 0; y < countY; y += 2)
            {
                // A 4x4-tile canvas holds the 2x2 block in cells 1 and 2 plus a ring of
                // neighbouring tiles; the neighbours are drawn before halving and cropped away
                // afterwards.
                SKBitmap bitmapMerger = new SKBitmap(partSize.Width * 4, partSize.Height * 4, false);
                bitmapMerger.Erase(SKColors.Transparent);
                // The crop rectangle starts at the block's top-left cell with zero size and grows
                // by the real sizes of the block's tiles, since right and bottom edge tiles can be
                // smaller than partSize.
                SKRectI rectMerger = MySkiaExtensions.ToSKRect(new SKPointI(partSize.Width, partSize.Height), new SKSizeI(0, 0));

                for (int i = 0; i < 4; i++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        // Cell i, k holds tile (x + i - 1, y + k - 1); indexes of -1 or past the
                        // grid name no file and are skipped by the Exists check.
                        string path = System.IO.Path.Combine(config.Directory, string.Format("{0}-{1}-{2}.jpg", level, x + i - 1, y + k - 1));

                        if (System.IO.File.Exists(path))
                        {
                            using (SKBitmap part = SKBitmap.Decode(path))
                            {
                                // Height grows from tiles (x, y) and (x, y + 1), and width from
                                // tiles (x, y) and (x + 1, y). For example, with 256-pixel tiles,
                                // a right neighbour 88 wide and a lower neighbour 40 high, the
                                // rectangle is 344x296 at (256, 256).
                                if (i == 1)
                                {
                                    if (k == 1 || k == 2)
                                        rectMerger = new SKRectI(rectMerger.Left, rectMerger.Top, rectMerger.Right, rectMerger.Bottom + part.Height);
                                }
                                if (k == 1)
                                {
                                    if (i == 1 || i == 2)
                                        rectMerger = new SKRectI(rectMerger.Left, rectMerger.Top, rectMerger.Right + part.Width, rectMerger.Bottom);
                                }
                                bitmapMerger.DrawOverlayBitmap(part, new SKPointI(partSize.Width * i, partSize.Height * k));
                            }
                        }
                    }
                }

                SKBitmap halvedMerger = bitmapMerger.Resize(new SKSizeI(bitmapMerger.Width / 2, bitmapMerger.Height / 2));
                bitmapMerger.Dispose();
                // Location and size are halved along with the canvas; the example becomes 172x148
                // at (128, 128).
                SKRectI scaledRectMerger = BitmapExtension.ScalePoint(rectMerger.Location, 0.5).ToSKRect(
                    BitmapExtension.ScaleSize(rectMerger.Size, 0.5));
                // A 1-pixel edge column or row halves to 0; the merged tile keeps at least 1 pixel.
                if (scaledRectMerger.Width == 0)
                    scaledRectMerger = new SKRectI(scaledRectMerger.Left, scaledRectMerger.Top, scaledRectMerger.Left + 1, scaledRectMerger.Bottom);
                if (scaledRectMerger.Height == 0)
                    scaledRectMerger = new SKRectI(scaledRectMerger.Left, scaledRectMerger.Top, scaledRectMerger.Right, scaledRectMerger.Top + 1);
                bitmapMerger = halvedMerger.Crop(scaledRectMerger);
                // Crop may hand back the same bitmap; the halved one is released only when a new
                // bitmap came back.
                if (bitmapMerger != halvedMerger)
                    halvedMerger.Dispose();
                // Block (x, y) becomes tile (x / 2, y / 2) of the next coarser level.
                string filePath = System.IO.Path.Combine(config.Directory, string.Format("{0}-{1}-{2}.jpg", level - 1, indexX, indexY));
                bitmapMerger.Save(filePath, 90);
                bitmapMerger.Dispose();
                // Progress advances once per merged tile, which matches the mergedTileCount total
                // that Render sets for this phase.
                if (progressManager != null)
                {
                    progressManager.Progress();
                    if (progressManager.IsTerminated)
                        return;
                }
                indexY++;
            }
            indexX++;
        }

        // With a 5x3 grid at level 3, this writes a 3x2 grid at level 2, then a 2x1 grid at level
        // 1, then the single tile at level 0, where recursion stops.
        if (level > 1)
            Merge((int)Math.Ceiling(countX / 2.0), (int)Math.Ceiling(countY / 2.0), level - 1, partSize, progressManager);
    }

    public override SKBitmap Render(PostprocessorData renderData, bool isDemo, IProgressManager progressManager)
    {
        // Tile size is fixed at 256x256 and written into the shared config, overriding any
        // configured PartSize for this render and later ones.
        config.PartSize = new SKSizeI(256, 256);

        // For example, a 1000x600 output gives ceil(3.9) = 4 by ceil(2.3) = 3 full-resolution
        // tiles.
        int numberTilesWidth = (int)Math.Ceiling((double)renderData.OutputSize.Width / config.PartSize.Width);
        int numberTilesHeight = (int)Math.Ceiling((double)renderData.OutputSize.Height / config.PartSize.Height);
        int countX = numberTilesWidth;
        int countY = numberTilesHeight;

        int mergedTileCount = 0;
        int numberOfTiles = countX * countY;

        int level = 0;
        Dictionary<int, SKSizeI> levelSizes = new Dictionary<int, SKSizeI>();
        levelSizes.Add(level, new SKSizeI(countX, countY));

        // Each coarser level halves the tile grid, rounding up, until a single tile remains; for
        // example, 5x3 gives 3x2, then 2x1, then 1x1, which is level 3. mergedTileCount counts the
        // merged tiles for progress reporting and NUMTILES.
        while (countX > 1 || countY > 1)
        {
            countX = (int)Math.Ceiling(((double)countX) / 2);
            countY = (int)Math.Ceiling(((double)countY) / 2);
            level++;
            levelSizes.Add(level, new SKSizeI(countX, countY));
            mergedTileCount += countX * countY;
        }
        // numberOfTiles covers every level and feeds both NUMTILES and the moving phase's progress
        // total.
        numberOfTiles += mergedTileCount;

        InitDirectory();
        // Base rendering writes the full-resolution tiles straight into the deepest level, with
        // names level-x-y.jpg whatever the output extension.
        config.FileNameMask = level.ToString() + "-{0}-{1}.jpg";
        base.Render(renderData, isDemo, progressManager);
        if (progressManager != null && progressManager.IsTerminated)
            return null;

        // The properties file is written once at the root of config.Directory, before merging,
        // with the full output size and the total tile count of all levels.
        using (System.IO.TextWriter writer = new System.IO.StreamWriter(System.IO.Path.Combine(config.Directory, "ImageProperties.xml")))
        {
            string text = "<IMAGE_PROPERTIES WIDTH=\"{0}\" HEIGHT=\"{1}\" NUMTILES=\"{2}\" NUMIMAGES=\"1\" VERSION=\"1.8\" TILESIZE=\"{3}\" />";
            writer.WriteLine(string.Format(text, renderData.OutputSize.Width, renderData.OutputSize.Height, numberOfTiles, config.PartSize.Width));
        }

        if (progressManager != null)
            progressManager.InitStart(LocalizationService.Instance.GetString(ObjectName, "merging"), mergedTileCount);
        Merge(numberTilesWidth, numberTilesHeight, level, config.PartSize, progressManager);
        if (progressManager != null)
        {
            progressManager.End();
            if (progressManager.IsTerminated)
                return null;
        }

        if (progressManager != null)
            progressManager.InitStart(LocalizationService.Instance.GetString(ObjectName, "moving"), numberOfTiles);
        // folderNumber starts at -1 so that the first tile creates TileGroup0; after 256 files a
        // new group starts, so 300 tiles put 256 in TileGroup0 and 44 in TileGroup1.
        int folderNumber = -1;
        int fileNumber = -1;
        string groupPath = "";
        for (int i = 0; i <= level; i++)
        {
            // levelSizes is keyed by halving step, with 0 as the full-resolution grid, while file
            // names use 0 for the coarsest level, so file level i is looked up at level - i.
            SKSizeI levelSize = levelSizes[level - i];

            for (int y = 0; y < levelSize.Height; y++)
            {
                // Within a level, tiles are moved row by row, x varying fastest, which fixes which
                // group each tile lands in.
                for (int x = 0; x < levelSize.Width; x++)
                {
                    if (folderNumber < 0 || fileNumber >= 256)
                    {
                        fileNumber = 0;
                        folderNumber++;
                        groupPath = System.IO.Path.Combine(config.Directory, "TileGroup" + folderNumber.ToString());
                        System.IO.Directory.CreateDirectory(groupPath);
                    }

                    string filePathName = string.Format("{0}-{1}-{2}.jpg", i, x, y);
                    System.IO.File.Move(System.IO.Path.Combine(config.Directory, filePathName), System.IO.Path.Combine(groupPath, filePathName));
                    if (progressManager != null)
                    {
                        progressManager.Progress();
                        if (progressManager.IsTerminated)
                            return null;
                    }
                    fileNumber++;
                }
            }
        }
        if (progressManager != null)
            progressManager.End();

        // The pyramid exists only as files, so nothing is returned.
        return null;
    }
}
