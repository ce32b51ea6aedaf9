using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using lorrira.Utils.IO;
using lorrira.Utils.Logging;
using SkiaSharp;
using Unit = lorrira.Mosaic.PrintSize.Unit;

namespace lorrira.Mosaic {
	/// <summary>
	/// List of <see cref="PrintSize"/> objects.
	/// Contains a list of standard print sizes.
	/// </summary>
	public class PrintSizes : List<PrintSize> {

		/// <summary>
		/// Load the settings from the specified folder or return the default print sizes.
		/// </summary>
		/// <param name="folder">The folder from which to load the print sizes.</param>
		/// <returns>The loaded print sizes or the default print sizes if loading failed.</returns>
		public static PrintSizes GetDefault(string folder) {
			// The file sits directly in folder. If folder does not exist the StreamWriter in Save
			// throws; that is only logged, and the defaults are still returned.
			string fileName = Path.Combine(folder, "PrintSizes.xml");
			PrintSizes printSizes = new PrintSizes();
			bool badSettings = false;
			if(File.Exists(fileName)) {
				try {
					printSizes = Load(fileName);
				} catch(Exception e) {
					Logger.Log(e, LogType.Error, nameof(PrintSizes), "Error reading PrintSizes from file '" + fileName + "'.");
					badSettings = true;
				}
				// Also runs after a failed Load. printSizes then still holds the empty list
				// created above, which fails IsValid. An empty list read from the file fails the
				// same way.
				if(printSizes == null || !printSizes.IsValid()) {
					Logger.Log(LogType.Error, nameof(PrintSizes), "PrintSizes seems to be old, empty or corrupt.");
					badSettings = true;
				}
				if(badSettings) {
					printSizes = GetDefaultList();
					// The backup is made before Save overwrites fileName with the defaults.
					string path = fileName.BackupFile();
					Logger.Log(LogType.Warning, nameof(PrintSizes), "Backup corrupt PrintSizes to file '" + path + "' and creating a new one.");
					try {
						// A failed save is only logged, and the in-memory defaults are returned
						// anyway.
						printSizes.Save(fileName);
					} catch(Exception e) {
						Logger.Log(e, LogType.Error, nameof(PrintSizes), "Error saving PrintSizes to file '" + fileName + "'.");
					}
				}
			} else {
				printSizes = GetDefaultList();
				try {
					printSizes.Save(fileName);
				} catch(Exception e) {
					Logger.Log(e, LogType.Error, nameof(PrintSizes), "Error saving PrintSizes to file '" + fileName + "'.");
				}
			}

			// Now we check that all default print sizes are present and if not, we add them.

			var defaultPrintSizes = GetDefaultList();
			// Matches on the stored Width and Height only, ignoring unit, Ppi and description. A
			// user entry of 30 x 40 inches therefore hides the 30 x 40 cm default. Missing
			// defaults go at the end in default order and are not written to the file here.
			for(int i = 0; i < defaultPrintSizes.Count; i++) {
				PrintSize defaultPrintSize = defaultPrintSizes[i];
				bool fDefaultSizeFound = false;
				for(int j = 0; j < printSizes.Count; j++) {
					if(printSizes[j].Width == defaultPrintSize.Width && printSizes[j].Height == defaultPrintSize.Height) {
						fDefaultSizeFound = true;
						break;
					}
				}
				if(!fDefaultSizeFound) {
					printSizes.Add(defaultPrintSize);
				}
			}


			return printSizes;
		}

