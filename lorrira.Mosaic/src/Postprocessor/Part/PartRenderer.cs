/*
 * Cuts the output into a grid of PartSize parts and writes each part to its own file instead of
 * returning one bitmap. Render walks the grid column by column, has the inherited RenderRect draw
 * each part's rectangle onto a fresh transparent bitmap, and saves it under FileNameMask with the
 * part's column and row index. InitDirectory runs first because it fills in and creates
 * config.Directory, which every saved part relies on.
 */
using lorrira.Mosaic.Postprocessor.Complete;
using lorrira.Mosaic.Preprocessor;
using lorrira.Utils.Graphics;
using lorrira.Utils.Localization;
using lorrira.Utils.Progress;
using SkiaSharp;

namespace lorrira.Mosaic.Postprocessor.Part;

public class PartRenderer : CompleteRenderer
{
    private PartRenderConfig config;

    public PartRenderer(PartRenderConfig config)
        : base(config)
    {
        this.config = config;
    }

    public override string ObjectName
    {
        get
        {
            return "Postprocessor.Part";
        }
    }

    public override SKBitmap Render(PostprocessorData renderData, bool isDemo, IProgressManager progressManager)
    {
        SKSizeI outputSize = renderData.OutputSize;

        if (progressManager != null)
        {
            // The progress total is the render entry count times the number of parts; for example,
            // a 600x300 output with 257x257 parts gives ceil(2.33) * ceil(1.17) = 3 * 2 = 6 parts.
            int partCount = (int)(Math.Ceiling((double)outputSize.Width / config.PartSize.Width) * Math.Ceiling((double)outputSize.Height / config.PartSize.Height));
            progressManager.InitStart(LocalizationService.Instance.GetString(ObjectName, "renderStart", new object[] { renderData.RenderInformation.Count }), renderData.RenderInformation.Count * partCount);
        }

        InitDirectory();

        int countX = 0;
        for (int x = 0; x < outputSize.Width; x += config.PartSize.Width)
        {
            // A stop request breaks the inner loop first, and this check then leaves the outer
            // loop before the next column.
            if (progressManager != null && progressManager.IsTerminated)
                break;

            int countY = 0;
            for (int y = 0; y < outputSize.Height; y += config.PartSize.Height)
            {
                if (progressManager != null && progressManager.IsTerminated)
                    break;

                int partWidth = config.PartSize.Width;
                int partHeight = config.PartSize.Height;
                // Edge parts are trimmed to what is left of the output: with width 600 and part
                // width 257, the third column starts at x = 514 and gets width 86.
                if (!config.ForcePartSize)
                {
                    if (config.PartSize.Width + x > outputSize.Width)
                        partWidth = outputSize.Width - x;
                    if (config.PartSize.Height + y > outputSize.Height)
                        partHeight = outputSize.Height - y;
                }

                SKRectI partRect = MySkiaExtensions.ToSKRect(new SKPointI(x, y), new SKSizeI(partWidth, partHeight));
                SKBitmap partBitmap = new SKBitmap(partRect.Width, partRect.Height, false);
                partBitmap.Erase(SKColors.Transparent);
                // RenderRect's return value replaces partBitmap, and that returned bitmap is the
                // one branded, saved and disposed.
                partBitmap = RenderRect(progressManager, renderData, partRect, true, partBitmap);
                // The name uses grid indexes, not pixel offsets, so the part at x = 514 is column
                // 2.
                string filePath = System.IO.Path.Combine(config.Directory, string.Format(config.FileNameMask, countX, countY, System.IO.Path.GetExtension(config.OutputName)));
                if (Licensing.LicenseVerify.IsStandardVersion & isDemo)
                    Licensing.LicenseVerify.BrandResultPicture(partBitmap);
                partBitmap.Save(filePath, 90);
                partBitmap.Dispose();

                countY++;
            }
            countX++;
        }

        if (progressManager != null)
            progressManager.End();

        // All output is already on disk as part files, so no combined bitmap is returned.
        return null;
    }

    protected void InitDirectory()
    {
        // With no directory set, a folder beside the output file, named after it without
        // extension, is stored back into config; for example, out/pic.jpg gives out/pic.
        if (string.IsNullOrEmpty(config.Directory))
            config.Directory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(config.OutputName),
                System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetFileName(config.OutputName)));
        System.IO.Directory.CreateDirectory(config.Directory);
    }
}
