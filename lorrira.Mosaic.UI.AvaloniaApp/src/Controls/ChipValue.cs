using System;
using System.Collections.Generic;
using System.Linq;

namespace lorrira.Mosaic.UI.AvaloniaApp.Controls;

/// <summary>
/// One chip of a <see cref="ValueChipsInput"/>: a single value (Min = Max) or a range Min–Max.
/// Compared by value, so duplicates are found and removed by their numbers.
/// </summary>
public readonly record struct ChipValue(double Min, double Max)
{
	/// <summary>A single value.</summary>
	public ChipValue(double value)
		: this(value, value)
	{
	}

	/// <summary>"2" for a single value, "1–3" for a range.</summary>
	public string ToString(IFormatProvider provider)
		=> Min == Max ? Min.ToString(provider) : Min.ToString(provider) + "–" + Max.ToString(provider);

	public override string ToString() => ToString(UiCulture.Current);

	/// <summary>The chips as one text, e.g. "1, 2–3 cm"; the unit is left out when empty.</summary>
	public static string Join(IEnumerable<ChipValue> values, string unit)
	{
		var ci = UiCulture.Current;
		string text = String.Join(", ", values.Select(v => v.ToString(ci)));
		return String.IsNullOrEmpty(unit) ? text : text + " " + unit;
	}
}
