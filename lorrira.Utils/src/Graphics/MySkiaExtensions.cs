using SkiaSharp;
using System;

namespace lorrira.Utils.Graphics
{
    /// <summary>
    /// Small helpers around SkiaSharp's rectangle, size and format types.
    /// </summary>
    public static class MySkiaExtensions
    {
        /// <summary>
        /// Rectangle from position and size (not left, top, right, bottom).
        /// </summary>
        public static SKRectI ToSKRect(int x, int y, int width, int height) => SKRectI.Create(x, y, width, height);

        public static SKRectI ToSKRect(this SKPointI location, SKSizeI size) => SKRectI.Create(location, size);

        public static SKSizeI GetSize(this SKBitmap bitmap) => new SKSizeI(bitmap.Width, bitmap.Height);

        /// <summary>
        /// Reads a format stored by its enum name, ignoring case. Unknown text gives Jpeg.
        /// </summary>
        public static SKEncodedImageFormat GetFormatFromString(this string format)
            => Enum.TryParse(format, true, out SKEncodedImageFormat result) ? result : SKEncodedImageFormat.Jpeg;
    }
}
