/*
 * Provides SkiaSharp helpers, as extension methods on SKBitmap, that load, orient, resize, crop,
 * rotate, recolor, compare and save bitmaps. The size math (GetSize, ScaleSize,
 * GetCropBoundingBox) computes target sizes and rectangles, and the resize and crop overloads pass
 * them on to a private Resize or to Crop, which draw onto a new canvas. Open decodes a file,
 * converts it to Bgra8888 and then applies its EXIF orientation through ApplyExifOrientation,
 * while Save picks an encoder from the file extension. The pixel-level methods walk raw 4-byte
 * rows through unsafe pointers and read bytes in B, G, R, A order, which is why several of them
 * convert with ConvertToBgra8888Premul or check the color type first. Most methods return a new
 * bitmap, but DrawOverlayBitmap, DrawFrame and DrawOverlayText draw into the bitmap they are
 * given, and a few can return the input instance itself.
 */
using lorrira.Utils.IO;
using lorrira.Utils.Logging;
using SkiaSharp;
using System;
using System.IO;
using System.Numerics;

namespace lorrira.Utils.Graphics
{
    /// <summary>
    /// Extension class enabling a couple of bitmap operations such as loading,
    /// saving, resizing, cropping, etc.
    /// </summary>
    public static class BitmapExtension
    {
        /// <summary>
        /// Subsystem name passed to Logger.Log when Crop or DrawOverlayBitmap swallows an
        /// exception.
        /// </summary>
        private const string LogSubsystem = "BitmapExtension";
        /// <summary>
        /// Backing field for ImageQualityLevel, starting at 90.
        /// </summary>
        private static long imageQualityLevel = 90;
        /// <summary>
        /// Mitchell cubic sampling shared by the private Resize, GetBitmapRect_SlowButWorking,
        /// DrawOverlayBitmap, Rotate and the shadow scaling in DrawDropShadow.
        /// </summary>
        private static readonly SKSamplingOptions HighQualitySampling = new SKSamplingOptions(SKCubicResampler.Mitchell);

        public static long ImageQualityLevel { get => imageQualityLevel; set => imageQualityLevel = value; }

        public enum HorizontalCropAlignment { Left, Center, Right }

        /// <summary>
        /// ShorterSide and FitMax are aliases with the same values as Shortest and Longest. The
        /// side-based Resize tests only for Shortest, so any other value scales by the longest
        /// side.
        /// </summary>
        public enum SideType { Shortest, Longest, ShorterSide = Shortest, FitMax = Longest }

        public enum VerticalCropAlignment { Bottom, Center, Top }

        #region Resize

        /// <summary>
        /// Ratio of the new width to the old width. For example, a 4000x3000 size at a resolution
        /// of 3000000 gets a width of 2000, giving 0.5.
        /// </summary>
        public static double GetScaling(SKSizeI oldSize, int newResolution) => (double)GetSize(oldSize, newResolution).Width / oldSize.Width;

        /// <summary>
        /// Computes a size whose area is about resolution pixels, with AspectRatio used as width
        /// over height. For example, aspect 1.5 and resolution 600000 give sqrt(900000) = 948 by
        /// sqrt(400000) = 632, and the casts truncate.
        /// </summary>
        public static SKSizeI GetSize(PictureFormat format, int resolution) => new SKSizeI(
            (int)Math.Sqrt(resolution * format.AspectRatio),
            (int)Math.Sqrt(resolution / format.AspectRatio));

        /// <summary>
        /// Keeps the aspect ratio of oldSize and changes only the pixel count.
        /// </summary>
        public static SKSizeI GetSize(this SKSizeI oldSize, int newResolution) => GetSize(new PictureFormat(oldSize.Width, oldSize.Height), newResolution);

        /// <summary>
        /// Both dimensions are truncated toward zero, so a scaling of 1/3 turns 4000x3000 into
        /// 1333x1000.
        /// </summary>
        public static SKSizeI ScaleSize(SKSizeI size, double scaling) => new SKSizeI((int)(size.Width * scaling), (int)(size.Height * scaling));

        public static SKPointI ScalePoint(SKPointI point, double scaling) => new SKPointI((int)(point.X * scaling), (int)(point.Y * scaling));

        /// <summary>
        /// Finds the largest rectangle with the aspect of toFormat that fits inside actualSize,
        /// then places it according to the alignments. The rectangle always fills one full
        /// dimension of actualSize.
        /// </summary>
        public static SKRectI GetCropBoundingBox(PictureFormat toFormat, SKSizeI actualSize, HorizontalCropAlignment horizontalAlignment, VerticalCropAlignment verticalAlignment)
        {
            double actualAspect = (double)actualSize.Width / actualSize.Height;

            int width, height;
            // A target narrower than the source keeps the full height and trims the width, and
            // otherwise the full width is kept. For example, 4000x3000 (aspect 1.333) with a
            // target aspect of 1.0 gives 3000x3000.
            if (toFormat.AspectRatio < actualAspect)
            {
                height = actualSize.Height;
                width = (int)(actualSize.Height * toFormat.AspectRatio);
            }
            else
            {
                width = actualSize.Width;
                height = (int)(actualSize.Width / toFormat.AspectRatio);
            }

            // Bottom pushes the box to the lower edge. Center uses integer halving, so an odd
            // leftover puts the extra pixel below.
            int top = verticalAlignment switch
            {
                VerticalCropAlignment.Bottom => actualSize.Height - height,
                VerticalCropAlignment.Top => 0,
                _ => (actualSize.Height - height) / 2
            };

            // In the 4000x3000 to square example, Center gives left = 500, Left gives 0 and Right
            // gives 1000.
            int left = horizontalAlignment switch
            {
                HorizontalCropAlignment.Left => 0,
                HorizontalCropAlignment.Right => actualSize.Width - width,
                _ => (actualSize.Width - width) / 2
            };

            return MySkiaExtensions.ToSKRect(left, top, width, height);
        }

        /// <summary>
        /// Places the centered-size crop box around a point given as fractions of the image size (0
        /// to 1), clamped so the box never leaves the image.
        /// </summary>
        public static SKRectI GetCropBoundingBox(PictureFormat toFormat, SKSizeI actualSize, double centerX, double centerY)
        {
            SKRectI rect = GetCropBoundingBox(toFormat, actualSize, HorizontalCropAlignment.Center, VerticalCropAlignment.Center);
            int width = rect.Width;
            int height = rect.Height;

            // Worked example: width 4000, box 3000 and centerX 0.9 give 3600 - 1500 = 2100, which
            // is clamped to the maximum of 4000 - 3000 = 1000. The upper bound is never negative
            // because the box is never wider than the image.
            int left = Math.Clamp((int)Math.Floor((centerX * actualSize.Width) - (width / 2.0)), 0, actualSize.Width - width);
            int top = Math.Clamp((int)Math.Floor((centerY * actualSize.Height) - (height / 2.0)), 0, actualSize.Height - height);

            return MySkiaExtensions.ToSKRect(left, top, width, height);
        }

