/*
 * Holds one rendered mosaic image as JPEG-encoded bytes, together with the blend value used for
 * it. SetBitmapData encodes an SKBitmap into a memory stream at the shared JPEG quality and keeps
 * the resulting byte array.
 */
using System.IO;
using SkiaSharp;
using lorrira.Mosaic.Defines;
using lorrira.Utils.Graphics;

namespace lorrira.Mosaic.UI.Rapid
{
    [ExcludeFromObfucation]
    public class MosaicRendering
    {
        private byte[] bitmapData;
        private double blendValue;

        public byte[] BitmapData
        {
            get { return bitmapData; }
            set { bitmapData = value; }
        }

        public double BlendValue
        {
            get { return blendValue; }
            set { blendValue = value; }
        }

        public void SetBitmapData(SKBitmap bitmap)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                bitmap.SaveJpg(memoryStream, MosaicDefines.JpgQuality);
                // ToArray copies the stream's contents into a new array, so the stored bytes
                // remain valid after the stream is disposed.
                bitmapData = memoryStream.ToArray();
            }
        }

        private string pathDetail = string.Empty;
        private string pathFull = string.Empty;
        private string pathFullDemo = string.Empty;
        private string pathPreview = string.Empty;
    }
}
