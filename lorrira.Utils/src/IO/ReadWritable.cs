using System.Text;

namespace lorrira.Utils.IO;

/// <summary>
/// Base of a record stored in a binary file. Read and Write remember the reader or writer and the
/// record's position in the stream, so a record can later fetch data or patch itself in place.
/// Several records share one stream; on Dispose a stream is closed only if no other registered
/// record still uses it (see <see cref="ReadWritableCollector"/>).
/// </summary>
public abstract class ReadWritable : IDisposable
{
	private bool disposed;

	protected ReadWritable()
	{
		ReadWritableCollector.Instance.RegisterReadWritable(this);
	}

	/// <summary>Reader the record was read with; later reads seek on it.</summary>
	public BinaryReader? Reader { get; set; }

	private BinaryWriter? writer;

	/// <summary>
	/// Writer over the record's file, used to patch the record in place. Its stream is taken when
	/// the writer is set, because BinaryWriter.BaseStream flushes, which must not happen while
	/// another thread writes through the same writer.
	/// </summary>
	public BinaryWriter? Writer
	{
		get => writer;
		set
		{
			writer = value;
			WriteStream = value?.BaseStream;
		}
	}

	/// <summary>Stream position where the record starts.</summary>
	public long FilePosition { get; set; }

	internal Stream? ReadStream => Reader?.BaseStream;

	internal Stream? WriteStream { get; private set; }

	/// <summary>Reads the record at the reader's position; returns the number of bytes read.</summary>
	public long Read(BinaryReader reader)
	{
		Reader = reader;
		FilePosition = reader.BaseStream.Position;
		return ReadData(reader);
	}

	/// <summary>Writes the record at the writer's position; returns the number of bytes written.</summary>
	public long Write(BinaryWriter writer)
	{
		Writer = writer;
		FilePosition = writer.BaseStream.Position;
		return WriteData(writer);
	}

	public abstract long ReadData(BinaryReader reader);

	public abstract long WriteData(BinaryWriter writer);

	/// <summary>Reads a string written by <see cref="WriteString"/> and adds its length to bytes.</summary>
	protected static string ReadString(BinaryReader reader, ref long bytes)
	{
		int length = reader.ReadInt32();
		byte[] data = reader.ReadBytes(length);
		bytes += 4 + data.Length;
		return Encoding.UTF8.GetString(data);
	}

	/// <summary>
	/// Writes value as an Int32 byte count followed by its UTF-8 bytes (null as empty); returns
	/// the number of bytes written.
	/// </summary>
	protected static long WriteString(BinaryWriter writer, string? value)
	{
		byte[] data = Encoding.UTF8.GetBytes(value ?? string.Empty);
		writer.Write(data.Length);
		writer.Write(data);
		return 4 + data.Length;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool callDispose)
	{
		if (disposed)
			return;
		disposed = true;
		if (callDispose)
		{
			ReadWritableCollector collector = ReadWritableCollector.Instance;
			Stream? readStream = ReadStream;
			Stream? writeStream = WriteStream;
			if (readStream != null && !collector.StreamIsUsed(this, readStream))
				readStream.Close();
			collector.CacheStreamIsUsed(readStream, true);
			if (writeStream != null && !collector.StreamIsUsed(this, writeStream))
				writeStream.Close();
			collector.CacheStreamIsUsed(writeStream, true);
		}
		ReadWritableCollector.Instance.UnregisterReadWritable(this);
	}
}