        /// <summary>
        /// Scales to about resolution pixels while keeping the aspect ratio, using GetSize.
        /// </summary>
        public static SKBitmap Resize(this SKBitmap inputBitmap, int resolution)
        {
            SKSizeI scaledSize = GetSize(new SKSizeI(inputBitmap.Width, inputBitmap.Height), resolution);
            return Resize(inputBitmap, scaledSize);
        }

        /// <summary>
        /// Resizes the given bitmap by using the given scaling and then cropping the original bitmap with respect to the new aspect ratio.
        /// </summary>
        /// <param name="inputBitmap"></param>
        /// <param name="newSize"></param>
        /// <param name="keepAspectRatio"></param>
        /// <returns>Result from resizing</returns>
        public static SKBitmap Resize(this SKBitmap inputBitmap, SKSizeI newSize, bool keepAspectRatio)
        {
            // Without aspect keeping, the whole source is stretched to fill newSize.
            if (!keepAspectRatio) return Resize(inputBitmap, newSize);

            // Here the source's own aspect is fitted into newSize, so the whole source is drawn
            // into a centered sub-rectangle of the output. The uncovered margins stay at the
            // cleared background. For example, a 4000x3000 source into 1000x1000 lands in a
            // 1000x750 box at top 125.
            SKRectI aspectAdjustRectangle = GetCropBoundingBox(new PictureFormat(inputBitmap.Width, inputBitmap.Height), newSize, HorizontalCropAlignment.Center, VerticalCropAlignment.Center);
            return Resize(inputBitmap, newSize, aspectAdjustRectangle);
        }

        /// <summary>
        /// Resizes the given bitmap by using the given scaling.
        /// </summary>
        /// <param name="inputBitmap"></param>
        /// <param name="newSize"></param>
        /// <returns>Result from resizing</returns>
        public static SKBitmap Resize(this SKBitmap inputBitmap, SKSizeI newSize) => Resize(inputBitmap, newSize, MySkiaExtensions.ToSKRect(0, 0, newSize.Width, newSize.Height));


        /// <summary>
        /// Scales uniformly so that the chosen side equals maxSideLength. For example, 4000x3000 to
        /// 1000 gives 1333x1000 with Shortest and 1000x750 with Longest.
        /// </summary>
        public static SKBitmap Resize(this SKBitmap inputBitmap, int maxSideLength, SideType sideType)
        {
            int minSide = Math.Min(inputBitmap.Width, inputBitmap.Height);
            int maxSide = Math.Max(inputBitmap.Width, inputBitmap.Height);

            // A zero width or height would divide by zero here, giving an infinite or NaN scaling.
            double scaling = sideType == SideType.Shortest ?
                ((double)maxSideLength / minSide) :
                ((double)maxSideLength / maxSide);

            SKSizeI scaledSize = ScaleSize(new SKSizeI(inputBitmap.Width, inputBitmap.Height), scaling);
            return Resize(inputBitmap, scaledSize);
        }

        /// <summary>
        /// Resizes the given bitmap by using the given scaling and then cropping the original bitmap to the specified destination rectangle.
        /// </summary>
        /// <param name="inputBitmap"></param>
        /// <param name="newSize"></param>
        /// <param name="destRect"></param>
        /// <returns>Result from resizing</returns>
        private static SKBitmap Resize(SKBitmap inputBitmap, SKSizeI newSize, SKRectI destRect)
        {
            // Draws the whole source, stretched, into destRect of a new bitmap of newSize that
            // keeps the input's color and alpha type. Any failure is rethrown as
            // BitmapExtensionException with both sizes, and the inner exception is kept.
            try
            {
                SKBitmap resized = new SKBitmap(newSize.Width, newSize.Height, inputBitmap.ColorType, inputBitmap.AlphaType);
                using (SKCanvas canvas = new SKCanvas(resized))
                {
                    // The output is cleared first, so any area outside destRect is transparent.
                    canvas.Clear();
                    SKRectI sourceRect = MySkiaExtensions.ToSKRect(0, 0, inputBitmap.Width, inputBitmap.Height);
                    using (SKImage image = SKImage.FromBitmap(inputBitmap))
                    {
                        // Sampling is passed explicitly because the image is scaled between two
                        // differently sized rectangles.
                        canvas.DrawImage(image, sourceRect, destRect, HighQualitySampling);
                    }
                }
                return resized;
            }
            catch (Exception e)
            {
                throw new BitmapExtensionException($"Error resizing bitmap from {inputBitmap.Width}x{inputBitmap.Height} to {newSize.Width}x{newSize.Height}. Message: {e.Message}.", e);
            }
        }

        #endregion Resize

        #region Save/Load

        /// <summary>
        /// Opens a bitmap including the fix to get rid of black transparency artifacts.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="ignoreExifData"></param>
        /// <returns></returns>
        public static SKBitmap Open(string fileName, bool ignoreExifData)
        {
            // The codec is kept open for the whole method because the EXIF origin is read from it
            // after decoding.
            using (SKCodec codec = SKCodec.Create(fileName))
            {
                // A file the codec cannot recognize and a failed decode both surface as
                // InvalidOperationException carrying the file name.
                if (codec == null) throw new InvalidOperationException("Cannot decode " + fileName);

                SKBitmap bitmap = SKBitmap.Decode(codec)
                    ?? throw new InvalidOperationException("Cannot decode " + fileName);

                // Konvertiere auf Bgra8888 + Premul, falls nötig
                if (bitmap.ColorType != SKColorType.Bgra8888)
                {
                    // Reached only when the color type is not Bgra8888, so the conversion always
                    // yields a new bitmap and the decoded one can be disposed. A Bgra8888 bitmap
                    // with a non-premultiplied alpha type is left as decoded.
                    SKBitmap converted = ConvertToBgra8888Premul(bitmap);
                    // Each replacement disposes the bitmap it replaces, so only the returned
                    // instance remains alive and the caller owns it.
                    bitmap.Dispose();
                    bitmap = converted;
                }

                // Exif-Rotation anwenden 
                if (!ignoreExifData)
                {
                    // Any error while reading or applying the orientation is swallowed, and the
                    // bitmap is then returned in its stored orientation.
                    try
                    {
                        // TopLeft means the pixels are already upright, so the rotation step is
                        // skipped.
                        SKEncodedOrigin origin = codec.EncodedOrigin;
                        if (origin != SKEncodedOrigin.TopLeft)
                        {
                            SKBitmap rotated = ApplyExifOrientation(bitmap, origin);
                            bitmap.Dispose();
                            bitmap = rotated;
                        }
                    }
                    catch { }
                }

                return bitmap;
            }
        }

