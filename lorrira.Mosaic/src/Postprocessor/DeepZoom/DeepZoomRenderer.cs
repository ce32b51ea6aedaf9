/*
 * Renders the mosaic as a Deep Zoom tile pyramid on disk. Render fixes the tile size at 256 and
 * derives the number of levels from the output's pixel size. It then lets the base part renderer
 * write the full-resolution x_y.jpg tiles and writes dzi.xml and page.html next to them. The tiles
 * are moved into dzi_files/<level>, and Merge then builds each coarser folder from the one above
 * by recursion down to level 0. Render sets PartSize and FileNameMask on config before the base
 * render reads them, so that order must stay.
 */
using lorrira.Mosaic.Postprocessor.Complete;
using lorrira.Mosaic.Postprocessor.Part;
using lorrira.Mosaic.Preprocessor;
using lorrira.Utils.Graphics;
using lorrira.Utils.Localization;
using lorrira.Utils.Progress;
using SkiaSharp;

namespace lorrira.Mosaic.Postprocessor.DeepZoom;

/// <summary>
/// Writes a Deep Zoom tile pyramid under dzi_files/&lt;level&gt;/x_y.jpg, plus the dzi.xml
/// description and a viewer page.
/// </summary>
public class DeepZoomRenderer : PartRenderer
{
    /// <summary>
    /// Subfolder of config.Directory that holds one numbered folder per level; the highest number
    /// holds full resolution.
    /// </summary>
    private const string DZIDIR = "dzi_files";
    private DeepZoomRenderConfig config;

    public DeepZoomRenderer(DeepZoomRenderConfig config)
        : base(config)
    {
        this.config = config;
    }

    /// <summary>
    /// This renderer reuses the Zoomify localization key, so its progress strings come from the
    /// Zoomify entries.
    /// </summary>
    public override string ObjectName
    {
        get
        {
            return "Postprocessor.Zoomify";
        }
    }

