using lorrira.Mosaic.Database;
using lorrira.Utils.Logging;
using lorrira.Utils.Progress;
using SkiaSharp;

namespace lorrira.Mosaic.Preprocessor;

/// <summary>
/// How and why was an image skipped?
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


/// <summary>
/// Describes methods to get preprocessor information to create real cards.
/// </summary>
public interface IMosaicPreprocessor : IMessageReporting
{
    /// <summary>
    /// Retrieves a temporary (not real) preprocessor output with (possibly) placeholder-filled cells/grid points for
    /// preview purposes.
    /// </summary>
    /// <param name="preprocessorConfig">Config holder instance used to retrieve database settings.</param>
    /// <param name="progressManager">An instance of a class supporting IProgressManager to handle progress reporting.</param>
    /// <param name="previewManager">An instance of a preview manager to access already loaded images.</param>
    /// <returns>The final bitmap.</returns>
    SKBitmap GetPreviewBitmap(
        MosaicPreprocessorConfig preprocessorConfig,
        IProgressManager progressManager,
        IPreviewImageManager previewManager
    );


    /// <summary>
    /// Takes the input from the booking and turns it into placed pictures.
    ///
    /// You probably want to call IRenderProvider.Render() method afterwards to draw them onto the canvas.
    /// </summary>
    /// <param name="preprocessorConfig">
    /// Config holder instance used to retrieve database settings and pass them to the processor.
    /// </param>
    /// <param name="progressManager">An instance of a class supporting IProgressManager to handle progress reporting.</param>
    /// <param name="previewManager">An instance of a preview manager to access already loaded images.</param>
    /// <returns>A PostprocessorData instance containing all info needed to render the image.</returns>
    PostprocessorData Process(
        MosaicPreprocessorConfig preprocessorConfig,
        IProgressManager progressManager,
        IPreviewImageManager previewManager
    );
}
