using System;
using Avalonia.Threading;
using lorrira.Mosaic.UI.Rapid;

namespace lorrira.Mosaic.UI.AvaloniaApp.TabManagement;

/// <summary>
/// <see cref="ITabContainer"/> that displays a tab page in the wizard's
/// in-window content host. <see cref="ShowTab"/> may be called from any thread,
/// so it marshals onto the UI thread.
/// </summary>
public sealed class PageContainer : ITabContainer
{
  private readonly Action<ITabPage> showPage;

  public PageContainer(Action<ITabPage> showPage)
  {
    this.showPage = showPage;
  }

  public void ShowTab(ITabPage page)
  {
    // On the UI thread the page is shown synchronously; from other threads it is queued and shown
    // later.
    if (Dispatcher.UIThread.CheckAccess())
    {
      showPage(page);
      return;
    }

    Dispatcher.UIThread.Post(() => showPage(page));
  }
}
