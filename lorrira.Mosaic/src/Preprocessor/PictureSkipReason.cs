namespace lorrira.Mosaic.Preprocessor
{
    /// <summary>
    /// How and why was an image skipped?
    /// Each value names one reason a picture is left out.
    /// </summary>
    public enum PictureSkipReason
    {
        /// <summary>
        /// If set, the picture is completely unreadable, so the preprocessor just skips it.
        /// </summary>
        Unreadable,

        /// <summary>
        /// If set, the picture is either
        /// 1. a picture we do not support, even by workaround or
        /// 2. a disabled picture (deleted, inactive...) in the booking.
        /// The preprocessor has to handle each of these cases.
        /// </summary>
        UnsupportedFormat,

        /// <summary>
        /// If set, the picture is damaged and considered unreadable. But it worked once and will work again after some time,
        /// so there's actually a chance to re-download it!
        /// </summary>
        Damaged,

        /// <summary>
        /// If set, the preprocessor found a suitable grid point, but the picture's aspect ratio does not match the cell it
        /// occupies (and thus it does not fit).
        /// </summary>
        AspectRatio,

        /// <summary>
        /// If set, there was no place left for the image, so it could not be used at all.
        /// </summary>
        NotPlaced
    }
}
