/*
 * Holds one tile's original size, encoded format, file name, free-text metadata and optional focus
 * region, and serializes them in a fixed order through ReadData and WriteData. Both methods return
 * the number of bytes they handled. The focus block is only read or written when formatVersion is
 * at least 2. Neither method stores formatVersion itself, so the reader must use the same version
 * the writer used. Any assignment to Focus also marks the focus as analyzed.
 */
using lorrira.Mosaic.SmartCrop;
using SkiaSharp;
using lorrira.Utils.Graphics;
using lorrira.Utils.IO;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace lorrira.Mosaic.Database
{
    public class TileMetadata : ReadWritable
    {
        private FocusRegion? focus;
        private bool focusAnalyzed;
        private int formatVersion = 2;
        private string metadata = string.Empty;
        private string originalFileName = string.Empty;
        private SKEncodedImageFormat originalImageFormat = SKEncodedImageFormat.Jpeg;
        private SKSizeI originalSize = new(0, 0);

        public TileMetadata(BinaryReader reader) : this()
        {
            Read(reader);
        }

        public TileMetadata()
        {
        }

        [XmlIgnore]
        [JsonIgnore]
        public FocusRegion? Focus
        {
            get => focus;

            // Assigning null still sets focusAnalyzed, so null then means analyzed with no focus
            // found, not "never analyzed".
            set
            {
                focus = value;
                focusAnalyzed = true;
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool FocusAnalyzed => focusAnalyzed;

        [XmlIgnore]
        [JsonIgnore]
        public int FormatVersion
        {
            get => formatVersion;

            set => formatVersion = value;
        }

        public string Metadata
        {
            get => metadata;

            set => metadata = value;
        }

        public string OriginalFileName
        {
            get => originalFileName;

            set => originalFileName = value;
        }

        [XmlIgnore]
        [JsonIgnore]
        public SKEncodedImageFormat OriginalImageFormat
        {
            get => originalImageFormat;

            set => originalImageFormat = value;
        }

        public SKSizeI OriginalSize
        {
            get => originalSize;

            set => originalSize = value;
        }

        public override long ReadData(BinaryReader reader)
        {
            long retVal = 0;
            // Width comes before height, as in WriteData; the two Int32 values count as 8 bytes.
            originalSize = new SKSizeI(reader.ReadInt32(), reader.ReadInt32());
            retVal += 8;

            // The format is stored as text and parsed back by GetFormatFromString; ReadString adds
            // its consumed length to retVal through the ref parameter.
            var formatAsString = ReadString(reader, ref retVal);
            originalImageFormat = formatAsString.GetFormatFromString();

            originalFileName = ReadString(reader, ref retVal);
            metadata = ReadString(reader, ref retVal);

            // With a version below 2, the data ends after metadata and the focus fields keep their
            // current values.
            if (formatVersion >= 2)
            {
                var focusState = reader.ReadByte();
                retVal++;

                // Byte 0 means not analyzed, 1 means analyzed with none found, and 2 means a
                // region follows. Any other byte counts as analyzed but reads no region.
                focusAnalyzed = focusState != FocusNotAnalyzed;
                if (focusState == FocusFound)
                {
                    focus = FocusRegion.Read(reader);
                    // BinarySize must match the bytes FocusRegion.Read consumes, or the returned
                    // length drifts.
                    retVal += FocusRegion.BinarySize;
                }
            }

            // Worked example with a region present: 8 for the size, plus the three string lengths,
            // plus 1 state byte, plus FocusRegion.BinarySize.
            return retVal;
        }

        /// <summary>
        /// The focus line prints "none" when analyzed without a region, and "not analyzed"
        /// otherwise.
        /// </summary>
        public override string ToString()
        => $"Original file name: {originalFileName}{Environment.NewLine}Original format: {originalImageFormat}{Environment.NewLine}Original size: {originalSize}{Environment.NewLine}Focus: {focus?.ToString() ?? (focusAnalyzed ? "none" : "not analyzed")}{Environment.NewLine}Metadata: {Environment.NewLine}{metadata}{Environment.NewLine}";

        public override long WriteData(BinaryWriter writer)
        {
            long retVal = 0;
            writer.Write(originalSize.Width);
            writer.Write(originalSize.Height);
            retVal += 8;

            // Writes the enum name, such as "Jpeg", which ReadData parses back.
            retVal += WriteString(writer, originalImageFormat.ToString());
            retVal += WriteString(writer, originalFileName);
            retVal += WriteString(writer, metadata);

            if (formatVersion >= 2)
            {
                // A region present gives 2, analyzed without one gives 1, otherwise 0.
                var focusState = focus is not null
                    ? FocusFound
                    : (focusAnalyzed ? FocusNone : FocusNotAnalyzed);

                writer.Write(focusState);
                retVal++;

                if (focus is not null)
                {
                    focus.Write(writer);
                    retVal += FocusRegion.BinarySize;
                }
            }

            return retVal;
        }

        /// <summary>
        /// These state bytes are shared by ReadData and WriteData, so changing a value breaks
        /// reading stored data.
        /// </summary>
        private const byte FocusNotAnalyzed = 0;
        private const byte FocusNone = 1;
        private const byte FocusFound = 2;
    }
}
