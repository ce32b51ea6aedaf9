using SkiaSharp;
using lorrira.Mosaic.Preprocessor;
using lorrira.Mosaic.SmartCrop;
using lorrira.Utils.Graphics;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;
using lorrira.Utils.Progress;
using lorrira.Utils.Threading;

namespace lorrira.Mosaic.Database
{
	/// <summary>
	/// The tile database file (.fmedb2): a header of magic and format version, then one
	/// <see cref="DatabaseItem"/> record per picture. New records are appended; a deleted record
	/// only gets its leading flag patched in place. Readers, writers and the lazy bitmap reads of
	/// all items share one stream, and lock it for each seek.
	/// </summary>
	public class MosaicDatabase : IDisposable
	{
		/// <summary>
		/// Version 1 records hold no focus state; version 2 adds it to <see cref="TileMetadata"/>.
		/// </summary>
		public const int CurrentFormatVersion = 2;

		private const string ObjectName = "Database";

		private static readonly byte[] Magic = "FMDB"u8.ToArray();

		/// <summary>
		/// Extensions of the picture formats SkiaSharp decodes.
		/// </summary>
		private static readonly string[] BitmapExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp", ".ico"];

		/// <summary>
		/// Extensions of picture formats SkiaSharp does not decode; FindBitmaps reports these files.
		/// </summary>
		private static readonly string[] OtherPictureExtensions = [".tif", ".tiff", ".heic", ".heif", ".avif", ".psd", ".raw", ".dng", ".cr2", ".nef", ".arw", ".jxl"];

		private readonly string fileName;

		private readonly FileStream stream;

		private readonly BinaryReader reader;

		private readonly BinaryWriter writer;

		private readonly int formatVersion;

		private readonly List<DatabaseItem> items = new List<DatabaseItem>();

		private readonly List<SkippedPicture> addErrors = new List<SkippedPicture>();

		private bool disposeHandled;

