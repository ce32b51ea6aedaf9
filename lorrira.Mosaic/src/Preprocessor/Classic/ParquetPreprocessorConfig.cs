/*
 * Holds a ParquetPreprocessor pattern, defaulting to P1L1, and a tile count, defaulting to 1000,
 * on top of the shared preprocessor settings.
 */
namespace lorrira.Mosaic.Preprocessor.Classic;

public class ParquetPreprocessorConfig : MosaicPreprocessorConfig
{
    private ParquetPreprocessor.Pattern pattern = ParquetPreprocessor.Patterns.P1L1;
    private int tileCount = 1000;

    public ParquetPreprocessor.Pattern Pattern
    {
        get => pattern;
        set => pattern = value;
    }

    public int TileCount
    {
        get => tileCount;
        set => tileCount = value;
    }
}
