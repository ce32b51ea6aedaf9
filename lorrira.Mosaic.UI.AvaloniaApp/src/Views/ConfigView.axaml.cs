/*
 * Runs a settings page with side navigation buttons that scroll to their sections. Scrolling
 * highlights the button of the current section, and the control width switches between a wide
 * layout with the navigation column and a narrow one without it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Utils.DependencyInjection;

namespace lorrira.Mosaic.UI.AvaloniaApp.Views;

public partial class ConfigView : UserControl
{
    /// <summary>
    /// Width at or above which the navigation column is shown.
    /// </summary>
    private const double NavMinWidth = 900;

    public ConfigView()
    {
        InitializeComponent();
        LanguageBox.ItemTemplate = new FuncDataTemplate<LanguageItem>((_, _) => BuildTextItem());

        // Captured by the handlers below; it stays null if resolution throws, so each handler
        // checks it.
        ConfigViewModel? viewModel = null;
        try
        {
            viewModel = DependencyResolver.Instance.Resolve<ConfigViewModel>();
            DataContext = viewModel;
        }
        catch
        {
            // ViewModel not registered — leave DataContext untouched
        }
        if (viewModel is not null)
        {
            viewModel.PageActivate += (_, _) => Scroller.Offset = default;
        }

        AttachedToVisualTree += (_, _) =>
        {
            if (viewModel is not null)
            {
                // The top level can only be found once the control is in the visual tree, and
                // HostWindow gets null if that top level is not a Window.
                viewModel.HostWindow = TopLevel.GetTopLevel(this) as Window;
            }
        };

        (Button Nav, Border Section)[] sections = Sections();
        for (int i = 0; i < sections.Length; i++)
        {
            (Button nav, Border section) = sections[i];
            // Each iteration deconstructs its own locals, so each click handler scrolls to its own
            // section.
            nav.Click += (_, _) => ScrollTo(section);
        }

        Scroller.ScrollChanged += (_, _) => UpdateActiveSection();
        SizeChanged += (_, e) => UpdateLayoutMode(e.NewSize.Width);
    }

    private (Button Nav, Border Section)[] Sections() =>
    [
        (NavGeneral, SectionGeneral),
        (NavTypes, SectionTypes),
        (NavUpdates, SectionUpdates),
        (NavLicense, SectionLicense)
    ];

    private void ScrollTo(Border section)
    {
        var point = section.TranslatePoint(default, SectionStack);
        if (point is not null)
        {
            // The offset is capped at the scroll maximum: a section top at 1500 with a maximum of
            // 1200 scrolls to 1200.
            Scroller.Offset = new Vector(
                Scroller.Offset.X,
                Math.Min(point.Value.Y, Scroller.ScrollBarMaximum.Y));
        }
    }

    private void UpdateActiveSection()
    {
        (Button Nav, Border Section)[] sections = Sections();
        int active = 0;

        // A 1-pixel tolerance counts as the bottom, and a zero maximum means nothing scrolls, so
        // the last section is not forced.
        bool atBottom = Scroller.Offset.Y >= Scroller.ScrollBarMaximum.Y - 1 && Scroller.ScrollBarMaximum.Y > 0;

        for (int i = 0; i < sections.Length; i++)
        {
            var point = sections[i].Section.TranslatePoint(default, SectionStack);
            // The last section whose top is within 24 pixels below the offset wins. With offset
            // 400 and tops 0, 380 and 900, index 1 is active.
            if (point is { Y: var top } && top <= Scroller.Offset.Y + 24)
            {
                active = i;
            }
        }

        if (atBottom)
        {
            // The last section may never reach the top, so reaching the bottom selects it.
            active = sections.Length - 1;
        }

        for (int i = 0; i < sections.Length; i++)
        {
            sections[i].Nav.Classes.Set("active", i == active);
        }
    }

    private void UpdateLayoutMode(double width)
    {
        bool wide = width >= NavMinWidth;
        NavColumn.IsVisible = wide;
        NarrowTitle.IsVisible = !wide;
        Columns.ColumnDefinitions[0].Width = new GridLength(wide ? 200 : 0);
        Columns.ColumnDefinitions[1].Width = new GridLength(wide ? 24 : 0);
    }
}
