using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Mosaic.UI.Rapid;

namespace lorrira.Mosaic.UI.AvaloniaApp.Views;

public partial class CreateView : UserControl
{
    // Entry of a picker list: a regular item with a caption, a group header or a divider.
    public static FuncDataTemplate<object> ComboItemTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
    {
        // A plain Panel stacks all three children in the same cell, so the IsEntry, IsHeader and
        // IsSeparator bindings decide which one shows; more than one true overlaps them.
        var panel = new Panel();

        // The star column takes the remaining width for the name, and the Auto caption column
        // stays right-aligned at its natural width.
        var itemGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        // Bindings use string paths resolved at runtime, so an item lacking IsEntry, Label or
        // MaterialsText fails only in binding output, not at compile time.
        itemGrid.Bind(Visual.IsVisibleProperty, new Binding("IsEntry"));

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("Label"));
        itemGrid.Children.Add(nameText);

        var captionText = new TextBlock();
        Grid.SetColumn(captionText, 1);
        captionText.Classes.Add("caption");
        captionText.VerticalAlignment = VerticalAlignment.Center;
        captionText.Bind(TextBlock.TextProperty, new Binding("MaterialsText"));
        itemGrid.Children.Add(captionText);

        panel.Children.Add(itemGrid);

        var headerText = new TextBlock();
        headerText.Classes.Add("combo-header");
        headerText.Bind(TextBlock.TextProperty, new Binding("Label"));
        headerText.Bind(Visual.IsVisibleProperty, new Binding("IsHeader"));
        panel.Children.Add(headerText);

        var separator = new Separator
        {
            Margin = new Thickness(0, 0, 0, 0)
        };
        separator.Bind(Visual.IsVisibleProperty, new Binding("IsSeparator"));
        panel.Children.Add(separator);

        return panel;
    });

    // Panel that lays badges out in wrapping rows.
    public static FuncTemplate<Panel?> BadgePanelTemplate { get; } = new FuncTemplate<Panel?>(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal,
        ItemSpacing = 6,
        LineSpacing = 6
    });

    // Badge showing the bound text itself.
    public static FuncDataTemplate<object> BadgeTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
    {
        var border = new Border();
        border.Classes.Add("material-badge");

        var badgeText = new TextBlock();
        // A Binding with no path binds to the DataContext itself, so the badge shows the item's
        // own string form rather than a property of it.
        badgeText.Bind(TextBlock.TextProperty, new Binding());
        border.Child = badgeText;

        return border;
    });
}