        /// <summary>
        /// Applies bitmap rotation/mirroring based on the EXIF EncodedOrigin value.
        /// </summary>
        public static SKBitmap ApplyExifOrientation(this SKBitmap src, SKEncodedOrigin origin)
        {
            // Builds a transform from stored pixels to upright pixels. PreConcat makes the scale
            // or rotation act on points first and the translation last, which moves the result
            // back into the positive quadrant.
            int w = src.Width;
            int h = src.Height;

            // Neue Größe je nach Orientierung
            bool swapWH = origin == SKEncodedOrigin.LeftTop || origin == SKEncodedOrigin.RightTop ||
                          origin == SKEncodedOrigin.RightBottom || origin == SKEncodedOrigin.LeftBottom;

            // The four 90 and 270 degree variants swap width and height. For example, a stored
            // 4000x3000 image tagged RightTop becomes 3000x4000.
            SKBitmap result = new SKBitmap(swapWH ? h : w, swapWH ? w : h, src.ColorType, src.AlphaType);

            using (SKCanvas canvas = new SKCanvas(result))
            {
                // Cleared to transparent because a drawn source that does not cover every pixel
                // would otherwise leave undefined content.
                canvas.Clear(SKColors.Transparent);

                // TopLeft and any unlisted value keep the identity, so the source is copied
                // unchanged.
                SKMatrix matrix = SKMatrix.CreateIdentity();

                switch (origin)
                {
                    // A point (x, y) maps to (w - x, y).
                    case SKEncodedOrigin.TopRight:      // Horizontal Mirror
                        matrix = SKMatrix.CreateTranslation(w, 0);
                        matrix = matrix.PreConcat(SKMatrix.CreateScale(-1, 1));
                        break;
                    // A point (x, y) maps to (w - x, h - y).
                    case SKEncodedOrigin.BottomRight:   // Rotate 180°
                        matrix = SKMatrix.CreateTranslation(w, h);
                        matrix = matrix.PreConcat(SKMatrix.CreateRotationDegrees(180));
                        break;
                    // A point (x, y) maps to (x, h - y).
                    case SKEncodedOrigin.BottomLeft:    // Vertical Mirror
                        matrix = SKMatrix.CreateTranslation(0, h);
                        matrix = matrix.PreConcat(SKMatrix.CreateScale(1, -1));
                        break;
                    case SKEncodedOrigin.LeftTop:       // Transpose
                        // Mirroring vertically first and then rotating by 90° swaps x and y, so
                        // the image stays in view without a shift.
                        matrix = SKMatrix.CreateRotationDegrees(90);
                        matrix = matrix.PreConcat(SKMatrix.CreateScale(1, -1));
                        break;
                    // The rotation sends (x, y) to (-y, x), and the shift by h gives (h - y, x),
                    // which lies inside the new h by w canvas.
                    case SKEncodedOrigin.RightTop:      // Rotate 90° CW
                        matrix = SKMatrix.CreateTranslation(h, 0);
                        matrix = matrix.PreConcat(SKMatrix.CreateRotationDegrees(90));
                        break;
                    case SKEncodedOrigin.RightBottom:   // Transverse
                        // Mirroring and rotating sends both x and y negative, so the shift is by
                        // the new width h and the new height w.
                        matrix = SKMatrix.CreateTranslation(h, w);
                        matrix = matrix.PreConcat(SKMatrix.CreateRotationDegrees(90));
                        matrix = matrix.PreConcat(SKMatrix.CreateScale(-1, 1));
                        break;
                    // The rotation sends (x, y) to (y, -x), and the shift by w gives (y, w - x).
                    case SKEncodedOrigin.LeftBottom:    // Rotate 270° CW
                        matrix = SKMatrix.CreateTranslation(0, w);
                        matrix = matrix.PreConcat(SKMatrix.CreateRotationDegrees(270));
                        break;
                    case SKEncodedOrigin.TopLeft:       // Normal
                        break;
                }

                // The matrix replaces the canvas transform, so the source is drawn at its own
                // origin and placed only by the matrix.
                canvas.SetMatrix(matrix);
                canvas.DrawBitmap(src, 0, 0);
                return result;
            }
        }

        /// <summary>
        /// The extension is lowercased, so ".JPG" and ".jpg" both map to Jpeg. A missing or
        /// unlisted extension throws NotSupportedException naming it.
        /// </summary>
        public static SKEncodedImageFormat GetImageFormat(string fileName)
        {
            // Path.GetExtension includes the leading dot, which matches the case labels.
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            return ext switch
            {
                ".jpg" or ".jpeg" => SKEncodedImageFormat.Jpeg,
                ".png" => SKEncodedImageFormat.Png,
                ".bmp" => SKEncodedImageFormat.Bmp,
                ".gif" => SKEncodedImageFormat.Gif,
                ".webp" => SKEncodedImageFormat.Webp,
                ".ico" => SKEncodedImageFormat.Ico,
                ".avif" => SKEncodedImageFormat.Avif,
                ".heif" => SKEncodedImageFormat.Heif,
                _ => throw new NotSupportedException("Unsupported extension: " + ext),
            };
        }

        /// <summary>
        /// Saves the given bitmap to the specified file. Decides about jpeg, png or bmp by file extension.
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="fileName"></param>
        public static void SaveJpg(this SKBitmap bitmap, string fileName, int quality = 90) => Save(bitmap, fileName, quality);

        /// <summary>
        /// Saves the given bitmap to the specified file. Decides about jpeg, png or bmp by file extension.
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="fileName"></param>
        public static void Save(this SKBitmap bitmap, string fileName, int quality = 90)
        {
            // The backup call runs before the extension is checked, so it also runs for a file
            // name whose format is then rejected.
            FileExtension.BackupFile(fileName); // Store backup copy

            // GetImageFormat accepts more formats than this method. Only Jpeg, Png and Bmp pass
            // the next switch, and the others throw NotSupportedException.
            SKEncodedImageFormat format = GetImageFormat(fileName);
            SKEncodedImageFormat finalFormat = format switch
            {
                SKEncodedImageFormat.Jpeg => SKEncodedImageFormat.Jpeg,
                SKEncodedImageFormat.Png => SKEncodedImageFormat.Png,
                SKEncodedImageFormat.Bmp => SKEncodedImageFormat.Bmp,
                _ => throw new NotSupportedException($"Format {format} not supported")
            };

            // The bitmap is wrapped in an image only so it can be encoded. quality is passed to
            // the encoder unchanged for every format.
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(finalFormat, quality);
            // File.Create replaces any existing file at the path.
            using var file = File.Create(fileName);
            data.SaveTo(file);
        }

        /// <summary>
        /// Always encodes as JPEG, unlike the file-name SaveJpg, which delegates to Save and so
        /// picks the format from the extension.
        /// </summary>
        public static void SaveJpg(this SKBitmap bitmap, Stream stream, int quality = 90) => Save(bitmap, stream, SKEncodedImageFormat.Jpeg, quality);

        /// <summary>
        /// Saves the given bitmap to the specified stream in the given format using a given quality.
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="stream"></param>
        /// <param name="quality"></param>
        public static void Save(this SKBitmap bitmap, Stream stream, SKEncodedImageFormat format, int quality)
        {
            // Encoded bytes are written at the stream's current position. The stream is not
            // disposed, so its ownership stays with the caller.
            using (SKImage image = SKImage.FromBitmap(bitmap))
            using (SKData data = image.Encode(format, quality))
            {
                data.SaveTo(stream);
            }
        }

        #endregion Save/Load

