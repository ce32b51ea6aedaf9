/*
 * Defines a private enum for the view's three drag states: none, moving, or resizing.
 */
using Avalonia.Controls;

namespace lorrira.Mosaic.UI.AvaloniaApp.Views;


public partial class CreateView : UserControl
{
    private enum DragMode
    {
        None,
        Move,
        Resize
    }
}
