using SkiaSharp;
using lorrira.Utils.Graphics;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace lorrira.Mosaic.Database
{
	/// <summary>
	/// Orientation counts and average aspect ratios (width / height) of the pictures of a
	/// database. It keeps only values, so it travels inside MosaicInfo as XML and JSON.
	/// </summary>
	public class MosaicDatabaseStatistic
	{
		public MosaicDatabaseStatistic()
		{
		}

		public MosaicDatabaseStatistic(MosaicDatabase database)
		{
			List<double> landscape = new List<double>();
			List<double> portrait = new List<double>();
			List<double> square = new List<double>();
			foreach (DatabaseItem item in database.Items)
			{
				SKSizeI size = item.Metadata.OriginalSize;
				double aspect = (double)size.Width / size.Height;
				(aspect > 1 ? landscape : aspect < 1 ? portrait : square).Add(aspect);
			}
			CountLandscape = landscape.Count;
			CountPortrait = portrait.Count;
			CountSquare = square.Count;
			AvrgAspectLandscape = landscape.Count > 0 ? landscape.Average() : 0;
			AvrgAspectPortrait = portrait.Count > 0 ? portrait.Average() : 0;
			AvrgAspectSquare = square.Count > 0 ? square.Average() : 0;
			// The biggest group is dominant; on a tie landscape goes before portrait before square.
			DominantCount = Math.Max(CountLandscape, Math.Max(CountPortrait, CountSquare));
			DominantAspect = DominantCount == CountLandscape ? AvrgAspectLandscape
				: DominantCount == CountPortrait ? AvrgAspectPortrait : AvrgAspectSquare;
		}

		public int CountLandscape { get; set; }

		public int CountPortrait { get; set; }

		public int CountSquare { get; set; }

		public double AvrgAspectLandscape { get; set; }

		public double AvrgAspectPortrait { get; set; }

		public double AvrgAspectSquare { get; set; }

		/// <summary>
		/// Gets or sets the number of pictures of the biggest orientation group.
		/// </summary>
		public int DominantCount { get; set; }

		/// <summary>
		/// Gets or sets the average aspect ratio of the biggest orientation group.
		/// </summary>
		public double DominantAspect { get; set; }

		/// <summary>
		/// Gets the picture format of the biggest orientation group, with its average aspect ratio.
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public PictureFormat DominantPictureFormat => new PictureFormat(DominantAspect);
	}
}
