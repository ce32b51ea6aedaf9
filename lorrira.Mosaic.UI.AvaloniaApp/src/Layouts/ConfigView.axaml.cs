/*
 * Loads the configuration view's markup, then exposes the whole control to accessibility tools as
 * content.
 */
using Avalonia.Automation;
using Avalonia.Controls;

namespace lorrira.Mosaic.UI.AvaloniaApp.Layouts;

public partial class ConfigView : UserControl
{
    public ConfigView()
    {
        InitializeComponent();

        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Content);
    }
}
