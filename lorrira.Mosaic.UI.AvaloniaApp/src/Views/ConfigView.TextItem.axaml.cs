using Avalonia.Controls;
using Avalonia.Data;

namespace lorrira.Mosaic.UI.AvaloniaApp.Views
{
    /// <summary>
    /// View for configuring the application.
    /// </summary>
    public partial class ConfigView : UserControl
    {
        /// <summary>
        /// Builds the text item that shows the bound value.
        /// </summary>
        internal static Control BuildTextItem()
        {
            var textBlock = new TextBlock();
            // The binding has no source, so "Name" resolves against the DataContext the text block
            // inherits once placed in the view's tree.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
            return textBlock;
        }
    }
}