		/// <summary>
		/// Opens the database file, or creates it with a header, and loads its items.
		/// </summary>
		public MosaicDatabase(string fileName)
		{
			this.fileName = fileName;
			stream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
			reader = new BinaryReader(stream);
			writer = new BinaryWriter(stream);
			try
			{
				if (stream.Length == 0)
				{
					writer.Write(Magic);
					writer.Write(CurrentFormatVersion);
					formatVersion = CurrentFormatVersion;
				}
				else
				{
					if (!reader.ReadBytes(Magic.Length).SequenceEqual(Magic))
						throw new InvalidDataException($"\"{fileName}\" is no mosaic database.");
					formatVersion = reader.ReadInt32();
				}
				Load();
			}
			catch
			{
				stream.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Gets the pictures that the last <see cref="Add"/> could not read, with the reason.
		/// </summary>
		public IReadOnlyList<SkippedPicture> AddErrors => addErrors;

		/// <summary>
		/// Gets the number of items that are not deleted.
		/// </summary>
		public int Count => items.Count;

		public string FileName => fileName;

		/// <summary>
		/// Gets the items that are not deleted, one per original file name. Items added since the
		/// last <see cref="Load"/> are not among them.
		/// </summary>
		public List<DatabaseItem> Items => items;

		private static long HeaderSize => Magic.Length + sizeof(int);

		/// <summary>
		/// Lists the pictures in a folder that SkiaSharp can decode; other picture files go to
		/// illegalFiles. A missing folder gives no pictures.
		/// </summary>
		/// <param name="skipHidden">Leaves out hidden and system files and folders.</param>
		public static string[] FindBitmaps(string path, SearchOption searchOption, bool skipHidden, IProgressManager? progressManager, List<string>? illegalFiles)
		{
			if (!Directory.Exists(path))
				return [];
			progressManager?.InitStart(LocalizationService.Instance.GetString(ObjectName, "searching", path), -1);
			EnumerationOptions options = new EnumerationOptions
			{
				RecurseSubdirectories = searchOption == SearchOption.AllDirectories,
				AttributesToSkip = skipHidden ? FileAttributes.Hidden | FileAttributes.System : 0
			};
			List<string> bitmaps = new List<string>();
			foreach (string file in Directory.EnumerateFiles(path, "*", options))
			{
				string extension = Path.GetExtension(file).ToLowerInvariant();
				if (BitmapExtensions.Contains(extension))
					bitmaps.Add(file);
				else if (OtherPictureExtensions.Contains(extension))
					illegalFiles?.Add(file);
			}
			return bitmaps.ToArray();
		}

		public static int GetDatabaseCount(List<MosaicDatabase> databases)
		{
			return databases.Sum(d => d.Count);
		}

		/// <summary>
		/// Rewrites a database of an older format version, or one with records whose focus was
		/// never analysed, in the current format; deleted records are left out. A missing file is
		/// left alone.
		/// </summary>
		public static void UpgradeFormat(string fileName, IProgressManager? progressManager)
		{
			if (!File.Exists(fileName))
				return;
			string upgradeFileName = fileName + ".upgrade";
			using (MosaicDatabase database = new MosaicDatabase(fileName))
			{
				if (database.formatVersion == CurrentFormatVersion && database.items.All(i => i.Metadata.FocusAnalyzed))
					return;
				progressManager?.InitStart(LocalizationService.Instance.GetString(ObjectName, "upgrading", database.Count), database.Count);
				File.Delete(upgradeFileName);
				using (MosaicDatabase upgrade = new MosaicDatabase(upgradeFileName))
				{
					foreach (DatabaseItem item in database.items)
					{
						FocusRegion? focus = item.Metadata.Focus;
						if (!item.Metadata.FocusAnalyzed)
						{
							using (SKBitmap bitmap = item.BitmapStorage.GetBitmap())
								focus = FocusDetector.Detect(bitmap);
						}
						using (DatabaseItem upgraded = new DatabaseItem(item, item.BitmapStorage.GetEncodedBitmap(), focus))
							upgrade.Append(upgraded);
						progressManager?.Progress();
					}
				}
			}
			File.Move(upgradeFileName, fileName, true);
		}

		/// <summary>
		/// Appends a record for each file not yet in the database, read in parallel. Files that
		/// cannot be read go to <see cref="AddErrors"/> and errors. Call <see cref="Load"/>
		/// afterwards to get the new items.
		/// </summary>
		/// <param name="removeMissing">Marks the items whose file is not among files deleted.</param>
		public void Add(string[] files, int resolution, bool removeMissing, bool ignoreExifData, ref string[] errors, IProgressManager? progressManager, IPreviewImageManager? previewManager, ColorEffects colorEffect)
		{
			addErrors.Clear();
			if (removeMissing)
			{
				HashSet<string> present = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
				foreach (DatabaseItem item in items.Where(i => !present.Contains(i.Metadata.OriginalFileName)).ToList())
				{
					item.Deleted = true;
					items.Remove(item);
					item.Dispose();
				}
			}
			HashSet<string> known = new HashSet<string>(items.Select(i => i.Metadata.OriginalFileName), StringComparer.OrdinalIgnoreCase);
			string[] newFiles = files.Where(known.Add).ToArray();

			progressManager?.InitStart(LocalizationService.Instance.GetString(ObjectName, "adding", newFiles.Length), newFiles.Length);
			previewManager?.Reset();
			Parallel.ForEach(newFiles, new ParallelOptions { MaxDegreeOfParallelism = ThreadDefines.ThreadCount }, (file, state) =>
			{
				if (progressManager != null && progressManager.IsTerminated)
				{
					state.Stop();
					return;
				}
				PictureSkipReason reason = PictureSkipReason.Unreadable;
				bool added = false;
				try
				{
					using (SKBitmap? bitmap = Decode(file, ref reason))
					{
						if (bitmap != null)
						{
							using (DatabaseItem item = new DatabaseItem(bitmap, file, resolution, ignoreExifData, colorEffect))
							{
								item.Metadata.FormatVersion = formatVersion;
								Append(item);
								added = true;
							}
						}
					}
				}
				catch (Exception e)
				{
					Logger.Log(e, LogType.Error, ObjectName, $"Adding \"{file}\" failed.");
					reason = PictureSkipReason.Unreadable;
				}
				if (!added)
				{
					Logger.Log(LogType.Warning, ObjectName, $"Skipped \"{file}\": {reason}.");
					lock (addErrors)
						addErrors.Add(new SkippedPicture(file, reason));
				}
				previewManager?.Progress();
				progressManager?.Progress();
			});
			errors = [.. errors, .. addErrors.Select(e => $"{e.Path}: {e.Reason}")];
		}

		/// <summary>
		/// Reads every record that is not deleted into <see cref="Items"/>, disposing the items
		/// read before. Of records with the same original file name only the first is kept.
		/// </summary>
		public void Load(IProgressManager? progressManager = null)
		{
			progressManager?.InitStart(LocalizationService.Instance.GetString(ObjectName, "loadingDatabase", fileName), -1);
			DisposeItems();
			HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			lock (stream)
			{
				stream.Seek(HeaderSize, SeekOrigin.Begin);
				while (stream.Position < stream.Length)
				{
					DatabaseItem item = new DatabaseItem(reader, formatVersion);
					if (item.Deleted || !names.Add(item.Metadata.OriginalFileName))
					{
						item.Dispose();
						continue;
					}
					// The Deleted setter patches the record through this writer.
					item.Writer = writer;
					items.Add(item);
				}
			}
		}

		public void Dispose()
		{
			if (!disposeHandled)
			{
				DisposeItems();
				writer.Dispose();
				reader.Dispose();
				disposeHandled = true;
			}
		}

		/// <summary>
		/// Decodes a whole picture. No codec for the file means unreadable; data that ends early or
		/// is broken means damaged; anything else the codec cannot do means an unsupported format.
		/// </summary>
		private static SKBitmap? Decode(string file, ref PictureSkipReason reason)
		{
			using (SKCodec codec = SKCodec.Create(file))
			{
				if (codec == null)
				{
					reason = PictureSkipReason.Unreadable;
					return null;
				}
				SKBitmap bitmap = new SKBitmap(codec.Info.WithColorType(SKColorType.Bgra8888).WithAlphaType(SKAlphaType.Premul));
				SKCodecResult result = codec.GetPixels(bitmap.Info, bitmap.GetPixels());
				if (result == SKCodecResult.Success)
					return bitmap;
				bitmap.Dispose();
				reason = result is SKCodecResult.IncompleteInput or SKCodecResult.ErrorInInput or SKCodecResult.InvalidInput
					? PictureSkipReason.Damaged
					: PictureSkipReason.UnsupportedFormat;
				return null;
			}
		}

		private void Append(DatabaseItem item)
		{
			lock (stream)
			{
				stream.Seek(0, SeekOrigin.End);
				item.Write(writer);
			}
		}

		private void DisposeItems()
		{
			foreach (DatabaseItem item in items)
				item.Dispose();
			items.Clear();
		}
	}
}
