using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using SkiaSharp;

namespace lorrira.Mosaic {
	/// <summary>
	/// Class representing a size in a specific unit.
	/// </summary>
	/// <remarks>
	/// Used to represent both the size of an image as well as the size of a print.
	/// </remarks>
	[ExcludeFromObfucation]
	public class PrintSize {

		/// <summary>
		/// Class representing a unit of size, and functions to convert between units.
		/// </summary>
		[ExcludeFromObfucation]
		public class Unit {

			/// <summary>
			/// Construct a new <see cref="Unit"/> object.
			/// </summary>
			public Unit() {}

			/// <summary>
			/// Construct a new <see cref="Unit"/> object given the number of millimeters per unit and its name or abbreviation.
			/// </summary>
			/// <param name="millimeterPerUnit">
			/// In this context a millimeter refers to a millimeter on a print, which is not necessarily the same as a screen millimeter.
			/// </param>
			/// <param name="abbreviation">The abbreviation of the unit, e.g., "cm" for centimeter.</param>
			public Unit(float millimeterPerUnit, string abbreviation) {
				// Unit keeps these two fields only. Equality and the hash depend on both, so two
				// units of the same size with different abbreviations are different units.
				this.millimeterPerUnit = millimeterPerUnit;
				this.abbreviation = abbreviation;
			}

			/// <summary>
			/// Specifies how a unit is abbreviated, e.g., "cm" for centimeter.
			/// </summary>
			[XmlAttribute]
			public string Abbreviation {
				get { return abbreviation; }
				set { abbreviation = value; }
			}

			/// <summary>
			/// A static <see cref="Unit"/> object representing a centimeter.
			/// </summary>
			[XmlIgnore]
			[JsonIgnore]
			public static Unit Centimeter => new Unit(10, "cm");

			/// <summary>
			/// A static <see cref="Unit"/> object representing the unit to use by default.
			/// </summary>
			[XmlIgnore]
			[JsonIgnore]
			public static Unit DefaultUnit {
				get { return defaultUnit; }
				set { defaultUnit = value; }
			}

			/// <summary>
			/// A static <see cref="Unit"/> object representing an inch.
			/// </summary>
			[XmlIgnore]
			[JsonIgnore]
			public static Unit Inch => new Unit(25.4f, "''");

			/// <summary>
			/// A static <see cref="Unit"/> object representing a millimeter.
			/// </summary>
			[XmlIgnore]
			[JsonIgnore]
			public static Unit Millimeter => new Unit(1, "mm");

			/// <summary>
			/// Specifies how many millimeters make up a unit.
			/// </summary>
			[XmlAttribute]
			public float MillimeterPerUnit {
				get { return millimeterPerUnit; }
				set { millimeterPerUnit = value; }
			}

			/// <summary>
			/// Converts a value from one unit to another.
			/// </summary>
			/// <param name="value">The value to convert.</param>
			/// <param name="fromUnit">The unit to convert from.</param>
			/// <param name="toUnit">The unit to convert to.</param>
			/// <returns>The converted value.</returns>
			public static float Convert(float value, Unit fromUnit, Unit toUnit) {
				// Converts through millimetres. For example, 30 cm to inches is 30 * 10 / 25.4 ≈
				// 11.81. A toUnit with MillimeterPerUnit 0 gives infinity or NaN.
				return value * fromUnit.MillimeterPerUnit / toUnit.MillimeterPerUnit;
			}

			public override bool Equals(object? obj) {
				if(obj == null) return false;
				if(obj.GetType() != typeof(Unit)) return false;

				// Matching hash codes count as equal, so equality rests on MillimeterPerUnit and
				// the abbreviation together.
				return obj.GetHashCode() == GetHashCode();
			}

			public override int GetHashCode() {
				// Throws if the abbreviation has been set to null.
				return (millimeterPerUnit.GetHashCode() ^ abbreviation.GetHashCode());
			}

			/// <summary>
			/// Centimeter, Inch and Millimeter build a new Unit on every access. Changing the
			/// fields of the default unit therefore never alters those presets.
			/// </summary>
			private static Unit defaultUnit = Centimeter;

