using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace lorrira.Mosaic.UI.AvaloniaApp.Controls;

/// <summary>
/// Outline icon: strokes its <see cref="Data"/> geometry, drawn on a 24 × 24 grid, scaled to the
/// control's size in its <see cref="Foreground"/>, with round caps and joins.
/// </summary>
public class StrokeIcon : Control
{
	/// <summary>Side of the square the icon geometries are drawn on.</summary>
	private const double GridSize = 24;
	private const double StrokeWidth = 2;
	private const double DefaultSize = 18;

	public static readonly StyledProperty<Geometry?> DataProperty =
		AvaloniaProperty.Register<StrokeIcon, Geometry?>(nameof(Data));

	/// <summary>Inherited like a text colour, so an icon in a button follows the button's foreground.</summary>
	public static readonly AttachedProperty<IBrush?> ForegroundProperty =
		TextElement.ForegroundProperty.AddOwner<StrokeIcon>();

	static StrokeIcon()
	{
		AffectsRender<StrokeIcon>(DataProperty, ForegroundProperty);
	}

	public Geometry? Data
	{
		get => GetValue(DataProperty);
		set => SetValue(DataProperty, value);
	}

	public IBrush? Foreground
	{
		get => GetValue(ForegroundProperty);
		set => SetValue(ForegroundProperty, value);
	}

	protected override Size MeasureOverride(Size availableSize) => new(DefaultSize, DefaultSize);

	public override void Render(DrawingContext context)
	{
		var data = Data;
		var size = Math.Min(Bounds.Width, Bounds.Height);
		if (data is null || size <= 0)
			return;

		// The square icon is centred in the control; the stroke scales along with the geometry.
		var scale = size / GridSize;
		var offset = new Point((Bounds.Width - size) / 2, (Bounds.Height - size) / 2);
		var pen = new Pen(Foreground, StrokeWidth, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
		using (context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(offset.X, offset.Y)))
			context.DrawGeometry(null, pen, data);
	}
}
