using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace lorrira.Mosaic.UI.AvaloniaApp.Controls;

/// <summary>
/// Lies over the preview image like an image of <see cref="ImageSize"/> stretched uniformly and
/// centred, dims the picture outside <see cref="CropRegion"/> and draws its frame and corner
/// handles.
/// </summary>
public class CropOverlay : Control
{
	/// <summary>Distance from a corner, in screen pixels, that still counts as on its handle.</summary>
	private const double HandleReach = 14;
	private const double HandleSize = 10;

	private static readonly IBrush DimBrush = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0));
	private static readonly IPen FramePen = new Pen(Brushes.White, 1.5);

	/// <summary>Full size of the picture in its own pixels.</summary>
	public static readonly StyledProperty<Size> ImageSizeProperty =
		AvaloniaProperty.Register<CropOverlay, Size>(nameof(ImageSize));

	/// <summary>Crop in picture pixels.</summary>
	public static readonly StyledProperty<Rect> CropRegionProperty =
		AvaloniaProperty.Register<CropOverlay, Rect>(nameof(CropRegion));

	static CropOverlay()
	{
		AffectsMeasure<CropOverlay>(ImageSizeProperty);
		AffectsRender<CropOverlay>(ImageSizeProperty, CropRegionProperty);
	}

	public Size ImageSize
	{
		get => GetValue(ImageSizeProperty);
		set => SetValue(ImageSizeProperty, value);
	}

	public Rect CropRegion
	{
		get => GetValue(CropRegionProperty);
		set => SetValue(CropRegionProperty, value);
	}

	/// <summary>Screen pixels per picture pixel, 0 without a picture.</summary>
	public double DisplayScale
	{
		get
		{
			Size image = ImageSize;
			if (image.Width <= 0 || image.Height <= 0)
				return 0;
			return Math.Min(Bounds.Width / image.Width, Bounds.Height / image.Height);
		}
	}

	/// <summary>Where the picture is shown, in control coordinates.</summary>
	private Rect ImageRect
	{
		get
		{
			double scale = DisplayScale;
			Size shown = ImageSize * scale;
			return new Rect((Bounds.Width - shown.Width) / 2, (Bounds.Height - shown.Height) / 2, shown.Width, shown.Height);
		}
	}

	/// <summary>The crop in control coordinates.</summary>
	public Rect CropRect
	{
		get
		{
			double scale = DisplayScale;
			Rect image = ImageRect;
			Rect crop = CropRegion;
			return new Rect(image.X + crop.X * scale, image.Y + crop.Y * scale, crop.Width * scale, crop.Height * scale);
		}
	}

	/// <summary>True if the point lies on one of the crop's corner handles.</summary>
	public bool IsOnHandle(Point point)
	{
		Rect crop = CropRect;
		if (crop.Width <= 0 || crop.Height <= 0)
			return false;

		foreach (Point corner in new[] { crop.TopLeft, crop.TopRight, crop.BottomLeft, crop.BottomRight })
		{
			if (Math.Abs(point.X - corner.X) <= HandleReach && Math.Abs(point.Y - corner.Y) <= HandleReach)
				return true;
		}
		return false;
	}

	/// <summary>Takes the size a uniformly stretched image of <see cref="ImageSize"/> would take.</summary>
	protected override Size MeasureOverride(Size availableSize)
	{
		Size image = ImageSize;
		if (image.Width <= 0 || image.Height <= 0)
			return default;

		double scale = Math.Min(availableSize.Width / image.Width, availableSize.Height / image.Height);
		// Without any limit the picture keeps its own size, as an Image does.
		if (double.IsInfinity(scale))
			scale = 1;
		return image * scale;
	}

	public override void Render(DrawingContext context)
	{
		// The transparent fill makes the whole control take pointer input, not only what is drawn.
		context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));

		Rect crop = CropRect;
		if (DisplayScale <= 0 || crop.Width <= 0 || crop.Height <= 0)
			return;

		// The picture with the crop cut out, in one fill, so no seams show between parts.
		var outside = new GeometryGroup { FillRule = FillRule.EvenOdd };
		outside.Children.Add(new RectangleGeometry(ImageRect));
		outside.Children.Add(new RectangleGeometry(crop));
		context.DrawGeometry(DimBrush, null, outside);

		context.DrawRectangle(null, FramePen, crop);
		foreach (Point corner in new[] { crop.TopLeft, crop.TopRight, crop.BottomLeft, crop.BottomRight })
			context.DrawRectangle(Brushes.White, null, new Rect(corner.X - HandleSize / 2, corner.Y - HandleSize / 2, HandleSize, HandleSize));
	}
}
