using lorrira.Utils.ReflectionObfuscator;

namespace lorrira.Mosaic.Postprocessor
{
    /// <summary>
    /// Member order sets the underlying values; append new kinds at the end.
    /// </summary>
    [ExcludeFromObfucation]
    public enum PostprocessorTypes
    {
        [ExcludeFromObfucation]
        Complete,

        [ExcludeFromObfucation]
        Part,

        [ExcludeFromObfucation]
        Zoomify,

        [ExcludeFromObfucation]
        DeepZoom
    }
}
