using System;

namespace lorrira.Utils.Graphics
{
    /// <summary>
    /// Thrown when Skia fails inside a BitmapExtension operation; the message names the sizes involved.
    /// </summary>
    public class BitmapExtensionException : Exception
    {
        public BitmapExtensionException(string message, Exception innerException) : base(message, innerException) { }
    }
}
