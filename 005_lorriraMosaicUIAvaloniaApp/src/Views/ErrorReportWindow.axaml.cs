using Avalonia.Controls;
using Avalonia.Interactivity;

namespace lorrira.Mosaic.UI.AvaloniaApp.Views;

public partial class ErrorReportWindow: Window
{
    public ErrorReportWindow()
    {
        InitializeComponent();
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
