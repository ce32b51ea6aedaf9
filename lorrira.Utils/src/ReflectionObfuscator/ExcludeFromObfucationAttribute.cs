namespace lorrira.Utils.ReflectionObfuscator;

/// <summary>
/// Marks a type or field whose name is read by reflection or serialization, so an obfuscator
/// must keep it.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Field | AttributeTargets.Property, Inherited = false)]
public sealed class ExcludeFromObfucationAttribute : Attribute
{
}