			private string abbreviation = "mm";

			private float millimeterPerUnit = 1;
		}

		/// <summary>
		/// Construct a new <see cref="PrintSize"/> object.
		/// </summary>
		public PrintSize() {}

		/// <summary>
		/// Construct a new <see cref="PrintSize"/> object given its size, unit, and a description.
		/// </summary>
		/// <param name="size">The size of the print.</param>
		/// <param name="unit">The unit of the size.</param>
		/// <param name="description">A description of the print size.</param>
		public PrintSize(SKSize size, Unit unit, string description) {
			Size = size;
			SizeUnit = unit;
			this.description = description;
		}

		/// <summary>
		/// Construct a new <see cref="PrintSize"/> object given its size, unit, description, and PPI.
		/// </summary>
		/// <param name="size">The size of the print.</param>
		/// <param name="unit">The unit of the size.</param>
		/// <param name="description">A description of the print size.</param>
		/// <param name="ppi">The pixels per inch of the print.</param>
		public PrintSize(SKSize size, Unit unit, string description, float ppi) {
			// Unlike the constructor above, this one sets Ppi. Without it Ppi stays 0, so IsValid
			// returns false and GetLength gives infinity.
			Size = size;
			SizeUnit = unit;
			this.description = description;
			Ppi = ppi;
		}

		/// <summary>
		/// Calculates the aspect ratio of the print size.
		/// </summary>
		public float AspectRatio {
			get {
				// Width over height, so 30 x 40 gives 0.75. A zero height gives 0 instead of
				// infinity or NaN.
				if(height != 0) return width / height;
				return 0;
			}
		}

		/// <summary>
		/// A description of the print size, e.g., "Square".
		/// </summary>
		[XmlAttribute]
		public string Description {
			get { return description; }
			set { description = value; }
		}

		/// <summary>
		/// The height of the print in its unit.
		/// </summary>
		[XmlAttribute]
		public float Height {
			get { return height; }
			set { height = value; }
		}

		/// <summary>
		/// The number of millimeters that make up a unit of the print size.
		/// </summary>
		[XmlAttribute]
		public float MillimeterPerUnit {
			// SizeUnit is not serialised. This attribute and UnitAbbreviation carry the unit
			// through XML instead. With no unit set this reads 1, the same as a new Unit.
			get {
				if(SizeUnit != null) return SizeUnit.MillimeterPerUnit;
				return 1;
			}
			set {
				// The XML serializer uses the parameterless constructor, which leaves SizeUnit
				// null. The first unit attribute it sets therefore creates the unit.
				if(SizeUnit == null) SizeUnit = new Unit();
				SizeUnit.MillimeterPerUnit = value;
			}
		}

		/// <summary>
		/// The pixels per inch (PPI) of the print.
		/// </summary>
		[XmlAttribute]
		public float Ppi { get; set; }

		/// <summary>
		/// The size of the print in its unit.
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public SKSize Size {
			get { return new SKSize(width, height); }
			set { width = value.Width; height = value.Height; }
		}

		/// <summary>
		/// The unit of the print size.
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public Unit SizeUnit { get; set; }

		/// <summary>
		/// The abbreviation of the unit, e.g., "cm" for centimeter.
		/// </summary>
		[XmlAttribute]
		public string UnitAbbreviation {
			get {
				if(SizeUnit != null) return SizeUnit.Abbreviation;
				return string.Empty;
			}
			set {
                // Creates the unit on demand for the same reason as MillimeterPerUnit, whichever
                // of the two attributes is set first.
                SizeUnit ??= new Unit();
                SizeUnit.Abbreviation = value;
			}
		}

		/// <summary>
		/// The width of the print in its unit.
		/// </summary>
		[XmlAttribute]
		public float Width {
			get { return width; }
			set { width = value; }
		}

		public override bool Equals(object? obj) {
			if(obj == null) return false;
			if(obj.GetType() != typeof(PrintSize)) return false;

			return obj.GetHashCode() == GetHashCode();
		}

