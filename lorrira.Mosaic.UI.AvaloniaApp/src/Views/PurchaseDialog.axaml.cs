using System.Linq;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

namespace lorrira.Mosaic.UI.AvaloniaApp.Views;

public partial class PurchaseDialog : UserControl
{
	/// <summary>
	/// Wires up the XAML tree; FocusDialog relies on it being built first.
	/// </summary>
	public PurchaseDialog()
	{
		InitializeComponent();
		// Waiting and errors disable or hide the focused button; focus moves to the buttons of the
		// new state so Escape still closes the dialog.
		DataContextChanged += (_, _) =>
		{
			if (DataContext is PurchaseDialogViewModel viewModel)
				viewModel.PropertyChanged += (_, e) =>
				{
					if (e.PropertyName is nameof(PurchaseDialogViewModel.IsWaiting) or nameof(PurchaseDialogViewModel.HasError))
						FocusDialog();
				};
		};
	}

	/// <summary>
	/// Move keyboard focus to the first enabled, visible button in this dialog.
	/// Falls back to the dialog root if nothing is focusable yet. Deferred to the Loaded pass
	/// so the visual tree and IsVisible bindings are settled before we look for candidates.
	/// </summary>
	public void FocusDialog()
	{
		Dispatcher.UIThread.Post(() =>
		{
			// Takes the first enabled, visible button in visual-tree order, which in this layout
			// is the header close button; if none qualifies, the dialog itself gets focus.
			Control target = (Control)this.GetVisualDescendants()
				.OfType<Button>()
				.FirstOrDefault(b => b.IsEffectivelyEnabled && b.IsEffectivelyVisible) ?? this;
			target.Focus(NavigationMethod.Unspecified);
		}, DispatcherPriority.Loaded);
	}
}
