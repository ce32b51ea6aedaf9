namespace lorrira.Utils.Graphics
{
    /// <summary>
    /// Shape of a picture, given by its aspect ratio (width / height).
    /// </summary>
    public class PictureFormat
    {
        /// <summary>
        /// 4:3, the landscape shape the create view uses for a new format.
        /// </summary>
        public static PictureFormat Landscape => new PictureFormat(4, 3);

        public PictureFormat(double aspectRatio) => AspectRatio = aspectRatio;

        public PictureFormat(int width, int height) : this((double)width / height) { }

        public double AspectRatio { get; }
    }
}
