/*
 * Stores a small copy of an image, scaled so its shorter side is ShortSideMaxLength pixels and
 * held as premultiplied BGRA8888. It is serialized as width, height, byte count and PNG data.
 */
using SkiaSharp;
using lorrira.Utils.Graphics;
using lorrira.Utils.IO;

namespace lorrira.Mosaic.Database
{
	public class AverageColors : ReadWritable
	{
		public const int ShortSideMaxLength = 10;

		private SkiaSharp.SKBitmap bitmap;

		private bool disposeHandled;

		public AverageColors(BinaryReader fromReader)
		{
			base.Read(fromReader);
		}

		public AverageColors(BinaryReader fromReader, ref long bytesRead)
		{
			bytesRead += base.Read(fromReader);
		}

		public AverageColors(AverageColors source)
		{
			// Copies the pixels so that the two instances can be disposed independently.
			bitmap = source.bitmap.Copy();
		}

		public AverageColors(SkiaSharp.SKBitmap fromBitmap)
		{
			var resized = fromBitmap.Resize(ShortSideMaxLength, BitmapExtension.SideType.ShorterSide);
			// The resized bitmap is disposed only when a converted copy replaces it; otherwise it
			// becomes the stored bitmap.
			if (resized.ColorType != SKColorType.Bgra8888 || resized.AlphaType != SKAlphaType.Premul)
			{
				using (resized)
					bitmap = resized.ConvertPixelFormat(SKColorType.Bgra8888, SKAlphaType.Premul);
			}
			else
			{
				bitmap = resized;
			}
		}

		public override long ReadData(BinaryReader reader)
		{
			// Width and height are skipped because the PNG carries its own size. The returned 12 +
			// size counts the three Int32 headers, so a 400-byte PNG gives 412.
			reader.ReadInt32();
			reader.ReadInt32();
			int size = reader.ReadInt32();
			byte[] image = reader.ReadBytes(size);
			bitmap = BitmapExtension.FromByteArray(image);
			return 12 + size;
		}

		/// <summary>
		/// Returns the owned bitmap itself, which this object's Dispose frees.
		/// </summary>
		public SkiaSharp.SKBitmap ToBitmap()
		{
			return bitmap;
		}

		public override long WriteData(BinaryWriter writer)
		{
			writer.Write(bitmap.Width);
			writer.Write(bitmap.Height);
			using (MemoryStream mem = new MemoryStream())
			{
				bitmap.Save(mem, SKEncodedImageFormat.Png, 100);
				int size = (int)mem.Length;
				writer.Write(size);
				mem.WriteTo(writer.BaseStream);
				return 12 + size;
			}
		}

		protected override void Dispose(bool callDispose)
		{
			if (!disposeHandled)
			{
				bitmap?.Dispose();
				base.Dispose(callDispose);
				disposeHandled = true;
			}
		}
	}
}
