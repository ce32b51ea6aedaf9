using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Mosaic.UI.Rapid;

namespace lorrira.Mosaic.UI.AvaloniaApp.TabManagement;

/// <summary>
/// An item in the wizard navigation sidebar: a numbered button that shows the
/// tab's own <c>ButtonText</c>, carries the active/done state and fires
/// <see cref="TabButtonClick"/>.
/// </summary>
public sealed class NavigationItem : ObservableObject, ITabButton
{
  private bool isActive;
  private bool isDone;
  private string buttonText = string.Empty;
  private bool isEnabled = true;
  private bool isUnlocked = true;

  public NavigationItem(int number)
  {
    Number = number;
    // The command is always executable; CanClick is checked inside so a locked item simply does
    // nothing.
    ClickCommand = new RelayCommand(() =>
    {
      // A locked tab never reports a click — the wizard can't jump to it.
      if (CanClick) TabButtonClick?.Invoke(this, EventArgs.Empty);
    });
  }

  public event EventHandler TabButtonClick;

  public int Number { get; }

  /// <summary>The tab's label — set by the wizard to the tab's own <c>ButtonText</c>.</summary>
  public string ButtonText
  {
    get => buttonText;
    set => SetProperty(ref buttonText, value);
  }

  public bool IsActive
  {
    get => isActive;
    set => SetProperty(ref isActive, value);
  }

  public bool IsEnabled
  {
    get => isEnabled;
    set
    {
      // CanClick is derived, so a change of either input must raise its notification as well.
      if (SetProperty(ref isEnabled, value)) OnPropertyChanged(nameof(CanClick));
    }
  }

  public bool IsUnlocked
  {
    get => isUnlocked;
    set
    {
      // Same as IsEnabled: CanClick depends on this flag too.
      if (SetProperty(ref isUnlocked, value)) OnPropertyChanged(nameof(CanClick));
    }
  }

  public bool IsDone
  {
    get => isDone;
    set => SetProperty(ref isDone, value);
  }

  public bool CanClick => IsEnabled && IsUnlocked;

  public ICommand ClickCommand { get; }
}
