/*
 * Represents one tile record of the database: a deleted flag byte followed by the AverageColors,
 * the TileMetadata and the BitmapStorage, read and written in that order. An item is built from an
 * image that is oriented, resized, scanned for focus and color-adjusted, or read back from a
 * stream, or derived from another item with new encoded bytes. Each item disposes its three parts.
 * Setting Deleted rewrites the flag byte of the stored record in place.
 */
using SkiaSharp;
using lorrira.Mosaic.SmartCrop;
using lorrira.Utils.Graphics;
using lorrira.Utils.IO;

namespace lorrira.Mosaic.Database
{
	public class DatabaseItem : ReadWritable
	{
		private AverageColors averageColors;

		private bool deleted;

		private bool disposeHandled;

		private BitmapStorage bitmapStorage = new BitmapStorage();

		private TileMetadata metadata = new TileMetadata();

		public DatabaseItem(SkiaSharp.SKBitmap bitmap, string originalFileName, int resolution, bool ignoreExifData)
			: this(bitmap, originalFileName, resolution, ignoreExifData, ColorEffects.None)
		{
		}

		public DatabaseItem(SkiaSharp.SKBitmap bitmap, string originalFileName, int resolution, bool ignoreExifData, ColorEffects colorEffect)
		{
			// Orientation failures are ignored so files without readable EXIF data still load
			// unrotated. A rotated copy belongs to this constructor; the given bitmap to the caller.
			SkiaSharp.SKBitmap givenBitmap = bitmap;
			if (!ignoreExifData)
			{
				try
				{
					SKEncodedOrigin origin = BitmapExtension.GetEncodedOrigin(originalFileName);
					bitmap = BitmapExtension.ApplyExifOrientation(bitmap, origin);
				}
				catch
				{
				}
			}

			// Focus detection sees the resized image before the color effect is applied.
			var resized = BitmapExtension.Resize(bitmap, resolution);
			metadata.Focus = SmartCrop.FocusDetector.Detect(resized);
			var effectBitmap = BitmapExtension.ApplyColorEffect(resized, colorEffect);
			// When ApplyColorEffect returned a new bitmap, the resized one is no longer needed.
			// When it returned the same one, freeing it would break the storage below.
			if (effectBitmap != resized)
				resized.Dispose();
			// The storage takes the effect bitmap itself and frees it on Dispose.
			averageColors = new AverageColors(effectBitmap);
			SkiaSharp.SKEncodedImageFormat imageFormat = BitmapExtension.GetImageFormat(originalFileName);
			SkiaSharp.SKEncodedImageFormat storedFormat = SkiaSharp.SKEncodedImageFormat.Jpeg;
			// Sources in GIF, PNG, WebP or AVIF, formats that can carry transparency, are stored
			// as PNG; all other sources are stored as JPEG.
			switch (imageFormat)
			{
			case SkiaSharp.SKEncodedImageFormat.Gif:
			case SkiaSharp.SKEncodedImageFormat.Png:
			case SkiaSharp.SKEncodedImageFormat.Webp:
			case SkiaSharp.SKEncodedImageFormat.Avif:
				storedFormat = SkiaSharp.SKEncodedImageFormat.Png;
				break;
			}
			bitmapStorage.SetBitmap(effectBitmap, storedFormat);
			metadata.OriginalFileName = originalFileName;
			// The recorded original size is that of the oriented image, taken before resizing.
			metadata.OriginalSize = MySkiaExtensions.GetSize(bitmap);
			if (bitmap != givenBitmap)
				bitmap.Dispose();

			metadata.OriginalImageFormat = BitmapExtension.GetImageFormat(originalFileName);
		}

		public DatabaseItem(string bitmapFileName, int resolution, bool ignoreExifData)
			: this(SkiaSharp.SKBitmap.Decode(bitmapFileName), bitmapFileName, resolution, ignoreExifData)
		{
		}

		public DatabaseItem(string bitmapFileName, int resolution, bool ignoreExifData, ColorEffects colorEffect)
			: this(SkiaSharp.SKBitmap.Decode(bitmapFileName), bitmapFileName, resolution, ignoreExifData, colorEffect)
		{
		}

