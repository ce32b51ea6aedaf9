namespace lorrira.Mosaic.Preprocessor
{
    /// <summary>
    /// A source picture left out of the mosaic and why; saved with the project, so it keeps a
    /// parameterless constructor and settable properties for the XmlSerializer.
    /// </summary>
    public class SkippedPicture
    {
        public SkippedPicture()
        {
        }

        public SkippedPicture(string path, PictureSkipReason reason, string? shortName = null)
        {
            Path = path;
            Reason = reason;
            ShortName = shortName;
        }

        /// <summary>
        /// Full path of the picture file.
        /// </summary>
        public string Path { get; set; } = string.Empty;

        public PictureSkipReason Reason { get; set; }

        /// <summary>
        /// Path relative to the job's folder, or null if none was given.
        /// </summary>
        public string? ShortName { get; set; }
    }

    /// <summary>
    /// The form of a <see cref="SkippedPicture"/> sent with an upload: a name without the user's
    /// folders, and the reason.
    /// </summary>
    public class ShortSkippedPicture
    {
        public ShortSkippedPicture(string name, PictureSkipReason reason)
        {
            Name = name;
            Reason = reason;
        }

        public string Name { get; }

        public PictureSkipReason Reason { get; }
    }
}
