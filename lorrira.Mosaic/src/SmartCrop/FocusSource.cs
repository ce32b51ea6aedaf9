namespace lorrira.Mosaic.SmartCrop
{
    /// <summary>
    /// Detection engine type to use.
    /// The values start at 1, so a zero byte matches no source.
    /// </summary>
    public enum FocusSource : byte
    {
        /// <summary>
        /// Face detector: Extracts all faces, determines a focus rectangle that covers all of them.
        /// Falls back to object detector then to saliency detector if no faces found.
        /// </summary>
        Faces = 1,

        /// <summary>
        /// Object detector: Extracts the biggest object, determines a focus rectangle around it.
        /// Falls back to saliency detector if no objects found.
        /// </summary>
        Objects = 2,

        /// <summary>
        /// Saliency detector: Finds the brightest spot and mimics that.
        /// </summary>
        Saliency = 3
    }
}
