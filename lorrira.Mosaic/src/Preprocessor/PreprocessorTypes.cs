using lorrira.Utils.ReflectionObfuscator;

namespace lorrira.Mosaic.Preprocessor
{
    /// <summary>
    /// Specifies the preprocessor to use (place the images).
    /// Member order sets the underlying values; append new styles at the end.
    /// </summary>
    [ExcludeFromObfucation]
    public enum PreprocessorTypes
    {
        /// <summary>
        /// Places each image so it completely fits into grid points (cells).
        /// </summary>
        [ExcludeFromObfucation]
        Classic,

        /// <summary>
        /// Places images inside a grid of packed grid points (cells depend on each other).
        /// </summary>
        [ExcludeFromObfucation]
        Parquet,

        /// <summary>
        /// Places each image randomly, resulting in a chaotic look.
        /// </summary>
        [ExcludeFromObfucation]
        Chaos,

        /// <summary>
        /// Places each image so it completely fits into grid points (cells), but places the main image more frequently.
        /// </summary>
        [ExcludeFromObfucation]
        Detail,

        /// <summary>
        /// Creates a collage without a main image: the pictures are placed at random size, angle and
        /// position until the output is covered.
        /// </summary>
        [ExcludeFromObfucation]
        Collage
    }
}
