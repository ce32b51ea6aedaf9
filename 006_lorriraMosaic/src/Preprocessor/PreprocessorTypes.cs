using lorrira.Utils.ReflectionObfuscator;

namespace lorrira.Mosaic.Preprocessor
{
    /// <summary>
    /// Member order sets the underlying values; append new styles at the end.
    /// </summary>
    [ExcludeFromObfucation]
    public enum PreprocessorTypes
    {
        [ExcludeFromObfucation]
        Classic,

        [ExcludeFromObfucation]
        Parquet,

        [ExcludeFromObfucation]
        Chaos,

        [ExcludeFromObfucation]
        Detail,

        [ExcludeFromObfucation]
        Collage
    }
}
