namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

/// <summary>
/// One entry of the language combo box: the language code and its native name.
/// </summary>
public sealed record LanguageItem(string Id, string Name)
{
    /// <summary>
    /// Returns only Name so list controls that fall back to ToString show the native name.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}
