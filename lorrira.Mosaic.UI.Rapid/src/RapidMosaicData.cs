/*
 * Root object of the persisted project state, stored as XML through XmlSerializer. Open reads a
 * file and deserializes it, and Save serializes the current instance to a file. Because
 * XmlSerializer works with public read/write properties, the property pairs below define the
 * stored format. The data covers the input path, the mosaic types with their solutions, the print
 * size, pictures that failed to read, and a picture count.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using lorrira.Mosaic.Preprocessor;

namespace lorrira.Mosaic.UI.Rapid
{
    [ExcludeFromObfucation]
    public class RapidMosaicData
    {
        /// <summary>
        /// This is for persistent storing.
        /// </summary>
        public static RapidMosaicData Open(string fileName)
        {
            // The StreamReader throws if the file does not exist. It detects the encoding from a
            // byte-order mark and otherwise reads the file as UTF-8.
            using (StreamReader reader = new StreamReader(fileName))
            {
                return DeSerialize(reader);
            }
        }

        /// <summary>
        /// This is for persistent storing.
        /// </summary>
        public void Save(string fileName)
        {
            // Any existing file is overwritten. The writer is closed even if serialization throws.
            using (TextWriter writer = new StreamWriter(fileName))
            {
                Serialize(writer);
            }
        }

        /// <summary>
        /// Deserializes an instance from XML.
        /// </summary>
        private static RapidMosaicData DeSerialize(TextReader textReader)
        {
            // A new serializer is built on every call, so Open and Save share no state.
            XmlSerializer serializer = new XmlSerializer(typeof(RapidMosaicData));
            return serializer.Deserialize(textReader) as RapidMosaicData;
        }

        /// <summary>
        /// Serializes the current instance as XML to the given writer.
        /// </summary>
        private void Serialize(TextWriter textWriter)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(RapidMosaicData));
            serializer.Serialize(textWriter, this);
        }

        public string InputPath
        {
            get { return inputPath; }
            set { inputPath = value; }
        }

        public List<MosaicType> MosaicTypes
        {
            get { return mosaicTypes; }
            set { mosaicTypes = value; }
        }

        public PrintSize PrintSize
        {
            get { return printSize; }
            set { printSize = value; }
        }

        public List<SkippedPicture> ReadErrors
        {
            get { return readErrors; }
            // Assigning null stores an empty list instead, so ReadErrors is never null.
            // RapidUploadHelper relies on this when it concatenates the list without a check.
            set { readErrors = value ?? new List<SkippedPicture>(); }
        }

        public int PictureCount
        {
            get { return pictureCount; }
            set { pictureCount = value; }
        }

        /// <summary>
        /// These defaults give a freshly constructed instance empty collections and an empty path
        /// before anything is loaded.
        /// </summary>
        private string inputPath = string.Empty;
        private List<MosaicType> mosaicTypes = new List<MosaicType>();
        private PrintSize printSize;
        private List<SkippedPicture> readErrors = new List<SkippedPicture>();
        private int pictureCount;
    }
}