		/// <summary>
		/// Get the default sizes for prints.
		/// </summary>
		/// <returns>A collection of default print sizes in centimeters at 150 PPI, with aspect ratios [3:4], [2:3], [1:1], [4:5], [5:6], [5:7], [1:2] and [7:10].</returns>
		public static PrintSizes GetDefaultList() {
			// Builds a new list and new PrintSize objects on each call, so callers may change
			// them. At 150 PPI the 30 x 40 cm entry is about 1772 x 2362 pixels. Descriptions
			// repeat across sizes, so entries are told apart by size.
			return new PrintSizes() {
				new PrintSize(new SKSize(30, 40), Unit.Centimeter, "Mosaic [3:4]", 150),
				new PrintSize(new SKSize(30, 45), Unit.Centimeter, "Mosaic [2:3]", 150),
				new PrintSize(new SKSize(40, 40), Unit.Centimeter, "Mosaic [1:1]", 150),
				new PrintSize(new SKSize(40, 50), Unit.Centimeter, "Mosaic [4:5]", 150),
				new PrintSize(new SKSize(40, 60), Unit.Centimeter, "Mosaic [2:3]", 150),
				new PrintSize(new SKSize(50, 50), Unit.Centimeter, "Mosaic [1:1]", 150),
				new PrintSize(new SKSize(50, 60), Unit.Centimeter, "Mosaic [5:6]", 150),
				new PrintSize(new SKSize(50, 70), Unit.Centimeter, "Mosaic [5:7]", 150),
				new PrintSize(new SKSize(50, 75), Unit.Centimeter, "Mosaic [2:3]", 150),
				new PrintSize(new SKSize(50, 100), Unit.Centimeter, "Mosaic [1:2]", 150),
				new PrintSize(new SKSize(60, 60), Unit.Centimeter, "Mosaic [1:1]", 150),
				new PrintSize(new SKSize(60, 80), Unit.Centimeter, "Mosaic [3:4]", 150),
				new PrintSize(new SKSize(60, 90), Unit.Centimeter, "Mosaic [2:3]", 150),
				new PrintSize(new SKSize(70, 70), Unit.Centimeter, "Mosaic [1:1]", 150),
				new PrintSize(new SKSize(70, 100), Unit.Centimeter, "Mosaic [7:10]", 150),
				new PrintSize(new SKSize(80, 80), Unit.Centimeter, "Mosaic [1:1]", 150),
				new PrintSize(new SKSize(80, 120), Unit.Centimeter, "Mosaic [2:3]", 150),
				new PrintSize(new SKSize(90, 90), Unit.Centimeter, "Mosaic [1:1]", 150),
				new PrintSize(new SKSize(90, 120), Unit.Centimeter, "Mosaic [3:4]", 150),
				new PrintSize(new SKSize(100, 100), Unit.Centimeter, "Mosaic [1:1]", 150),
				new PrintSize(new SKSize(100, 140), Unit.Centimeter, "Mosaic [5:7]", 150),
				new PrintSize(new SKSize(100, 150), Unit.Centimeter, "Mosaic [2:3]", 150),
				new PrintSize(new SKSize(150, 200), Unit.Centimeter, "Mosaic [3:4]", 150),
			};
		}

		/// <summary>
		/// Checks if the print sizes are valid.
		/// </summary>
		/// <returns>True - the print sizes are valid. False - the print sizes are invalid.</returns>
		public bool IsValid() {
			// An empty list counts as invalid, so GetDefault replaces an empty file with the
			// defaults.
			if(Count <= 0) return false;

			foreach(var printSize in this) {
				if(!printSize.IsValid()) return false;
			}

			return true;
		}

		private static PrintSizes Load(string fileName) {
			using TextReader reader = new StreamReader(fileName);
			XmlSerializer serializer = new XmlSerializer(typeof(PrintSizes));
			// Malformed XML makes Deserialize throw. GetDefault catches and logs that.
			PrintSizes printSizes = (PrintSizes)serializer.Deserialize(reader);
			reader.Close();

			return printSizes;
		}

		private void Save(string fileName) {
			// Creates the file or overwrites the existing one.
			TextWriter writer = new StreamWriter(fileName);
			XmlSerializer serializer = new XmlSerializer(typeof(PrintSizes));
			serializer.Serialize(writer, this);
			writer.Close();
		}
	}
}
