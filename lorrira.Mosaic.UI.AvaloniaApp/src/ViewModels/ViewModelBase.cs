/*
 * Common base for view models; it adds nothing to ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
