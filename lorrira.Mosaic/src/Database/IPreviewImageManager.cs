/*
 * Shows preview progress, clears it, and displays a given bitmap.
 */
using SkiaSharp;

namespace lorrira.Mosaic.Database
{
    public interface IPreviewImageManager
    {
        void Progress();

        void Reset();

        void ShowBitmap(SKBitmap bitmap);
    }
}
