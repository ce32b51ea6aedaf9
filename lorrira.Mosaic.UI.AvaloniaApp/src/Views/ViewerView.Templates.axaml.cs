/*
 * Builds the viewer's item templates in code rather than markup: a two-column uniform grid panel,
 * a virtualizing stacked panel, and a data template that builds a variant tile. Each tile stacks a
 * preview frame above a footer grid holding the name, a warning icon and a check mark. Its
 * bindings resolve against the item set as the tile's DataContext. The frame brush follows
 * resource changes, while the icon shapes are looked up once from application resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using lorrira.Mosaic.UI.AvaloniaApp.Controls;

namespace lorrira.Mosaic.UI.AvaloniaApp.Views
{
    public partial class ViewerView : UserControl
    {
        // Items panel laying the source tiles out in two columns.
        private static readonly ITemplate<Panel?> TwoColumnItemsPanel =
            new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });

        // One variant tile: preview image, name, warning icon and check mark.
        private static readonly IDataTemplate VariantTileTemplate =
            new FuncDataTemplate<object>((_, _) => BuildVariantTile());

        // Items panel stacking the entries below each other.
        private static readonly ITemplate<Panel?> StackedItemsPanel =
            new FuncTemplate<Panel?>(() => new VirtualizingStackPanel());

        /// <summary>
        /// The template ignores its parameters, so every call returns a fresh control tree for one
        /// item, and nothing is shared between tiles.
        /// </summary>
        private static Control BuildVariantTile()
        {
            var preview = new Image
            {
                Stretch = Stretch.Uniform
            };
            preview.Bind(Image.SourceProperty, new Binding("Thumbnail"));

            var previewFrame = new Border
            {
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                MinHeight = 60,
                Child = preview
            };
            // Binding to the resource observable keeps the background in step when the brush
            // resource changes, unlike a one-time lookup.
            previewFrame.Bind(Border.BackgroundProperty,
                previewFrame.GetResourceObservable("SurfaceSegmentBrush"));

            var name = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Bind(ToolTip.TipProperty, new Binding("Name"));

            var warningIcon = new StrokeIcon
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 1 is Auto-sized, so the icon takes width only while visible and the star
            // column gives the name the rest.
            Grid.SetColumn(warningIcon, 1);
            warningIcon.Classes.Add("variant-warning");
            // Resolved once when the tile is built, so a missing key leaves the icon with null
            // data.
            warningIcon[StrokeIcon.DataProperty] = FindStaticResource("IconAlertTriangle");
            warningIcon.Bind(Visual.IsVisibleProperty, new Binding("HasSkippedPictures"));
            warningIcon.Bind(ToolTip.TipProperty, new Binding("NoticeText"));
            warningIcon.Bind(AutomationProperties.NameProperty, new Binding("NoticeText"));

            var checkIcon = new StrokeIcon();
            checkIcon[StrokeIcon.DataProperty] = FindStaticResource("IconCheck");

            var checkFrame = new Border
            {
                Child = checkIcon
            };
            Grid.SetColumn(checkFrame, 2);
            // The check frame's look is left to styles that select the variant-check class.
            checkFrame.Classes.Add("variant-check");

            var footer = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 6
            };
            footer.Children.Add(name);
            footer.Children.Add(warningIcon);
            footer.Children.Add(checkFrame);

            var tile = new StackPanel
            {
                Spacing = 6
            };
            tile.Children.Add(previewFrame);
            tile.Children.Add(footer);
            return tile;
        }

        /// <summary>
        /// Returns null when there is no running application or the key is not found.
        /// </summary>
        private static object? FindStaticResource(string key)
        {
            return Application.Current is { } app && app.TryGetResource(key, null, out var value)
                ? value
                : null;
        }
    }
}
