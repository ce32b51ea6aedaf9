using lorrira.Mosaic.Database;
using SkiaSharp;
using lorrira.Utils.Logging;
using lorrira.Utils.Progress;

namespace lorrira.Mosaic.Preprocessor
{
    /// <summary>
    /// Describes methods to get preprocessor information to create real cards.
    /// Both calls take the same config and managers. The preview call returns a bitmap, while
    /// Process returns data for the postprocessor.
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
        SKBitmap? GetPreviewBitmap(MosaicPreprocessorConfig preprocessorConfig, IProgressManager progressManager, IPreviewImageManager previewManager);

        /// <summary>
        /// Takes the input from the booking and turns it into placed pictures.
        ///
        /// You probably want to call IMosaicPostprocessor.Render() method afterwards to draw them onto the canvas.
        /// </summary>
        /// <param name="preprocessorConfig">
        /// Config holder instance used to retrieve database settings and pass them to the processor.
        /// </param>
        /// <param name="progressManager">An instance of a class supporting IProgressManager to handle progress reporting.</param>
        /// <param name="previewManager">An instance of a preview manager to access already loaded images.</param>
        /// <returns>A PostprocessorData instance containing all info needed to render the image.</returns>
        PostprocessorData? Process(MosaicPreprocessorConfig preprocessorConfig, IProgressManager progressManager, IPreviewImageManager previewManager);
    }
}
