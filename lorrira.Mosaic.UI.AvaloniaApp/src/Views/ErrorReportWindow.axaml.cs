using Avalonia.Controls;
using Avalonia.Interactivity;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

namespace lorrira.Mosaic.UI.AvaloniaApp.Views;

public partial class ErrorReportWindow: Window
{
    public ErrorReportWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The view model gets this window as host for clipboard, file picker and report view, and
    /// closes it through CloseRequested.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ErrorReportDialogViewModel vm)
        {
            vm.Host = this;
            vm.CloseRequested += (_, _) => Close();
        }
    }

    /// <summary>
    /// Focus is set on load so the user can start typing a description at once.
    /// </summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Null-conditional because DescriptionBox may be absent if the XAML loads without that
        // named control.
        DescriptionBox?.Focus();
    }
}
