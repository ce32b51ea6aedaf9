using lorrira.Utils.ReflectionObfuscator;

namespace lorrira.Mosaic.Postprocessor
{
    /// <summary>
    /// Specifies the postprocessor to use (render the image).
    /// Member order sets the underlying values; append new kinds at the end.
    /// </summary>
    [ExcludeFromObfucation]
    public enum PostprocessorTypes
    {
        /// <summary>
        /// The whole picture will be generated as one big image.
        /// </summary>
        [ExcludeFromObfucation]
        Complete,

        /// <summary>
        /// The picture will be subdivided into equal parts.
        /// </summary>
        [ExcludeFromObfucation]
        Part,

        /// <summary>
        /// Legacy: Zoom the static image with OpenSeaDragon.
        /// </summary>
        [ExcludeFromObfucation]
        Zoomify,

        /// <summary>
        /// Zoom the (interactive) image with OpenSeaDragon.
        /// </summary>
        [ExcludeFromObfucation]
        DeepZoom
    }
}
