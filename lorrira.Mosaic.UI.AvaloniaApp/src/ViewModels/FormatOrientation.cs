namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels
{
    /// <summary>
    /// Orientation of the print format chosen on the create page.
    /// </summary>
    public enum FormatOrientation
    {
        Portrait,
        Landscape,
        Square
    }
}
