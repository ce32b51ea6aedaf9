using lorrira.Mosaic.Defines;
using lorrira.Mosaic.ImageProcessing;
using lorrira.Utils.Extensions;

namespace lorrira.Mosaic.Preprocessor;

/// <summary>
/// Specifies the preprocessor to use (place the images).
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
    /// Creates a structured collage by cropping each picture into a shared grid
    ///  and filling the output without gaps (no overlaps).
    /// </summary>
    [ExcludeFromObfucation]
    Collage,
}
