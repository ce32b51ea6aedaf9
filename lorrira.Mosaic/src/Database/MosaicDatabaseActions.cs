/*
 * Names two database actions, Add and Edit, as enum values 0 and 1.
 */
using lorrira.Utils.ReflectionObfuscator;

namespace lorrira.Mosaic.Database
{
    [ExcludeFromObfucation]
    public enum MosaicDatabaseActions
    {
        [ExcludeFromObfucation]
        Add,

        [ExcludeFromObfucation]
        Edit
    }
}
