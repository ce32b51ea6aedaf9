using lorrira.Mosaic.Database;
using SkiaSharp;
using lorrira.Utils.Logging;
using lorrira.Utils.Progress;

namespace lorrira.Mosaic.Preprocessor
{
    /// <summary>
    /// Both calls take the same config and managers. The preview call returns a bitmap, while
    /// Process returns data for the postprocessor.
    /// </summary>
    public interface IMosaicPreprocessor : IMessageReporting
    {
        SKBitmap? GetPreviewBitmap(MosaicPreprocessorConfig preprocessorConfig, IProgressManager progressManager, IPreviewImageManager previewManager);

        PostprocessorData? Process(MosaicPreprocessorConfig preprocessorConfig, IProgressManager progressManager, IPreviewImageManager previewManager);
    }
}
