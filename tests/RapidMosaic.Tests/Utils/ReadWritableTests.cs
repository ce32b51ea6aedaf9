/*
 * Checks that ReadWritable records written one after another to a single stream report byte counts
 * that add up to the stream length, and that reading them back in the same order restores their
 * values, their start offsets and the reader they came from. NamedNumber is the smallest such
 * record: a string through the base class helpers plus an Int32.
 */
using lorrira.Utils.IO;

namespace RapidMosaic.Tests.Utils;

public class ReadWritableTests
{
	[Fact]
	public void Records_WrittenToOneStream_ReadBackWithPositionsAndByteCounts()
	{
		using var stream = new MemoryStream();
		var writer = new BinaryWriter(stream);
		// A non-ASCII name makes the counts follow encoded bytes rather than characters.
		using var first = new NamedNumber { Name = "Größe.jpg", Number = 7 };
		// Empty string and negative number cover the edge values.
		using var second = new NamedNumber { Name = string.Empty, Number = -1 };

		long firstBytes = first.Write(writer);
		long secondBytes = second.Write(writer);
		// Flushing before reading Length makes sure every written byte has reached the stream.
		writer.Flush();
		Assert.Equal(stream.Length, firstBytes + secondBytes);

		stream.Position = 0;
		var reader = new BinaryReader(stream);
		using var firstRead = new NamedNumber();
		using var secondRead = new NamedNumber();
		Assert.Equal(firstBytes, firstRead.Read(reader));
		Assert.Equal(secondBytes, secondRead.Read(reader));

		Assert.Equal(("Größe.jpg", 7), (firstRead.Name, firstRead.Number));
		Assert.Equal((string.Empty, -1), (secondRead.Name, secondRead.Number));
		Assert.Equal(0, firstRead.FilePosition);
		// FilePosition is where each record began: 0 for the first, and right after the first
		// record's bytes for the second.
		Assert.Equal(firstBytes, secondRead.FilePosition);
		Assert.Same(reader, secondRead.Reader);
	}

	private sealed class NamedNumber : ReadWritable
	{
		public string Name { get; set; } = string.Empty;

		public int Number { get; set; }

		public override long ReadData(BinaryReader reader)
		{
			long bytes = 0;
			Name = ReadString(reader, ref bytes);
			Number = reader.ReadInt32();
			// The 4 is the size of the Int32 read above; bytes already holds what ReadString
			// counted.
			return bytes + 4;
		}

		public override long WriteData(BinaryWriter writer)
		{
			long bytes = WriteString(writer, Name);
			writer.Write(Number);
			return bytes + 4;
		}
	}
}