    /// <summary>
    /// Uses the same 4x4-neighbourhood halving as the Zoomify merge, but it reads from and writes
    /// to per-level folders and creates the target folder first.
    /// </summary>
    public void Merge(int countX, int countY, int level, SKSizeI partSize, IProgressManager progressManager)
    {
        // Combined with dziFilesPath, level 3, column 0 and row 1 give dzi_files/3/0_1.jpg.
        string levelFilePathName = "{0}" + System.IO.Path.DirectorySeparatorChar + "{1}_{2}.jpg";
        string dziFilesPath = System.IO.Path.Combine(config.Directory, DZIDIR);
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dziFilesPath, level.ToString()));
        // Merge writes into level-1, so that folder must exist before Save; level 0 has no coarser
        // level to prepare.
        if (level > 0)
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dziFilesPath, (level - 1).ToString()));

        int indexX = 0;
        // Source tiles are taken in 2x2 blocks, and indexX and indexY number the merged tiles; for
        // example, 5 source columns give merged columns 0, 1 and 2.
        for (int x = 0; x < countX; x += 2)
        {
            int indexY = 0;
            for (int y = 0; y < countY; y += 2)
            {
                // The block's own tiles go into canvas slots 1 and 2, and their neighbours into
                // slots 0 and 3.
                SKBitmap bitmapMerger = new SKBitmap(partSize.Width * 4, partSize.Height * 4, false);
                bitmapMerger.Erase(SKColors.Transparent);
                // Zero-size rectangle anchored at the block's top-left slot; the loop below grows
                // it to the block's real size.
                SKRectI rectMerger = MySkiaExtensions.ToSKRect(new SKPointI(partSize.Width, partSize.Height), new SKSizeI(0, 0));

                for (int i = 0; i < 4; i++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        // Offsets run from -1 to +2; names with negative or out-of-grid indices
                        // have no file, so those slots stay transparent.
                        string path = System.IO.Path.Combine(dziFilesPath, string.Format(levelFilePathName, level, x + i - 1, y + k - 1));

                        if (System.IO.File.Exists(path))
                        {
                            using (SKBitmap part = SKBitmap.Decode(path))
                            {
                                // Only column 1, rows 1 and 2, adds height, and only row 1,
                                // columns 1 and 2, adds width. A right-edge block whose only tile
                                // is 100 wide therefore gets a width of 100, not 512.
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
                                // Neighbour tiles are drawn as well, so the halving resample
                                // blends real pixels across block borders.
                                bitmapMerger.DrawOverlayBitmap(part, new SKPointI(partSize.Width * i, partSize.Height * k));
                            }
                        }
                    }
                }

                // With 256-pixel tiles the 1024x1024 canvas becomes 512x512.
                SKBitmap halvedMerger = bitmapMerger.Resize(new SKSizeI(bitmapMerger.Width / 2, bitmapMerger.Height / 2));
                bitmapMerger.Dispose();
                // The anchor (256,256) halves to (128,128), and a full 512x512 block halves to
                // 256x256.
                SKRectI scaledRectMerger = BitmapExtension.ScalePoint(rectMerger.Location, 0.5).ToSKRect(
                    BitmapExtension.ScaleSize(rectMerger.Size, 0.5));
                // A merged tile is never allowed below 1 pixel on either side, because the deepest
                // Deep Zoom levels shrink the image down toward 1x1.
                if (scaledRectMerger.Width == 0)
                    scaledRectMerger = new SKRectI(scaledRectMerger.Left, scaledRectMerger.Top, scaledRectMerger.Left + 1, scaledRectMerger.Bottom);
                if (scaledRectMerger.Height == 0)
                    scaledRectMerger = new SKRectI(scaledRectMerger.Left, scaledRectMerger.Top, scaledRectMerger.Right, scaledRectMerger.Top + 1);
                // Crop can hand back the halved bitmap itself; the reference check stops that
                // bitmap from being disposed before it is saved.
                bitmapMerger = halvedMerger.Crop(scaledRectMerger);
                if (bitmapMerger != halvedMerger)
                    halvedMerger.Dispose();
                // Saved as JPEG at quality 90 into the coarser folder under the merged tile's own
                // index.
                string filePath = System.IO.Path.Combine(dziFilesPath, string.Format(levelFilePathName, level - 1, indexX, indexY));
                bitmapMerger.Save(filePath, 90);
                bitmapMerger.Dispose();
                // One progress step per merged tile; termination returns at once, which also skips
                // deeper recursion.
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

        // The grid is halved with rounding up for the next level; for example, 5x3 at level 3
        // becomes 3x2 at level 2.
        if (level > 1)
            Merge((int)Math.Ceiling(countX / 2.0), (int)Math.Ceiling(countY / 2.0), level - 1, partSize, progressManager);
    }

    public override SKBitmap Render(PostprocessorData renderData, bool isDemo, IProgressManager progressManager)
    {
        // The configured part size is overridden; the TileSize written into dzi.xml is taken from
        // this value.
        config.PartSize = new SKSizeI(256, 256);

        // For example, a 1000x600 output needs 4x3 tiles.
        int numberTilesWidth = (int)Math.Ceiling((double)renderData.OutputSize.Width / config.PartSize.Width);
        int numberTilesHeight = (int)Math.Ceiling((double)renderData.OutputSize.Height / config.PartSize.Height);
        int countX = numberTilesWidth;
        int countY = numberTilesHeight;
        // Used only as the step total of the merging progress.
        int mergedTileCount = 0;
        int level = 0;
        int width = renderData.OutputSize.Width;
        int height = renderData.OutputSize.Height;
        double testWidth = width;
        double testHeight = height;

        // The level count follows the pixel size rather than the tile grid. It keeps halving,
        // rounding up, until both halves fall below 1. For example, a width of 1 gives width 1,
        // then test 0.5, and stops at level 1. mergedTileCount here also counts the tile grids below
        // 1x1.
        while (testWidth >= 1 || testHeight >= 1)
        {
            level++;
            width = (int)Math.Ceiling(width / 2.0);
            height = (int)Math.Ceiling(height / 2.0);
            testWidth = width / 2.0;
            testHeight = height / 2.0;
            countX = (int)Math.Ceiling(((double)countX) / 2);
            countY = (int)Math.Ceiling(((double)countY) / 2);
            mergedTileCount += countX * countY;
        }

        // Fills config.Directory when it is empty, so the file paths below have a folder to use.
        InitDirectory();
        // Base rendering writes x_y.jpg files into the output directory, whatever the output
        // extension; they are moved into the top level folder before merging.
        config.FileNameMask = "{0}_{1}.jpg";
        base.Render(renderData, isDemo, progressManager);
        if (progressManager != null && progressManager.IsTerminated)
            return null;

        // Overlap is 0 because the base render cuts tiles edge to edge; Size carries the full
        // output size in pixels.
        using (System.IO.TextWriter writer = new System.IO.StreamWriter(System.IO.Path.Combine(config.Directory, "dzi.xml")))
        {
            writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            writer.WriteLine("<Image TileSize=\"" + config.PartSize.Width.ToString() + "\" Overlap=\"0\" Format=\"jpg\" ServerFormat=\"Default\" xmlns=\"http://schemas.microsoft.com/deepzoom/2009\">");
            writer.WriteLine("    <Size Width=\"" + renderData.OutputSize.Width.ToString() + "\" Height=\"" + renderData.OutputSize.Height.ToString() + "\" />");
            writer.WriteLine("</Image>");
        }
        // Viewer page that loads a browser plug-in application and passes it the tile ratio and
        // tile counts through InitParams.
        using (System.IO.TextWriter writer = new System.IO.StreamWriter(System.IO.Path.Combine(config.Directory, "page.html")))
        {
            writer.WriteLine(@"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">");
            writer.WriteLine(@"<html xmlns=""http://www.w3.org/1999/xhtml"" >");
            writer.WriteLine("<head>     ");
            writer.WriteLine("<title>DeepZoomSample</title>    ");
            writer.WriteLine("<style type=\"text/css\">");
            writer.WriteLine("    html, body {");
            writer.WriteLine("\t    height: 100%;");
            writer.WriteLine("\t    overflow: auto;");
            writer.WriteLine("    }");
            writer.WriteLine("    body {");
            writer.WriteLine("\t    padding: 0;");
            writer.WriteLine("\t    margin: 0;");
            writer.WriteLine("    }");
            writer.WriteLine("    #silverlightControlHost {");
            writer.WriteLine("\t    height: 100%;");
            writer.WriteLine("\t    text-align:center;");
            writer.WriteLine("    }");
            writer.WriteLine("    </style>");
            writer.WriteLine("</head>");
            writer.WriteLine("<body>");
            writer.WriteLine("    <form id=\"form1\" runat=\"server\" style=\"height:100%\">");
            writer.WriteLine("    <div id=\"silverlightControlHost\">");
            writer.WriteLine("        <object data=\"data:application/x-silverlight-2,\" type=\"application/x-silverlight-2\" width=\"100%\" height=\"100%\">");
            writer.WriteLine("\t\t  <param name=\"source\" value=\"MosaicAnimation.xap\"/>");
            writer.WriteLine("\t\t  <param name=\"background\" value=\"white\" />");
            writer.WriteLine("\t\t  <param name=\"minRuntimeVersion\" value=\"3.0.40624.0\" />");
            writer.WriteLine("\t\t  <param name=\"autoUpgrade\" value=\"true\" />");
            // The tile ratio is written with a dot decimal whatever the current culture is, so the
            // viewer can parse it.
            writer.WriteLine("\t\t  <param name=\"InitParams\" value=\"TileRatio=" + config.TileRatio.ToString().Replace(',', '.') +
                ",TileCountX=" + config.TileCount.X.ToString() + ",TileCountY=" + config.TileCount.Y.ToString() + ",ScreenSaverMode=1\" />");
            writer.WriteLine("     \t  <a href=\"http://go.microsoft.com/fwlink/?LinkID=149156&v=3.0.40624.0\" style=\"text-decoration:none\">");
            writer.WriteLine(" \t\t\t  <img src=\"http://go.microsoft.com/fwlink/?LinkId=108181\" alt=\"Get Microsoft Silverlight\" style=\"border-style:none\"/>");
            writer.WriteLine("\t\t  </a>");
            writer.WriteLine("\t    </object><iframe id=\"_sl_historyFrame\" style=\"visibility:hidden;height:0px;width:0px;border:0px\"></iframe></div>");
            writer.WriteLine("    </form>");
            writer.WriteLine("</body>");
            writer.WriteLine("</html>");
        }

        // Progress restarts here, because the base render ended its own run.
        if (progressManager != null)
            progressManager.InitStart(LocalizationService.Instance.GetString(ObjectName, "merging"), mergedTileCount);
        // The deepest folder is named after the level count, so merging starts at full resolution.
        string levelDirPath = System.IO.Path.Combine(System.IO.Path.Combine(config.Directory, DZIDIR), level.ToString());
        System.IO.Directory.CreateDirectory(levelDirPath);
        // Every full-resolution tile has to sit in dzi_files/<level> before Merge, because Merge
        // reads its input from there.
        for (int x = 0; x < numberTilesWidth; x++)
        {
            for (int y = 0; y < numberTilesHeight; y++)
            {
                // The mask has no {2} placeholder, so the extension argument is dropped and the
                // name stays x_y.jpg, the same name the base render wrote.
                string filePathName = string.Format(config.FileNameMask, x, y, System.IO.Path.GetExtension(config.OutputName));
                System.IO.File.Move(System.IO.Path.Combine(config.Directory, filePathName), System.IO.Path.Combine(levelDirPath, filePathName));
            }
        }
        // Recursion walks from the deepest level down to level 0.
        Merge(numberTilesWidth, numberTilesHeight, level, config.PartSize, progressManager);

        if (progressManager != null)
        {
            // Ends the merging progress run that was started above.
            progressManager.End();
            if (progressManager.IsTerminated)
                return null;
        }
        // The result lives only in the written files, so no bitmap is returned.
        return null;
    }
}
