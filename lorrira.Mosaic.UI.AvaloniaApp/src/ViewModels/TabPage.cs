using System;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.Localization;

namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

/// <summary>Represents an editable tab and raises activation and deactivation events.</summary>
public class TabPage : ViewModelBase, ITabPage
{
  public virtual string ObjectName => string.Empty;

  /// <summary>Raised when the tab becomes active.</summary>
  public event EventHandler PageActivate;

  /// <summary>Raised when the tab becomes inactive.</summary>
  public event EventHandler PageDeactivate;

  public ProgramConfig ProgramConfig { get; set; }
  public TabManager TabManager { get; set; }

  public void OnActivate(object sender, EventArgs e)
  {
    PageActivate?.Invoke(sender, e);
  }

  public void OnDeactivate(object sender, EventArgs e)
  {
    PageDeactivate?.Invoke(sender, e);
    // Runs after the deactivate handlers, so state they change is included in what
    // SetConfiguration writes back.
    SetConfiguration();
  }

  /// <summary>
  /// Derived pages override this to write their state back into ProgramConfig when the tab is left.
  /// </summary>
  public virtual void SetConfiguration()
  {
  }
}
