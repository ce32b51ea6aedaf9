/*
 * Code-behind for a page that pairs a settings card with an image preview, resolving its view
 * model from the dependency resolver and wiring input and layout to it. Pointer presses on the
 * crop overlay start either a move or a resize drag. Later pointer moves use the start values
 * saved on press to update the view model's crop offset or scale. The mouse wheel also zooms the
 * crop. Size changes switch the grid between a stacked and a side-by-side arrangement.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using SkiaSharp;
using lorrira.Mosaic.UI.AvaloniaApp.Controls;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Mosaic.UI.AvaloniaApp.Views;
using lorrira.Utils.DependencyInjection;
using System;
using System.Linq;

namespace lorrira.Mosaic.UI.AvaloniaApp.Views
{
    public partial class CreateView : UserControl
    {
        /// <summary>
        /// Widths under this many units stack the preview below the settings, and the preview then
        /// gets a fixed 460-unit row.
        /// </summary>
        private const double StackedBelowWidth = 960;
        private const double StackedPreviewHeight = 460;

        /// <summary>
        /// Drag state is recorded on pointer press and read on each pointer move, so every move is
        /// computed from the press position rather than from the previous move.
        /// </summary>
        private DragMode dragMode;
        private Point dragStart;
        private SKPointI dragStartOffset;
        private double dragStartScale;
        private double dragStartDistance;
        private Point dragCenter;
        /// <summary>
        /// Null until the first size change, so the first call to UpdateLayoutMode always builds
        /// the grid.
        /// </summary>
        private bool? isStacked;

        public CreateView()
        {
            InitializeComponent();

            // If resolution throws, viewModel stays null and no DataContext is set; each handler
            // that uses the view model checks for null first.
            CreateViewModel? viewModel = null;
            try
            {
                viewModel = DependencyResolver.Instance.Resolve<CreateViewModel>();
                DataContext = viewModel;
            }
            catch
            {
            }

            // The top-level window is only reachable once the control is in the visual tree, so
            // the host window is assigned on attach.
            AttachedToVisualTree += (_, _) =>
            {
                if (viewModel != null)
                {
                    viewModel.HostWindow = TopLevel.GetTopLevel(this) as Window;
                }
            };

            SizeChanged += (_, e) => UpdateLayoutMode(e.NewSize.Width);

            // A tap on the empty preview opens the input image browser.
            PreviewContainer.Tapped += (_, _) =>
            {
                if (viewModel != null && viewModel.ShowEmptyPreview)
                {
                    viewModel.BrowseInputImageCommand.Execute(null);
                }
            };

            CropOverlay.PointerPressed += (_, e) =>
            {
                if (viewModel == null || !viewModel.CropInputBitmap)
                {
                    return;
                }
                PointerPoint point = e.GetCurrentPoint(CropOverlay);
                if (!point.Properties.IsLeftButtonPressed || CropOverlay.DisplayScale <= 0)
                {
                    return;
                }

                dragStart = point.Position;
                // Pressing on the handle starts a resize about the crop rectangle's centre;
                // pressing elsewhere starts a move.
                if (CropOverlay.IsOnHandle(point.Position))
                {
                    Rect rect = CropOverlay.CropRect;
                    dragMode = DragMode.Resize;
                    dragCenter = rect.Center;
                    dragStartScale = viewModel.CropScale;
                    // Clamped to at least 1 so that a press at the exact centre cannot cause a
                    // division by zero in the resize step.
                    dragStartDistance = Math.Max(1, Distance(point.Position, dragCenter));
                }
                else
                {
                    dragMode = DragMode.Move;
                    dragStartOffset = viewModel.CropOffset;
                }
                // Capturing the pointer keeps move and release events coming even when the pointer
                // leaves the overlay.
                e.Pointer.Capture(CropOverlay);
                e.Handled = true;
            };

            CropOverlay.PointerMoved += (_, e) =>
            {
                if (viewModel == null)
                {
                    return;
                }
                Point position = e.GetPosition(CropOverlay);
                switch (dragMode)
                {
                    case DragMode.Move:
                        double scale = CropOverlay.DisplayScale;
                        if (scale > 0)
                        {
                            // The pointer delta is divided by DisplayScale and rounded, e.g. a
                            // 30-unit drag at scale 1.5 adds 20 to the start offset.
                            viewModel.SetCropOffset(
                                dragStartOffset.X + (int)Math.Round((position.X - dragStart.X) / scale),
                                dragStartOffset.Y + (int)Math.Round((position.Y - dragStart.Y) / scale));
                        }
                        break;

                    case DragMode.Resize:
                        // Scale grows in proportion to the pointer's distance from the centre,
                        // e.g. start scale 1.0, start distance 100 and current distance 150 give
                        // 1.5.
                        viewModel.CropScale = dragStartScale * Distance(position, dragCenter) / dragStartDistance;
                        break;

                    default:
                        // With no drag active, the cursor shows SizeAll over the handle and Hand
                        // inside the crop rectangle.
                        CropOverlay.Cursor = !viewModel.CropInputBitmap
                            ? Cursor.Default
                            : CropOverlay.IsOnHandle(position)
                            ? new Cursor(StandardCursorType.SizeAll)
                            : CropOverlay.CropRect.Contains(position)
                            ? new Cursor(StandardCursorType.Hand)
                            : Cursor.Default;
                        break;
                }
            };

            CropOverlay.PointerReleased += (_, e) =>
            {
                if (dragMode != DragMode.None)
                {
                    dragMode = DragMode.None;
                    e.Pointer.Capture(null);
                    e.Handled = true;
                }
            };

            // Resets the drag if capture is lost without a release, so later moves only update the
            // cursor.
            CropOverlay.PointerCaptureLost += (_, _) => dragMode = DragMode.None;

            // The tunnel strategy lets this handler see the wheel before descendants do. Marking
            // it handled keeps them from also scrolling.
            PreviewContainer.AddHandler(
                InputElement.PointerWheelChangedEvent,
                (sender, e) =>
                {
                    if (viewModel == null || !viewModel.ShowCropPreview || !viewModel.CropInputBitmap)
                    {
                        return;
                    }
                    // Wheel up shrinks the scale by 5%. Any other delta, including zero, enlarges
                    // it by 5%.
                    double factor = e.Delta.Y > 0 ? 0.95 : 1.05;
                    viewModel.CropScale *= factor;
                    e.Handled = true;
                },
                RoutingStrategies.Tunnel);
        }

        private static double Distance(Point a, Point b)
            => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

        private void UpdateLayoutMode(double width)
        {
            bool stacked = width < StackedBelowWidth;
            // Rebuilding only when the mode flips avoids resetting the grid on every resize.
            if (isStacked == stacked)
            {
                return;
            }
            isStacked = stacked;

            Grid columns = this.Columns;
            columns.ColumnDefinitions.Clear();
            columns.RowDefinitions.Clear();

            // Stacked layout: settings in an auto-height row, then a 20-unit gap, then the
            // preview. The whole page scrolls instead of the steps list.
            if (stacked)
            {
                columns.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                columns.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                columns.RowDefinitions.Add(new RowDefinition(20, GridUnitType.Pixel));
                columns.RowDefinitions.Add(new RowDefinition(StackedPreviewHeight, GridUnitType.Pixel));
                Grid.SetColumn(SettingsCard, 0); Grid.SetRow(SettingsCard, 0);
                Grid.SetColumn(PreviewCard, 0); Grid.SetRow(PreviewCard, 2);
                PageScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                StepsScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
            else
            {
                // Side-by-side layout: a 440-unit settings column, a 20-unit gap, and the preview
                // filling the rest. Only the steps list scrolls.
                columns.ColumnDefinitions.Add(new ColumnDefinition(440, GridUnitType.Pixel));
                columns.ColumnDefinitions.Add(new ColumnDefinition(20, GridUnitType.Pixel));
                columns.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                columns.RowDefinitions.Add(new RowDefinition(GridLength.Star));
                Grid.SetColumn(SettingsCard, 0); Grid.SetRow(SettingsCard, 0);
                Grid.SetColumn(PreviewCard, 2); Grid.SetRow(PreviewCard, 0);
                PageScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                StepsScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
        }
    }

}
