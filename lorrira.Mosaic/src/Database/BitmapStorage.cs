/*
 * Holds one encoded tile image, which comes from one of three sources. It may be a bitmap given to
 * SetBitmap and encoded at write time, or bytes given to SetEncoded and written once. It may also
 * be a record read from the database, where ReadData only notes the position and length and skips
 * the bytes. GetBitmap and GetEncodedBitmap then fetch those bytes on demand through the base
 * class's Reader.
 */
using SkiaSharp;
using lorrira.Mosaic.Defines;
using lorrira.Utils.Graphics;
using lorrira.Utils.IO;

namespace lorrira.Mosaic.Database
{
	public class BitmapStorage : ReadWritable
	{
		private SkiaSharp.SKBitmap bitmap;

		private int encodedLength;

		private long bitmapPosition;

		private byte[] encodedBitmap;

		private SkiaSharp.SKEncodedImageFormat bitmapFormat = SkiaSharp.SKEncodedImageFormat.Jpeg;

		private bool disposeHandled;

		private SkiaSharp.SKSizeI size;

		public SkiaSharp.SKSizeI Size
		{
			get
			{
				return size;
			}
			set
			{
				size = value;
			}
		}

		public SkiaSharp.SKBitmap GetBitmap()
		{
			if (bitmap == null)
			{
				// With no held bitmap, each call decodes a new bitmap from the stream, and that
				// bitmap is neither kept nor disposed here.
				return BitmapExtension.FromByteArray(GetEncodedBitmap());
			}
			return bitmap;
		}

		public byte[] GetEncodedBitmap()
		{
			// Reading seeks the stream all items of a database share, so the seek and the read
			// hold its lock and reads of several threads do not interleave.
			lock (Reader.BaseStream)
			{
				Reader.BaseStream.Seek(bitmapPosition, SeekOrigin.Begin);
				return Reader.ReadBytes(encodedLength);
			}
		}

		public void SetEncoded(SkiaSharp.SKSizeI bitmapSize, byte[] encoded)
		{
			this.size = bitmapSize;
			this.encodedBitmap = encoded;
		}

		public override long ReadData(BinaryReader reader)
		{
			size = new SkiaSharp.SKSizeI(reader.ReadInt32(), reader.ReadInt32());
			encodedLength = reader.ReadInt32();
			bitmapPosition = reader.BaseStream.Position;
			// Skips the image bytes so the reader ends at the next record. The returned 12 +
			// encodedLength counts the width, height and length fields.
			reader.BaseStream.Seek(encodedLength, SeekOrigin.Current);
			return 12 + encodedLength;
		}

		public void SetBitmap(SkiaSharp.SKBitmap newBitmap, SkiaSharp.SKEncodedImageFormat newBitmapFormat)
		{
			bitmap = newBitmap;
			bitmapFormat = newBitmapFormat;
		}

		public override long WriteData(BinaryWriter writer)
		{
			// A held bitmap takes precedence over encoded bytes. JPEG is written with
			// MosaicDefines.JpgQuality and other formats with quality 100.
			if (bitmap != null)
			{
				writer.Write(bitmap.Width);
				writer.Write(bitmap.Height);
				using (MemoryStream mem = new MemoryStream())
				{
					if (bitmapFormat == SKEncodedImageFormat.Jpeg)
					{
						bitmap.SaveJpg(mem, MosaicDefines.JpgQuality);
					}
					else
					{
						bitmap.Save(mem, bitmapFormat, 100);
					}
					encodedLength = (int)mem.Length;
					writer.Write(encodedLength);
					mem.WriteTo(writer.BaseStream);
					return 12 + encodedLength;
				}
			}
			if (encodedBitmap != null)
			{
				writer.Write(size.Width);
				writer.Write(size.Height);
				encodedLength = encodedBitmap.Length;
				writer.Write(encodedLength);
				writer.Write(encodedBitmap);
				// The bytes are dropped after writing, so a second write with no bitmap set throws
				// below.
				encodedBitmap = null;
				return 12 + encodedLength;
			}
			throw new ArgumentException("SKBitmap of BitmapStorage not set.");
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