		public DatabaseItem(BinaryReader reader)
		{
			Read(reader);
		}

		public DatabaseItem(BinaryReader reader, int formatVersion)
		{
			// Set before Read, so the value is already in place while the record is read.
			metadata.FormatVersion = formatVersion;
			Read(reader);
		}

		/// <summary>
		/// Builds an item that takes over the source's size, file name, format and metadata but
		/// carries new encoded image bytes and a replacement focus region. The average colors are
		/// copied so that each item disposes its own.
		/// </summary>
		internal DatabaseItem(DatabaseItem source, byte[] encodedBitmap, FocusRegion? focus)
		{
			averageColors = new AverageColors(source.averageColors);
			bitmapStorage.SetEncoded(source.bitmapStorage.Size, encodedBitmap);
			metadata.OriginalFileName = source.metadata.OriginalFileName;
			metadata.OriginalSize = source.metadata.OriginalSize;
			metadata.OriginalImageFormat = source.metadata.OriginalImageFormat;
			metadata.Metadata = source.metadata.Metadata;
			metadata.Focus = focus;
		}

		public DatabaseItem(BinaryReader reader, ref long bytesRead)
		{
			bytesRead += Read(reader);
		}

		/// <summary>
		/// Gets the average colors of the source image.
		/// </summary>
		public AverageColors AverageColors
		{
			get
			{
				return averageColors;
			}
		}

		/// <summary>
		/// Gets the bitmap storage of this <see cref="DatabaseItem"/>.
		/// </summary>
		public BitmapStorage BitmapStorage
		{
			get
			{
				return bitmapStorage;
			}
		}

		/// <summary>
		/// Gets the <see cref="TileMetadata" /> that contains the meta data of this <see cref="DatabaseItem" />.
		/// </summary>
		public TileMetadata Metadata
		{
			get
			{
				return metadata;
			}
		}

		/// <summary>
		/// Gets the deletion status of this <see cref="DatabaseItem"/>.
		/// </summary>
		internal bool Deleted
		{
			get
			{
				return deleted;
			}

			set
			{
				// Needs the base class's Writer and this record's FilePosition. WriteData with
				// onlyDeleted writes just the flag byte and leaves the rest of the record
				// untouched.
				deleted = value;
				// The seek is required because the flag is the first byte of the stored record.
				// The lock keeps lazy bitmap reads on the shared stream from moving in between.
				lock (Writer.BaseStream)
				{
					Writer.BaseStream.Seek(FilePosition, SeekOrigin.Begin);
					WriteData(Writer, true);
				}
			}
		}

		public override long ReadData(BinaryReader reader)
		{
			long bytes = 0;
			deleted = reader.ReadBoolean();
			bytes++;
			// The AverageColors constructor adds its own byte count to bytes, so the total is 1
			// plus the lengths of the three parts.
			averageColors = new AverageColors(reader, ref bytes);
			bytes += metadata.Read(reader);
			bytes += bitmapStorage.Read(reader);
			return bytes;
		}

		public override string ToString()
		{
			return metadata.OriginalFileName;
		}

		public override long WriteData(BinaryWriter writer)
		{
			return WriteData(writer, false);
		}

		protected override void Dispose(bool callDispose)
		{
			if (!disposeHandled)
			{
				averageColors?.Dispose();
				bitmapStorage?.Dispose();
				metadata?.Dispose();
				base.Dispose(callDispose);
				disposeHandled = true;
			}
		}
		/// <summary>
		/// With onlyDeleted the result is 1, the size of the flag.
		/// </summary>
		private long WriteData(BinaryWriter writer, bool onlyDeleted)
		{
			long bytes = 0;
			writer.Write(deleted);
			bytes++;
			if (!onlyDeleted)
			{
				bytes += averageColors.Write(writer);
				bytes += metadata.Write(writer);
				bytes += bitmapStorage.Write(writer);
			}
			return bytes;
		}
	}
}