		public override int GetHashCode() {
			// Hashing in millimetres makes 30 x 40 cm and 300 x 400 mm at the same Ppi hash, and
			// therefore compare, equal. Description and the unit abbreviation play no part.
			var size = GetSize(Unit.Millimeter);

			unchecked {
				// FNV-1a offset basis and prime. The unchecked block lets the multiplications and
				// the int cast of 2166136261 wrap instead of failing.
				const int p = 16777619;
				int hash = (int)2166136261;
				hash = (hash ^ size.Width.GetHashCode()) * p;
				hash = (hash ^ size.Height.GetHashCode()) * p;
				hash = (hash ^ Ppi.GetHashCode()) * p;
				// Further shift-and-add rounds spread the bits of the float hashes across the
				// whole int.
				hash += hash << 13;
				hash ^= hash >> 7;
				hash += hash << 3;
				hash ^= hash >> 17;
				hash += hash << 5;

				return hash;
			}
		}

		/// <summary>
		/// Gets the length in the specified unit of a number of pixels at the print's PPI.
		/// </summary>
		/// <param name="unit">The unit to evaluate in.</param>
		/// <param name="pixel">The number of pixels.</param>
		/// <returns>The length in the specified unit.</returns>
		public float GetLength(Unit unit, int pixel) {
			// pixel / Ppi is a length in inches. For example, 300 pixels at 150 PPI is 2 inches,
			// or 5.08 cm.
			return Unit.Convert(pixel / Ppi, Unit.Inch, unit);
		}

		/// <summary>
		/// Calculates the total number of pixels of the print at its PPI.
		/// </summary>
		/// <returns>The total number of pixels of the print.</returns>
		public int GetResolution() {
			// Area in square inches times Ppi squared. 30 x 40 cm at 150 PPI is about 186 square
			// inches * 22500 ≈ 4.19 million pixels. The cast truncates toward zero.
			return (int)(GetSurfaceArea(Unit.Inch) * Ppi * Ppi);
		}

		/// <summary>
		/// Get the size of the print in a specific unit.
		/// </summary>
		/// <param name="unit">The unit in which to evaluate the size.</param>
		/// <returns>The size of the print in the specified unit.</returns>
		public SKSize GetSize(Unit unit) {
			// Width and Height are held in SizeUnit, so a null SizeUnit throws here.
			return new SKSize(Unit.Convert(Width, SizeUnit, unit), Unit.Convert(Height, SizeUnit, unit));
		}

		/// <summary>
		/// Calculates the surface area of the print in square units.
		/// </summary>
		/// <param name="unit">The unit in which to evaluate the surface area.</param>
		/// <returns>The surface area of the print in square units.</returns>
		public float GetSurfaceArea(Unit unit) {
			SKSize size = GetSize(unit);
			return size.Width * size.Height;
		}

		/// <summary>
		/// Checks if the print size information is valid.
		/// </summary>
		/// <returns>True - the information is valid. False - the information is invalid.</returns>
		/// <remarks>
		/// A valid <see cref="PrintSize"/> object will have a width, height, and PPI greater than 0.
		/// This method can be used to check if the information is valid after loading.
		/// </remarks>
		public bool IsValid() {
			// Zero or negative dimensions or Ppi fail. PrintSizes.IsValid relies on this to reject
			// a loaded file.
			if(width <= 0) return false;
			if(height <= 0) return false;
			if(Ppi <= 0) return false;

			return true;
		}

		/// <summary>
		/// Creates a string representation of the <see cref="PrintSize"/> object.
		/// </summary>
		public override string ToString() {
			// Uses DefaultUnit rather than SizeUnit, with at most two decimals, for example
			// "Mosaic [3:4]   ( 30 x 40 cm )".
			var size = GetSize(Unit.DefaultUnit);

			return string.Format("{0}   ( {1:0.##} x {2:0.##} {3} )", Description, size.Width, size.Height, Unit.DefaultUnit.Abbreviation);
		}

		private string description = string.Empty;

		private float height;
		private float width;
	}
}
