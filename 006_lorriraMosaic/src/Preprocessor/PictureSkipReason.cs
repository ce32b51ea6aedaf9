namespace lorrira.Mosaic.Preprocessor
{
    /// <summary>
    /// Each value names one reason a picture is left out.
    /// </summary>
    public enum PictureSkipReason
    {
        Unreadable,
        UnsupportedFormat,
        Damaged,
        AspectRatio,
        NotPlaced
    }
}
