/*
 * Lists add sources for the mosaic database; FileSystem is the only one.
 */
using lorrira.Utils.ReflectionObfuscator;

namespace lorrira.Mosaic.Database
{
    [ExcludeFromObfucation]
    public enum MosaicDatabaseAddSources
    {
        [ExcludeFromObfucation]
        FileSystem
    }
}
