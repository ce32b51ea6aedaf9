/*
 * Serves the translated strings of one section to XAML bindings through its indexer, and tells
 * those bindings to read them again when the active language changes.
 */
using System.ComponentModel;
using lorrira.Utils.Localization;

namespace lorrira.Mosaic.UI.AvaloniaApp;

/// <summary>
/// Meldet der Bindung die Übersetzungen neu, sobald die Sprache umgeschaltet wird.
/// </summary>
public sealed class LocalizationProvider : INotifyPropertyChanged
{
  private static readonly PropertyChangedEventArgs RefreshAllArgs = new(string.Empty);    // alle Werte dieser Quelle geändert
  /// <summary>
  /// Bindings on the indexer listen for the name "Item[]", so it is raised together with the empty
  /// name.
  /// </summary>
  private static readonly PropertyChangedEventArgs IndexerChangedArgs = new("Item[]");
  private readonly string section;

  public LocalizationProvider(string section)
  {
    this.section = section;
    LocalizationService.Instance.ActiveLanguageChanged += OnActiveLanguageChanged;
  }

  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>
  /// Each read asks the service for the current language, so after a switch the value changes once
  /// bindings read it again.
  /// </summary>
  public string this[string key] => LocalizationService.Instance.GetString(section, key);

  private void OnActiveLanguageChanged(object? sender, LocalizationService.ActiveLanguageChangedEventArgs e)
  {
    var handler = PropertyChanged;
    if (handler == null)
      return;
    handler(this, RefreshAllArgs);
    handler(this, IndexerChangedArgs);
  }
}
