using lorrira.Mosaic.Preprocessor;
using SkiaSharp;
using lorrira.Utils.Logging;
using lorrira.Utils.Progress;

namespace lorrira.Mosaic.Postprocessor
{
    /// <summary>
    /// Describes methods to get processor information.
    /// Turns preprocessor output into the final image. A null input or result is allowed by the
    /// signature.
    /// </summary>
    public interface IMosaicPostprocessor : IMessageReporting
    {
        /// <summary>
        /// Takes the information from the preprocessor and actually renders the final mosaic.
        /// </summary>
        /// <param name="renderData">A PostprocessorData instance containing all info the preprocessor has specified to render the image.</param>
        /// <param name="isDemo">If true, adds a demo label to the image.</param>
        /// <param name="progressManager">An instance of a class supporting IProgressManager to handle progress reporting.</param>
        /// <returns>The final bitmap.</returns>
        SKBitmap? Render(PostprocessorData? renderData, bool isDemo, IProgressManager progressManager);
    }
}
