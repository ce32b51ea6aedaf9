namespace lorrira.Mosaic.UI.AvaloniaApp.TabManagement;

/// <summary>
/// Wahl im Pro-Angebotsdialog von <see cref="LicenseImport"/>.
/// </summary>
public enum ProfessionalAction
{
  Cancel,
  Buy,
  Import
}
