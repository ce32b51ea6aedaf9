using lorrira.Mosaic.Preprocessor;
using SkiaSharp;
using lorrira.Utils.Logging;
using lorrira.Utils.Progress;

namespace lorrira.Mosaic.Postprocessor
{
    /// <summary>
    /// Turns preprocessor output into the final image. A null input or result is allowed by the
    /// signature.
    /// </summary>
    public interface IMosaicPostprocessor : IMessageReporting
    {
        SKBitmap? Render(PostprocessorData? renderData, bool isDemo, IProgressManager progressManager);
    }
}
