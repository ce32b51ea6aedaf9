namespace lorrira.Utils.Localization;

/// <summary>
/// An object whose texts stand in the language files under its name: <see cref="ObjectName"/> is the
/// section of <see cref="LocalizationService.GetString(INamedObject, string, object[])"/>.
/// </summary>
public interface INamedObject
{
    string ObjectName { get; }
}
