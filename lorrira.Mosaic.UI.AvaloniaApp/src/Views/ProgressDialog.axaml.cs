/*
 * Shows a progress dialog bound to a ProgressViewModel taken from the dependency resolver. It
 * sends Escape to the view model, moves focus to a usable button when the cancel state changes,
 * keeps the log scrolled to the end as it grows and copies the full log to the clipboard.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Utils.DependencyInjection;

namespace lorrira.Mosaic.UI.AvaloniaApp.Views;

public partial class ProgressDialog : UserControl
{
	private readonly ProgressViewModel viewModel;

	public ProgressDialog()
	{
		InitializeComponent();

		try
		{
			// If resolution throws, viewModel stays null, and every later use checks for null.
			viewModel = DependencyResolver.Instance.Resolve<ProgressViewModel>();
			DataContext = viewModel;
		}
		catch
		{
		}

		if (viewModel is not null)
			viewModel.PropertyChanged += OnViewModelPropertyChanged;

		// Tunnel routing lets the dialog see Escape before any focused child can handle it.
		AddHandler(KeyDownEvent, (_, e) =>
		{
			if (e.Key == Key.Escape)
			{
				viewModel?.HandleEscape();
				e.Handled = true;
			}
		}, RoutingStrategies.Tunnel);
	}

	public void FocusDialog()
	{
		Dispatcher.UIThread.Post(() =>
		{
			// Picks the first visible, enabled button, or the dialog itself, so key input keeps a
			// focus target.
			var target = this.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyVisible && b.IsEffectivelyEnabled)
				?? (InputElement)this;
			target.Focus();
		}, DispatcherPriority.Loaded);
	}

	private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// The confirm, canceling and error states hide or disable the focused button; focus moves
		// to the buttons of the new state so Escape still reaches the dialog.
		if (e.PropertyName is nameof(ProgressViewModel.ShowCancelButton) or nameof(ProgressViewModel.CanCancel))
			FocusDialog();

		if (e.PropertyName != nameof(ProgressViewModel.LogText))
			return;

		// Autoscroll when the user is near the bottom.
		var scroller = this.LogScroller;
		// Within 4 pixels of the bottom counts as at the bottom: with extent 500 and viewport 200,
		// any offset from 296 up scrolls.
		if (scroller.Offset.Y >= scroller.Extent.Height - scroller.Viewport.Height - 4)
			Dispatcher.UIThread.Post(scroller.ScrollToEnd, DispatcherPriority.Background);
	}

	private async void OnCopyLog(object? sender, RoutedEventArgs e)
	{
		var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
		if (clipboard is not null && viewModel is not null)
			await clipboard.SetTextAsync(viewModel.FullLog);
	}
}
