using SkiaSharp;
using lorrira.Utils.Graphics;

namespace lorrira.Mosaic.UI.AvaloniaApp
{
    /// <summary>
    /// Crop of the working image in the aspect ratio of the print size, shown on the preview and handed to the calculation.
    /// </summary>
    public class PreviewImageHelper
    {
        private readonly SKSizeI imageSize;

        public PreviewImageHelper(SKBitmap workingBitmap, PrintSize printSize)
        {
            this.imageSize = new SKSizeI(workingBitmap.Width, workingBitmap.Height);
            this.PrintSize = printSize;
        }

        public PrintSize PrintSize { get; set; }

        /// <summary>
        /// Size of the crop relative to the largest crop of the print aspect ratio, 1 is the largest crop.
        /// </summary>
        public double CropScale { get; set; } = 1.0;

        /// <summary>
        /// True if the crop takes the other orientation than the image, false if the same as the image.
        /// </summary>
        public bool FlipCropOrientation { get; set; }

        /// <summary>
        /// Crop of the last calculation in working image pixels.
        /// </summary>
        public SKRectI CropRect { get; private set; }

        /// <summary>
        /// Calculates the crop moved by the given offset from the image center, the offset kept inside the image is returned in adjustedOffset.
        /// </summary>
        public SKRectI CalculateCrop(SKPointI offset, ref SKPointI adjustedOffset)
        {
            double aspect = this.PrintSize.AspectRatio;
            double imageAspect = (double)this.imageSize.Width / this.imageSize.Height;

            // Oriented like the image, as the calculation crops without a given crop rect
            if(imageAspect < 1 && aspect > 1 || imageAspect > 1 && aspect < 1)
                aspect = 1 / aspect;
            if(this.FlipCropOrientation)
                aspect = 1 / aspect;

            SKRectI largest = BitmapExtension.GetCropBoundingBox(new PictureFormat(aspect), this.imageSize,
                BitmapExtension.HorizontalCropAlignment.Center, BitmapExtension.VerticalCropAlignment.Center);
            int width = Math.Max(1, (int)Math.Round(largest.Width * this.CropScale));
            int height = Math.Max(1, (int)Math.Round(largest.Height * this.CropScale));

            int centeredLeft = (this.imageSize.Width - width) / 2;
            int centeredTop = (this.imageSize.Height - height) / 2;
            int left = Math.Clamp(centeredLeft + offset.X, 0, this.imageSize.Width - width);
            int top = Math.Clamp(centeredTop + offset.Y, 0, this.imageSize.Height - height);

            adjustedOffset = new SKPointI(left - centeredLeft, top - centeredTop);
            this.CropRect = SKRectI.Create(left, top, width, height);
            return this.CropRect;
        }
    }
}
