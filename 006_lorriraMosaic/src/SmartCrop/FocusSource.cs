namespace lorrira.Mosaic.SmartCrop
{
    /// <summary>
    /// The values start at 1, so a zero byte matches no source.
    /// </summary>
    public enum FocusSource : byte
    {
        Faces = 1,
        Objects = 2,
        Saliency = 3
    }
}