        #region Crop

        /// <summary>
        /// Returns a cropped version of the given bitmap limited to the given crop area.
        /// </summary>
        /// <param name="inputBitmap"></param>
        /// <param name="cropArea"></param>
        /// <returns></returns>
        public static SKBitmap Crop(this SKBitmap inputBitmap, SKRectI cropArea)
        {
            // cropArea is a struct parameter, so trimming it never changes the caller's rectangle.
            // Only Right and Bottom are trimmed to the bitmap, and Left and Top are used as given.
            try
            {
                // For example, a 100x100 bitmap and a crop of (50, 50, 150, 120) become (50, 50,
                // 100, 100), a 50x50 output.
                if (cropArea.Right > inputBitmap.Width) cropArea.Right = inputBitmap.Width;
                if (cropArea.Bottom > inputBitmap.Height) cropArea.Bottom = inputBitmap.Height;

                // The output is always Bgra8888 Premul, whatever the input's pixel format.
                SKBitmap outputBitmap = new SKBitmap(cropArea.Width, cropArea.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                using (SKCanvas canvas = new SKCanvas(outputBitmap))
                {
                    canvas.DrawBitmap(inputBitmap, cropArea, MySkiaExtensions.ToSKRect(0, 0, cropArea.Width, cropArea.Height));
                }
                return outputBitmap;
            }
            catch (Exception ex)
            {
                // On failure the error is logged and the input instance itself is returned, so the
                // caller may receive the same object it passed in and must not dispose both as if
                // they were separate bitmaps.
                Logger.Log(ex, LogType.Error, LogSubsystem, "Crop()");
                return inputBitmap;
            }
        }

        /// <summary>
        /// Crops the given bitmap to the given picture format size.
        /// </summary>
        /// <param name="inputBitmap"></param>
        /// <param name="pictureFormat"></param>
        /// <returns></returns>
        public static SKBitmap Crop(this SKBitmap inputBitmap, PictureFormat pictureFormat, HorizontalCropAlignment horizontalAlignment, VerticalCropAlignment verticalAlignment) => Crop(inputBitmap, GetCropBoundingBox(pictureFormat, new SKSizeI(inputBitmap.Width, inputBitmap.Height), horizontalAlignment, verticalAlignment));

        /// <summary>
        /// Center-aligned crop to the given format, the largest centered box of that aspect.
        /// </summary>
        public static SKBitmap Crop(this SKBitmap inputBitmap, PictureFormat pictureFormat) => Crop(inputBitmap, pictureFormat, HorizontalCropAlignment.Center, VerticalCropAlignment.Center);

        /// <summary>
        /// Crop around a focal point given as fractions of the width and height, with the box
        /// clamped inside the image.
        /// </summary>
        public static SKBitmap Crop(this SKBitmap inputBitmap, PictureFormat pictureFormat, double centerX, double centerY) => Crop(inputBitmap, GetCropBoundingBox(pictureFormat, new SKSizeI(inputBitmap.Width, inputBitmap.Height), centerX, centerY));

        #endregion Crop

        /// <summary>
        /// Copies rect by drawing the source image through it with cubic sampling into a new bitmap
        /// of rect's size, with the input's color and alpha type. Parts of rect outside the source
        /// stay transparent from the clear, and failures are wrapped in BitmapExtensionException.
        /// </summary>
        public static SKBitmap GetBitmapRect_SlowButWorking(this SKBitmap inputBitmap, SKRectI rect)
        {
            try
            {
                // Despite the name, the output has the rect's size, not a new scale.
                SKBitmap resized = new SKBitmap(rect.Width, rect.Height, inputBitmap.ColorType, inputBitmap.AlphaType);
                using (SKCanvas canvas = new SKCanvas(resized))
                {
                    canvas.Clear();
                    using (SKImage image = SKImage.FromBitmap(inputBitmap))
                    {
                        canvas.DrawImage(image, rect, MySkiaExtensions.ToSKRect(0, 0, rect.Width, rect.Height), HighQualitySampling);
                    }
                }
                return resized;
            }
            catch (Exception e)
            {
                throw new BitmapExtensionException($"Error getting bitmap rectangle (position: {rect.Left}, {rect.Top} / size: {rect.Width}x{rect.Height}) " +
                    $"from bitmap (size: {inputBitmap.Width}x{inputBitmap.Height}). Message: {e.Message}.", e);
            }
        }

        /// <summary>
        /// Intersects two rectangles. Any overlap with no area, including edges that only touch,
        /// yields SKRectI.Empty. For example, (-10, -10, 50, 50) clipped to (0, 0, 100, 100) gives
        /// (0, 0, 50, 50).
        /// </summary>
        private static SKRectI ClipRect(SKRectI rect, SKRectI bounds)
        {
            int l = Math.Max(rect.Left, bounds.Left);
            int t = Math.Max(rect.Top, bounds.Top);
            int r = Math.Min(rect.Right, bounds.Right);
            int b = Math.Min(rect.Bottom, bounds.Bottom);
            // Using <= means a zero-width or zero-height overlap also counts as empty.
            if (r <= l || b <= t) return SKRectI.Empty;

            return new SKRectI(l, t, r, b);
        }
        /// <summary>
        /// Creates a new bitmap from a part of the given bitmap, taking into account the possible negative offsets.
        /// </summary>
        public static SKBitmap GetBitmapRect(this SKBitmap inputBitmap, SKRectI rect)
        {
            // Copies the part of rect that lies inside the bitmap. Negative offsets are not padded
            // but cut off, so the result can be smaller than rect. For example, rect (-10, -10,
            // 50, 50) yields a 50x50 bitmap taken from the origin.
            if (inputBitmap == null) throw new ArgumentNullException(nameof(inputBitmap));

            // The bounds are in the bitmap's own pixel space, starting at (0, 0).
            SKRectI fullBounds = new SKRectI(0, 0, inputBitmap.Width, inputBitmap.Height);
            SKRectI clipped = ClipRect(rect, fullBounds);

            // A rect entirely outside the bitmap returns a 1x1 Bgra8888 bitmap instead of throwing
            // or returning null.
            if (clipped.IsEmpty) return new SKBitmap(1, 1, SKColorType.Bgra8888, SKAlphaType.Premul);

            // The subset keeps the input's color and alpha type.
            SKBitmap subset = new SKBitmap(clipped.Width, clipped.Height, inputBitmap.ColorType, inputBitmap.AlphaType);

            // ExtractSubset reports failure by returning false, which is turned into an exception
            // here.
            if (!inputBitmap.ExtractSubset(subset, clipped))
            {
                throw new InvalidOperationException("ExtractSubset failed.");
            }
            return subset;
        }

        /// <summary>
        /// Draws an overlay bitmap onto a background bitmap at a given position.
        /// </summary>
        /// <param name="backgroundBitmap">The base bitmap to draw onto.</param>
        /// <param name="overlayBitmap">The bitmap to draw on top.</param>
        /// <param name="position">Top-left position to draw the overlay at.</param>
        public static void DrawOverlayBitmap(this SKBitmap backgroundBitmap, SKBitmap overlayBitmap, SKPointI position)
        {
            // Draws into backgroundBitmap in place, with no copy. Source and destination share the
            // overlay's size, so it is placed without scaling, and parts beyond the background's
            // edges are simply not drawn.
            try
            {
                using (SKCanvas canvas = new SKCanvas(backgroundBitmap))
                {
                    // position is the top-left corner and may be negative.
                    SKRectI dest = MySkiaExtensions.ToSKRect(position.X, position.Y, overlayBitmap.Width, overlayBitmap.Height);
                    SKRectI source = MySkiaExtensions.ToSKRect(0, 0, overlayBitmap.Width, overlayBitmap.Height);
                    using (SKImage image = SKImage.FromBitmap(overlayBitmap))
                    {
                        canvas.DrawImage(image, source, dest, HighQualitySampling);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged. The background is then left as it was or partly drawn,
                // and the caller is not told.
                Logger.Log(ex, LogType.Error, LogSubsystem, "Exception during DrawOverlayBitmap().");
            }
        }

        /// <summary>
        /// Applies a color effect to picture.
        /// </summary>
        /// <param name="inputBitmap"></param>
        /// <param name="colorEffect"></param>
        /// <returns></returns>
        public static SKBitmap ApplyColorEffect(this SKBitmap inputBitmap, ColorEffects colorEffect)
        {
            // ColorEffects.None returns the same instance, not a copy, so callers must not dispose
            // the input and the result separately in that case.
            if (colorEffect == ColorEffects.None) return inputBitmap;

            // The output keeps the input's size, color type and alpha type.
            SKBitmap outputBitmap = new SKBitmap(inputBitmap.Width, inputBitmap.Height, inputBitmap.ColorType, inputBitmap.AlphaType);

            // Bgra8888 goes through the pointer path, and every other format takes the slower
            // per-pixel loop below.
            if (inputBitmap.ColorType == SKColorType.Bgra8888)
            {
                ApplyColorEffectBgra8888(inputBitmap, outputBitmap, colorEffect);
                return outputBitmap;
            }

            // Fallback: Slow pixel-by-pixel
            for (int y = 0; y < inputBitmap.Height; y++)
            {
                // GetPixel and SetPixel convert through SKColor, which handles any color type but
                // costs a call per pixel.
                for (int x = 0; x < inputBitmap.Width; x++)
                {
                    outputBitmap.SetPixel(x, y, ApplyColorEffect(inputBitmap.GetPixel(x, y), colorEffect));
                }
            }
            return outputBitmap;
        }

        /// <summary>
        /// Walks the source and destination rows with their own RowBytes strides, since the two
        /// bitmaps may pad rows differently. Each pixel is 4 bytes in B, G, R, A order.
        /// </summary>
        private static unsafe void ApplyColorEffectBgra8888(SKBitmap inputBitmap, SKBitmap outputBitmap, ColorEffects colorEffect)
        {
            byte* srcPixels = (byte*)inputBitmap.GetPixels().ToPointer();
            byte* dstPixels = (byte*)outputBitmap.GetPixels().ToPointer();
            for (int y = 0; y < inputBitmap.Height; y++)
            {
                // Each row start is computed from RowBytes and not from width times 4, so any row
                // padding is skipped.
                byte* srcRow = srcPixels + (y * inputBitmap.RowBytes);
                byte* dstRow = dstPixels + (y * outputBitmap.RowBytes);
                for (int x = 0; x < inputBitmap.Width; x++)
                {
                    // Translucent pixels use GetPixel and SetPixel so that premultiplied values
                    // are converted properly. Opaque pixels are stored the same premultiplied or
                    // not, so their bytes can be written directly.
                    if (srcRow[3] != 255)
                    {
                        outputBitmap.SetPixel(x, y, ApplyColorEffect(inputBitmap.GetPixel(x, y), colorEffect));
                    }
                    else
                    {
                        // The SKColor constructor takes red, green, blue, so bytes 2, 1 and 0 are
                        // read in reverse order.
                        SKColor color = ApplyColorEffect(new SKColor(srcRow[2], srcRow[1], srcRow[0], 255), colorEffect);
                        dstRow[0] = color.Blue;
                        dstRow[1] = color.Green;
                        dstRow[2] = color.Red;
                        dstRow[3] = 255;
                    }

                    srcRow += 4;
                    dstRow += 4;
                }
            }
        }

        /// <summary>
        /// Computes a weighted gray of 0.3 R, 0.59 G and 0.11 B, truncated to a byte. For example,
        /// (200, 100, 50) gives 60 + 59 + 5.5 = 124.5, which becomes 124.
        /// </summary>
        private static SKColor ApplyColorEffect(SKColor color, ColorEffects colorEffect)
        {
            // The weights add up to 1.0, so the gray value stays within 0 to 255.
            byte grayColor = (byte)(color.Green * 0.59 + color.Blue * 0.11 + color.Red * 0.3);
            switch (colorEffect)
            {
                case ColorEffects.BlackWhite:
                    return new(grayColor, grayColor, grayColor, color.Alpha);

                case ColorEffects.Sepia:
                    // Sepia keeps red at the gray value and dims green and blue. Gray 124 gives
                    // (124, 117, 101), and alpha is kept.
                    return new(grayColor, (byte)(grayColor * 0.95), (byte)(grayColor * 0.82), color.Alpha);

                default:
                    return color;
            }
        }

        /// <summary>
        /// Rotates the given bitmap about the given angle.
        /// </summary>
        /// <param name="inputBitmap"></param>
        /// <param name="theta"></param>
        /// <returns></returns>
        public static SKBitmap Rotate(this SKBitmap inputBitmap, float theta)
        {
            try
            {
                // The absolute cosine and sine give the bounding box of the rotated image for any
                // angle, negative ones included.
                double angleRad = theta * Math.PI / 180.0;
                float cosTheta = (float)Math.Abs(Math.Cos(angleRad));
                float sinTheta = (float)Math.Abs(Math.Sin(angleRad));

                // For example, 400x200 at 90 degrees gives 200x400, and at 45 degrees gives
                // 424x424 (600 x 0.7071, truncated).
                int newWidth = (int)(inputBitmap.Width * cosTheta + inputBitmap.Height * sinTheta);
                int newHeight = (int)(inputBitmap.Width * sinTheta + inputBitmap.Height * cosTheta);

                // The output is always Bgra8888 Premul, and it is cleared to transparent so the
                // corners outside the rotated image stay empty.
                SKBitmap rotated = new SKBitmap(newWidth, newHeight, SKColorType.Bgra8888, SKAlphaType.Premul);

                using (SKCanvas canvas = new SKCanvas(rotated))
                {
                    canvas.Clear(SKColors.Transparent);

                    // The order matters. The origin moves to the new center, the rotation happens
                    // about it, and the source is then shifted so that its own center sits on that
                    // origin.
                    canvas.Translate(newWidth / 2f, newHeight / 2f);
                    canvas.RotateDegrees(theta);
                    canvas.Translate(-inputBitmap.Width / 2f, -inputBitmap.Height / 2f);

                    using (SKPaint paint = new SKPaint { IsAntialias = true })
                    using (SKImage image = SKImage.FromBitmap(inputBitmap))
                    {
                        canvas.DrawImage(image, 0, 0, HighQualitySampling, paint);
                        return rotated;
                    }
                }
            }
            catch (Exception e)
            {
                throw new BitmapExtensionException($"Error rotating bitmap about {theta}° (size: {inputBitmap.Width}x{inputBitmap.Height}). Message: {e.Message}.", e);
            }
        }

        /// <summary>
        /// Mirrors the given bitmap horizontally.
        /// </summary>
        /// <param name="inputBitmap"></param>
        /// <returns></returns>
        public static SKBitmap MirrorHorizontal(this SKBitmap inputBitmap)
        {
            try
            {
                // The output is always Bgra8888 Premul with the input's size.
                SKBitmap mirrored = new SKBitmap(inputBitmap.Width, inputBitmap.Height, SKColorType.Bgra8888, SKAlphaType.Premul);

                using (SKCanvas canvas = new SKCanvas(mirrored))
                {
                    canvas.Clear(SKColors.Transparent);
                    // Scaling by -1 about x = w/2 maps each x to w - x, so the image flips in
                    // place without a separate translation.
                    canvas.Scale(-1, 1, inputBitmap.Width / 2f, 0);
                    canvas.DrawBitmap(inputBitmap, 0, 0);
                    return mirrored;
                }
            }
            catch (Exception e)
            {
                throw new BitmapExtensionException($"Error mirroring bitmap (size: {inputBitmap.Width}x{inputBitmap.Height}). Message: {e.Message}.", e);
            }
        }

        /// <summary>
        /// Increments the alpha channel by the given value and returns the result as a new bitmap.
        /// </summary>
        /// <param name="inputBitmap"></param>
        /// <param name="increment"></param>
        /// <returns></returns>
        public static unsafe SKBitmap IncrementAlphaChannel(this SKBitmap inputBitmap, short increment)
        {
            // Works on unpremultiplied Bgra8888 so that changing alpha does not require rescaling
            // the color bytes. The returned bitmap is also Unpremul.
            SKImageInfo info = new SKImageInfo(inputBitmap.Width, inputBitmap.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            using SKBitmap unpremultiplied = new SKBitmap(info);
            using (SKImage img = SKImage.FromBitmap(inputBitmap))
            {
                // ReadPixels converts whatever format the input has into the unpremultiplied
                // buffer.
                img.ReadPixels(info, unpremultiplied.GetPixels(), unpremultiplied.RowBytes, 0, 0);
            }

            // The output is created from the same info as the buffer, so the same rowBytes stride
            // is used to walk both.
            SKBitmap output = new SKBitmap(info);

            int width = unpremultiplied.Width;
            int height = unpremultiplied.Height;
            // RowBytes may exceed width times 4, so rows are addressed through this stride.
            int rowBytes = unpremultiplied.RowBytes;

            byte* srcBase = (byte*)unpremultiplied.GetPixels().ToPointer();
            byte* dstBase = (byte*)output.GetPixels().ToPointer();

            for (int y = 0; y < height; y++)
            {
                byte* srcRow = srcBase + (y * rowBytes);
                byte* dstRow = dstBase + (y * rowBytes);

                for (int x = 0; x < width; x++)
                {
                    dstRow[0] = srcRow[0]; // B
                    dstRow[1] = srcRow[1]; // G
                    dstRow[2] = srcRow[2]; // R
                    // The sum is computed as an int and clamped to 0 to 255. For example, alpha
                    // 200 plus 100 gives 255, and alpha 50 minus 100 gives 0.
                    int newAlpha = srcRow[3] + increment;
                    dstRow[3] = (byte)Math.Min(255, Math.Max(0, newAlpha)); // Alpha

                    srcRow += 4;
                    dstRow += 4;
                }
            }
            return output;
        }

        /// <summary>
        /// Returns true, if the given bitmap has a pixel with an alpha value below 255.
        /// </summary>
        /// <param name="inputBitmap"></param>
        /// <returns></returns>
        public static unsafe bool HasAlphaPixel(this SKBitmap inputBitmap)
        {
            // When the input is already Bgra8888 Premul, the same instance is returned, not a
            // copy, and only a copy is disposed.
            SKBitmap b32 = ConvertToBgra8888Premul(inputBitmap);
            using SKBitmap? converted = b32 != inputBitmap ? b32 : null;

            // The scan uses the converted copy's own dimensions and stride.
            int width = b32.Width;
            int height = b32.Height;
            int rowBytes = b32.RowBytes;

            byte* pixels = (byte*)b32.GetPixels().ToPointer();
            for (int y = 0; y < height; y++)
            {
                byte* row = pixels + (y * rowBytes);
                for (int x = 0; x < width; x++)
                {
                    // Returns at the first translucent pixel. An empty bitmap has no pixels and
                    // yields false.
                    if (row[3] < 255)
                        return true;
                    row += 4;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the input instance itself when it is already Bgra8888 Premul, so callers compare
        /// the result with the input before disposing it, as HasAlphaPixel and GetAverageColor do.
        /// </summary>
        public static SKBitmap ConvertToBgra8888Premul(this SKBitmap input)
        {
            // Both the color type and the alpha type must match for the shortcut.
            if (input.ColorType == SKColorType.Bgra8888 && input.AlphaType == SKAlphaType.Premul)
                return input;

            SKImageInfo targetInfo = new SKImageInfo(
                input.Width,
                input.Height,
                SKColorType.Bgra8888,
                SKAlphaType.Premul);

            SKBitmap output = new SKBitmap(targetInfo);

            using (SKImage image = SKImage.FromBitmap(input))
            {
                // On a failed conversion the new bitmap is disposed before throwing, so nothing is
                // left allocated.
                if (!image.ReadPixels(targetInfo, output.GetPixels(), output.RowBytes, 0, 0))
                {
                    output.Dispose();
                    throw new InvalidOperationException($"Cannot convert bitmap from {input.ColorType} to Bgra8888.");
                }
                return output;
            }
        }

        /// <summary>
        /// Averages only fully opaque pixels and returns an opaque color. Translucent and
        /// transparent pixels are ignored, and Black is returned when no opaque pixel exists.
        /// </summary>
        public static unsafe SKColor GetAverageColor(this SKBitmap inputBitmap)
        {
            // The converted copy, if any, is disposed when the method returns, and the input is
            // never disposed.
            SKBitmap b32 = ConvertToBgra8888Premul(inputBitmap);
            using SKBitmap? converted = b32 != inputBitmap ? b32 : null;

            int width = b32.Width;
            int height = b32.Height;
            int rowBytes = b32.RowBytes;

            byte* p = (byte*)b32.GetPixels().ToPointer();

            long tr = 0, tg = 0, tb = 0, ta = 0;
            long count = 0;

            for (int y = 0; y < height; y++)
            {
                byte* row = p + (y * rowBytes);
                for (int x = 0; x < width; x++)
                {
                    // Only alpha 255 passes, because a byte cannot exceed it. This keeps
                    // premultiplied color bytes out of the sums.
                    if (row[3] >= 255)
                    {
                        tb += row[0];
                        tg += row[1];
                        tr += row[2];
                        ta += row[3];
                        count++;
                    }
                    row += 4;
                }
            }

            // Integer division truncates. For example, the opaque pixels (255, 0, 0) and (0, 0,
            // 255) average to (127, 0, 127).
            if (count > 0)
            {
                return new SKColor(
                    (byte)(tr / count),
                    (byte)(tg / count),
                    (byte)(tb / count)
                );
            }
            // Returned for an empty or fully non-opaque bitmap.
            return SKColors.Black;
        }

        /// <summary>
        /// Compares two colors and returns the difference.
        /// </summary>
        public static double GetColorDifference(SKColor input, SKColor compare)
            => GetColorDifference(input.Red, input.Green, input.Blue, input.Alpha,
                                compare.Red, compare.Green, compare.Blue, compare.Alpha);

        /// <summary>
        /// Compares two colors and returns the difference.
        /// </summary>
        public static double GetColorDifference(byte iR, byte iG, byte iB, byte iA, byte cR, byte cG, byte cB, byte cA)
        {
            // Sums the absolute channel differences, which range from 0 to 765, and weights them
            // by the product of the two alphas normalized to 0 to 1.
            double iA_norm = iA / 255.0;
            double cA_norm = cA / 255.0;
            // If either color is fully transparent the difference is 0 whatever the channels are.
            // An opaque and a half-transparent (128) color are weighted by about 0.502.
            double alphaFactor = iA_norm * cA_norm;

            // For example, opaque (255, 0, 0) against opaque (0, 0, 0) gives 255.
            return (Math.Abs(iB - cB)
                  + Math.Abs(iR - cR)
                  + Math.Abs(iG - cG)) * alphaFactor;
        }

        /// <summary>
        /// Compares two images and returns the difference 
        /// </summary>
        public static double Compare(this SKBitmap inputBitmap, SKBitmap compareBitmap) => Compare(inputBitmap, compareBitmap, double.MaxValue);

        /// <summary>
        /// Compares two images and returns the difference
        /// </summary>
        public static unsafe double Compare(this SKBitmap inputBitmap, SKBitmap compareBitmap, double maxAllowedDiff)
        {
            // Both bitmaps must have the same size and be Bgra8888. Their alpha types are not
            // compared.
            if (inputBitmap.Width != compareBitmap.Width || inputBitmap.Height != compareBitmap.Height)
                throw new ArgumentException($"Bitmap sizes do not match: {inputBitmap.Width}x{inputBitmap.Height} vs {compareBitmap.Width}x{compareBitmap.Height}");

            // The check covers the color type only, because the loop below reads raw 4-byte
            // pixels.
            if (inputBitmap.ColorType != SKColorType.Bgra8888 || compareBitmap.ColorType != SKColorType.Bgra8888)
                throw new ArgumentException("Requires Bgra8888 format.");

            int width = inputBitmap.Width;
            int height = inputBitmap.Height;
            // The input's stride is used to walk both bitmaps.
            int rowBytes = inputBitmap.RowBytes;

            byte* p1 = (byte*)inputBitmap.GetPixels().ToPointer();
            byte* p2 = (byte*)compareBitmap.GetPixels().ToPointer();

            double totalError = 0;

            for (int y = 0; y < height; y++)
            {
                byte* row1 = p1 + (y * rowBytes);
                byte* row2 = p2 + (y * rowBytes);

                for (int x = 0; x < width; x++)
                {
                    byte b1 = row1[0], g1 = row1[1], r1 = row1[2], a1 = row1[3];
                    byte b2 = row2[0], g2 = row2[1], r2 = row2[2], a2 = row2[3];

                    totalError += GetColorDifference(r1, g1, b1, a1, r2, g2, b2, a2);
                    // Once the running sum exceeds maxAllowedDiff, the scan stops and returns
                    // double.MaxValue. With the default of double.MaxValue no finite sum exceeds
                    // it, so every pixel is summed.
                    if (totalError > maxAllowedDiff) return double.MaxValue;

                    row1 += 4; row2 += 4;
                }
            }
            return totalError;
        }

        /// <summary>
        /// Returns the alpha mask of a bitmap.
        /// </summary>
        public static unsafe SKBitmap Mask(this SKBitmap inputBitmap, int incAlpha)
        {
            // The mask copies the input's info, so it has the same format. The loop then reads and
            // writes raw 4-byte pixels with alpha at byte 3.
            SKBitmap maskBitmap = new SKBitmap(inputBitmap.Info);

            byte* src = (byte*)inputBitmap.GetPixels().ToPointer();
            byte* dst = (byte*)maskBitmap.GetPixels().ToPointer();

            int width = inputBitmap.Width;
            int height = inputBitmap.Height;
            // The input's stride is used for both bitmaps, since they share the same info.
            int rowBytes = inputBitmap.RowBytes;

            for (int y = 0; y < height; y++)
            {
                byte* srcRow = src + (y * rowBytes);
                byte* dstRow = dst + (y * rowBytes);

                for (int x = 0; x < width; x++)
                {
                    // Alpha from original into inverted grayscale
                    byte alpha = srcRow[3];
                    // Opaque pixels become black and fully transparent ones white. For example,
                    // alpha 255 with incAlpha -128 gives gray 0 and alpha 127.
                    byte inverted = (byte)(255 - alpha);

                    dstRow[0] = inverted;
                    dstRow[1] = inverted;
                    dstRow[2] = inverted;

                    // New alpha = original alpha + incAlpha
                    int newAlpha = alpha + incAlpha;
                    if (newAlpha < 0) newAlpha = 0;
                    if (newAlpha > 255) newAlpha = 255;
                    dstRow[3] = (byte)newAlpha;

                    srcRow += 4;
                    dstRow += 4;
                }
            }

            return maskBitmap;
        }


        /// <summary>
        /// Returns a bitmap enlarged by width on both axes. The mask of the input, offset by width,
        /// lies beneath the original image drawn at the origin. For example, a 100x100 input with
        /// width 10 gives 110x110.
        /// </summary>
        public static SKBitmap DrawDropShadow(this SKBitmap inputBitmap, int width, int incAlpha)
        {
            using SKBitmap mask = Mask(inputBitmap, incAlpha);
            using SKBitmap shadow = new SKBitmap(inputBitmap.Width, inputBitmap.Height, false);
            // Copies the mask into a bitmap of the same size that is marked as not opaque, using
            // the shared cubic sampling.
            mask.ScalePixels(shadow, HighQualitySampling);
            // Marked as not opaque, and cleared to transparent below, so the area not covered by
            // the image or the shadow stays transparent.
            SKBitmap result = new SKBitmap(inputBitmap.Width + width, inputBitmap.Height + width, false);
            using (SKCanvas canvas = new SKCanvas(result))
            {
                canvas.Clear(SKColors.Transparent);
                // The shadow sits at width, where the canvas is width larger, so all of it
                // stays inside the result.
                canvas.DrawBitmap(shadow, new SKPoint(width, width));
                canvas.DrawBitmap(inputBitmap, new SKPoint(0, 0)); // overlay original image
                return result;
            }
        }

        /// <summary>
        /// Draws a stroked rectangle into the given bitmap in place.
        /// </summary>
        public static void DrawFrame(this SKBitmap bitmap, int width, SKColor color)
        {
            using (SKCanvas canvas = new SKCanvas(bitmap))
            {
                canvas.Save();
                // The identity matrix is set between Save and Restore, so the frame is drawn in
                // plain pixel coordinates.
                canvas.SetMatrix(SKMatrix.CreateIdentity());
                using (SKPaint paint = new SKPaint {
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = width,
                    Color = color,
                    IsAntialias = true
                })
                {
                    // A stroke is centered on its path, so insetting the path by half the width
                    // keeps the whole stroke inside the bitmap. Width 10 puts the path 5 pixels in
                    // and covers pixels 0 to 10 from each edge.
                    float offset = width / 2f;
                    SKPath path = new SKPath();
                    path.MoveTo(offset, offset); // upper left
                    path.LineTo(bitmap.Width - offset, offset); // upper right
                    path.LineTo(bitmap.Width - offset, bitmap.Height - offset); // lower right
                    path.LineTo(offset, bitmap.Height - offset); // lower left
                    path.Close(); // back to upper left
                    canvas.DrawPath(path, paint);
                    canvas.Restore();
                }
            }
        }

        // Zusätzliche nützliche Methoden

        public static SKEncodedOrigin GetEncodedOrigin(string filePath)
        {
            // Opening a missing file throws. A file the codec cannot read reports TopLeft, the
            // value for no rotation.
            using (FileStream fs = File.OpenRead(filePath))
            using (SKCodec codec = SKCodec.Create(fs))
            {
                // A null codec falls through to TopLeft, so the caller cannot tell an unreadable
                // image from an upright one.
                return codec?.EncodedOrigin ?? SKEncodedOrigin.TopLeft;
            }
        }

        /// <summary>
        /// Decodes straight into Bgra8888 Premul at the codec's native size. Unlike Open, no EXIF
        /// orientation is applied.
        /// </summary>
        public static SKBitmap FromByteArray(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            using (SKCodec codec = SKCodec.Create(stream))
            {
                // The codec info keeps the encoded dimensions, and only the pixel format is
                // overridden.
                SKBitmap bmp = new SKBitmap(codec.Info.WithColorType(SKColorType.Bgra8888).WithAlphaType(SKAlphaType.Premul));
                codec.GetPixels(bmp.Info, bmp.GetPixels());
                return bmp;
            }
        }

        /// <summary>
        /// Encodes the bitmap into a byte array, with quality defaulting to 100.
        /// </summary>
        public static byte[] ToByteArray(this SKBitmap bitmap, SKEncodedImageFormat format, int quality = 100)
        {
            using (SKImage image = SKImage.FromBitmap(bitmap))
            using (SKData data = image.Encode(format, quality))
                return data.ToArray();
        }

        /// <summary>
        /// Copies the pixels into a new bitmap of the requested color and alpha type, with the
        /// conversion done by the pixmap ReadPixels call.
        /// </summary>
        public static SKBitmap ConvertPixelFormat(this SKBitmap source, SKColorType colorType, SKAlphaType alphaType)
        {
            SKImageInfo info = new SKImageInfo(source.Width, source.Height, colorType, alphaType);
            SKBitmap result = new SKBitmap(info);

            using (SKPixmap src = source.PeekPixels())
            using (SKPixmap dst = new SKPixmap(info, result.GetPixels(), result.RowBytes))
            {
                // The converted bitmap is returned, and both pixmaps are disposed as the using
                // blocks end.
                src.ReadPixels(dst);
                return result;
            }
        }

        /// <summary>
        /// Draws text centered on the bitmap, in place, using bold Arial at textSize.
        /// </summary>
        public static void DrawOverlayText(this SKBitmap bitmap, string text, float textSize, SKColor color)
        {
            using SKCanvas canvas = new SKCanvas(bitmap);

            using SKFont font = new SKFont(SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold), textSize);

            using SKPaint paint = new SKPaint
            {
                Color = color,
                IsAntialias = true
            };

            // Get the bounding rectangle of the text
            SKRect bounds = new SKRect(0, 0, bitmap.Width, bitmap.Height);

            // Horizontal centering
            float x = bounds.MidX;

            // Vertical centering with font metrics
            SKFontMetrics metrics = font.Metrics;
            // Ascent is negative and descent positive, so this centers the glyph height on MidY.
            // For example, ascent -20 and descent 5 put the baseline at MidY + 7.5.
            float y = bounds.MidY - (metrics.Ascent + metrics.Descent) / 2;

            // Center alignment makes x the middle of the text, so x = MidX centers it
            // horizontally.
            canvas.DrawText(text, x, y, SKTextAlign.Center, font, paint);
        }

        /// <summary>
        /// Returns a copy of baseBitmap in which alpha is set to 0 wherever sourceBitmap's pixel at
        /// the same position has the RGB of sourceColor. Source alpha is not compared, and the
        /// result's color bytes are left as they were.
        /// </summary>
        public static unsafe SKBitmap SetColorToTransparency(this SKBitmap sourceBitmap, SKBitmap baseBitmap, SKColor sourceColor)
        {
            if (sourceBitmap.ColorType != SKColorType.Bgra8888 || baseBitmap.ColorType != SKColorType.Bgra8888)
                throw new ArgumentException("Requires 32bpp BGRA format.");

            // baseBitmap itself is not changed, because the copy carries the edits.
            SKBitmap resultBitmap = new SKBitmap(baseBitmap.Info);
            baseBitmap.CopyTo(resultBitmap); 

            int width = sourceBitmap.Width;
            int height = sourceBitmap.Height;
            // The loop takes its size and stride from sourceBitmap and uses them for the result as
            // well.
            int rowBytes = sourceBitmap.RowBytes;

            byte* srcPixels = (byte*)sourceBitmap.GetPixels().ToPointer();
            byte* dstPixels = (byte*)resultBitmap.GetPixels().ToPointer();

            for (int y = 0; y < height; y++)
            {
                byte* srcRow = srcPixels + (y * rowBytes);
                byte* dstRow = dstPixels + (y * rowBytes);

                for (int x = 0; x < width; x++)
                {
                    // The bytes are in B, G, R order, so byte 2 is compared with red and byte 0
                    // with blue.
                    if (srcRow[2] == sourceColor.Red &&
                        srcRow[1] == sourceColor.Green &&
                        srcRow[0] == sourceColor.Blue)
                    {
                        // Only the alpha byte is cleared, so the matched pixel becomes transparent
                        // while its color bytes stay in the result.
                        dstRow[3] = 0; // Alpha = 0
                    }

                    srcRow += 4;
                    dstRow += 4;
                }
            }

            return resultBitmap;
        }
    }
}
