using System;
using lorrira.Mosaic.UI.Rapid;

namespace lorrira.Mosaic.UI.AvaloniaApp.TabManagement;

/// <summary>
/// In-window <see cref="ITabButton"/> that never fires a click of its own,
/// so no navigation is wired up here.
/// </summary>
public sealed class NoOpTabButton : ITabButton
{
  /// <summary>
  /// Handlers are discarded, so subscribing is harmless and nothing ever fires.
  /// </summary>
  public event EventHandler TabButtonClick
  {
    add { }
    remove { }
  }

  public bool IsActive { get; set; }

  public string ButtonText { get; set; } = string.Empty;

  public bool IsEnabled { get; set; } = true;
}
