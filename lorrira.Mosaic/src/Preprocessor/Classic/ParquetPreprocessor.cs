/*
 * Splits the input picture into reference regions for a mosaic laid out as a repeating parquet of
 * tiles of two shapes. GetOptimizationData first sizes every item of the configured Pattern from
 * the output area and the tile count. It then walks lines of start points across the output and
 * asks the pattern for its tile rectangles at each point. Each rectangle is mapped back to input
 * pixels, and those that overlap the picture are kept in random order and queued. Pattern derives
 * its step (Dx, Dy) and bounding box from its PatternItem list, whose sizes depend on the shared
 * tile resolution, and BoxPattern changes only the step. Patterns builds the named layouts from
 * the static DefaultAspectRatio.
 */
using lorrira.Mosaic.Database;
using lorrira.Mosaic.Licensing;
using lorrira.Utils.Graphics;
using lorrira.Utils.Localization;
using lorrira.Utils.Progress;
using lorrira.Utils.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace lorrira.Mosaic.Preprocessor.Classic {
   /// <summary>
   /// Supplies the base preprocessor with per-tile reference crops laid out by config.Pattern; the
   /// config is kept in a field because GetOptimizationData reads several of its settings.
   /// </summary>
   public class ParquetPreprocessor : MosaicPreprocessor {
      private ParquetPreprocessorConfig config;

      public ParquetPreprocessor(ParquetPreprocessorConfig config)
         : base(config) {
         this.config = config;
      }

      /// <summary>
      /// Key under which localized strings are looked up; it is static so Patterns.GetPatternName
      /// can use it without an instance.
      /// </summary>
      public static string StaticObjectName { get { return "Preprocessor.Parquet"; } }
      private string ObjectName { get { return StaticObjectName; } }

      /// <summary>
      /// Builds the work queue: every pattern tile whose area maps onto the input bitmap becomes
      /// one OptimizationData carrying its crop. As side effects, renderData receives InputSize and
      /// OutputSize.
      /// </summary>
      protected override ThreadQueue<OptimizationData> GetOptimizationData(PostprocessorData renderData, IProgressManager progressManager, IPreviewImageManager previewManager) {
         // The bitmap is disposed when the method returns, so all cropping from it happens inside
         // this block.
         using (SkiaSharp.SKBitmap inputBitmap = BitmapExtension.Open(renderData.InputName, config.IgnoreExifData)) {
            renderData.OutputSize = BitmapExtension.GetSize(inputBitmap.GetSize(), config.MosaicResolution);

            // Factor between output and input coordinates; the pattern rectangles, laid out over
            // OutputSize, are later divided by it to find the matching input pixels.
            double resizeScaling = BitmapExtension.GetScaling(inputBitmap.GetSize(), config.MosaicResolution);

            renderData.InputSize = inputBitmap.GetSize();
            // Pixel area per tile, by integer division: a 4000×3000 output with TileCount 1000
            // gives 12000. A TileCount of 0 throws DivideByZeroException.
            int tileResolution = renderData.OutputSize.Height * renderData.OutputSize.Width / config.TileCount;

            List<OptimizationData> optimizationDataList = new List<OptimizationData>();
            // Unseeded, so the tile order differs between runs.
            System.Random rand = new System.Random();

            // Setting TileResolution pushes the area into every item, which fixes their Size and
            // Position and thus the pattern's Width, Height and step; it must happen before any of
            // those are read below.
            Pattern pattern = config.Pattern;
            pattern.TileResolution = tileResolution;

            // Start points of the lines that the inner loop walks; (0, 0) is always the first.
            List<SkiaSharp.SKPointI> startList = new List<SkiaSharp.SKPointI>();
            startList.Add(new SkiaSharp.SKPointI(0, 0));

            // Adds start points to the right while the pattern steps sideways. For a plain
            // Pattern, Dx is Width and Dy is ShortestSide − Height, so with Width 700, Height 400
            // and ShortestSide 300 the points are (700, −100), (1400, −200) and so on until x
            // reaches the output width. A BoxPattern has Dx 0 and skips this loop, which would
            // otherwise never end.
            int cX = 0;
            int cY = 0;
            while (pattern.Dx != 0 && cX < renderData.OutputSize.Width) {
               cY += pattern.Dy;
               cX += pattern.Dx;
               startList.Add(new SkiaSharp.SKPointI(cX, cY));
            }

            // Adds start points the other way, stepping by −Dx and −Dy: (−700, 100), (−1400, 200)…
            // for the plain example above. For a BoxPattern, Dy is −Height, so the points go
            // straight down the left edge at y = Height, 2·Height and so on. The check comes
            // before the step, so the last point may lie below the output; its tiles are dropped
            // by the overlap test.
            cX = 0;
            cY = 0;
            while (pattern.Dy != 0 && cY < renderData.OutputSize.Height) {
               cY -= pattern.Dy;
               cX -= pattern.Dx;
               startList.Add(new SkiaSharp.SKPointI(cX, cY));
            }

            // Progress counts start points, not tiles.
            progressManager?.InitStart(LocalizationService.Instance.GetString(ObjectName, "iteratingTiles"), startList.Count);
            foreach (var p in startList) {
               progressManager?.Progress();

               cX = p.X;
               cY = p.Y;
               // Walks one line of pattern copies from the start point. With Dy nonzero the walk
               // lasts while x is inside the output width, and with Dx nonzero while y is inside
               // the height. A plain pattern has both nonzero, so it continues while either holds;
               // this lets lines from far-left or negative-y starts cross the output.
               while ((pattern.Dy != 0 && cX < renderData.OutputSize.Width) || (pattern.Dx != 0 && cY < renderData.OutputSize.Height)) {
                  var renderInfos = pattern.GetRenderInfos(new SkiaSharp.SKPointI(cX, cY));
                  foreach (RenderInfo renderInfo in renderInfos) {
                     OptimizationData item = new OptimizationData();
                     item.RenderInfo = renderInfo;
                     // Maps the tile from output space into input pixels. With a factor of 2, a
                     // tile at (400, 300) sized 200×150 checks the input area at (200, 150) sized
                     // 100×75. Each cast truncates.
                     SkiaSharp.SKRectI tileCheckArea = MySkiaExtensions.ToSKRect(
                        (int)(item.RenderInfo.Position.X / resizeScaling),
                        (int)(item.RenderInfo.Position.Y / resizeScaling),
                        (int)(item.RenderInfo.Size.Width / resizeScaling),
                        (int)(item.RenderInfo.Size.Height / resizeScaling)
                     );
                     // Tiles with no overlap with the input bounds produce no item, so start
                     // points and steps may run past the output edges without adding work.
                     if (SkiaSharp.SKRectI.Intersect(tileCheckArea, MySkiaExtensions.ToSKRect(new SkiaSharp.SKPointI(0, 0), inputBitmap.GetSize())) != SkiaSharp.SKRectI.Empty) {
                        item.ReferenceBitmap = inputBitmap.GetBitmapRect(tileCheckArea);
                        // Inserting each item at a uniformly random index from 0 to Count shuffles
                        // the list as it grows, so the queue order does not follow the walk.
                        if (optimizationDataList.Count > 0)
                           optimizationDataList.Insert(rand.Next(0, optimizationDataList.Count + 1), item);
                        else
                           optimizationDataList.Add(item);
                     }
                  }

                  // Steps to the next copy. A BoxPattern (Dx 0) moves right one pattern width, and
                  // a pattern with Dy 0 moves down one pattern height. Any other pattern moves
                  // diagonally by ShortestSide in both axes, e.g. from (−700, 100) to (−400, 400).
                  if (pattern.Dx == 0) {
                     cX += pattern.Width;
                  }
                  else if (pattern.Dy == 0) {
                     cY += pattern.Height;
                  }
                  else {
                     cX += pattern.ShortestSide;
                     cY += pattern.ShortestSide;
                  }
               }
            }
            // Masking runs on the shuffled list, and whatever it returns is what gets queued.
            optimizationDataList = GetMaskedOptimizationData(renderData, optimizationDataList);
            ThreadQueue<OptimizationData> threadQueue = new ThreadQueue<OptimizationData>(int.MaxValue, progressManager);
            for (int i = 0; i < optimizationDataList.Count; i++) {
               threadQueue.Enqueue(optimizationDataList[i]);
            }

            // Progress ends only after the queue is filled.
            progressManager?.End();
            return threadQueue;
         }
      }

      /// <summary>
      /// Steps like a grid: Dx 0 and Dy −Height make start points run down the left edge one
      /// pattern height apart, and each walk moves right by Width, so copies sit side by side in
      /// rows. Equals, GetHashCode and ToString only defer to Pattern, so a BoxPattern with the
      /// same items as a Pattern compares equal to it.
      /// </summary>
      [ExcludeFromObfucation]
      public class BoxPattern : Pattern {
         public BoxPattern() : base() { }
         public BoxPattern(string name) : base(name) { }

         public override int Dx { get { return 0; } }
         public override int Dy { get { return -Height; } }

         public override bool Equals(object? obj) {
            return base.Equals(obj);
         }

         public override int GetHashCode() {
            return base.GetHashCode();
         }

         public override string ToString() {
            return base.ToString();
         }
      }

      /// <summary>
      /// Group of PatternItems placed relative to a base point and repeated across the output.
      /// XmlInclude lets XmlSerializer read and write a BoxPattern wherever a Pattern is expected;
      /// only Name and Items carry data, as the other members are computed, static or ignored.
      /// </summary>
      [ExcludeFromObfucation]
      [XmlInclude(typeof(BoxPattern))]
      public class Pattern {
         /// <summary>
         /// Shared by all patterns and read each time Patterns builds one, so a change affects only
         /// layouts built afterwards, along with the box layouts PatternList offers.
         /// </summary>
         private static double defaultAspectRatio = 4d / 3;

         private int tileResolution = 0;
         private List<PatternItem> items = new List<PatternItem>();
         private string name = string.Empty;

         public Pattern() { }
         public Pattern(string name) {
            this.name = name;
         }

         [XmlIgnore]
         [System.Text.Json.Serialization.JsonIgnore]
         public static double DefaultAspectRatio { get => defaultAspectRatio; set => defaultAspectRatio = value; }

         /// <summary>
         /// Default diagonal step: one pattern width right and Height − ShortestSide up; Width 700,
         /// Height 400 and ShortestSide 300 give (700, −100).
         /// </summary>
         public virtual int Dx { get { return Width; } }
         public virtual int Dy { get { return -Height + ShortestSide; } }

         /// <summary>
         /// Bottom edge of the lowest item, measured from the pattern origin, or 0 for an empty
         /// list; it is recomputed on every read from the items' current Resolution.
         /// </summary>
         public int Height {
            get {
               int max = 0;
               foreach (var item in items) {
                  int value = item.Position.Y + item.Size.Height;
                  if (value > max)
                     max = value;
               }
               return max;
            }
         }
         public List<PatternItem> Items { get => items; set => items = value; }
         public string Name { get => name; set => name = value; }

         /// <summary>
         /// Taken from the first item only, so item order matters; an empty list throws
         /// ArgumentOutOfRangeException.
         /// </summary>
         public int ShortestSide { get => items[0].ShortestSide; }
         /// <summary>
         /// Pushes the value into the items currently in the list. Items added later, or a list
         /// assigned through Items, keep their own Resolution, which starts at int.MaxValue.
         /// </summary>
         [XmlIgnore]
         [System.Text.Json.Serialization.JsonIgnore]
         public int TileResolution {
            get { return tileResolution; }
            set {
               tileResolution = value;
               foreach (var item in items) {
                  item.Resolution = value;
               }
            }
         }
         /// <summary>
         /// Right edge of the rightmost item, following the same rules as Height.
         /// </summary>
         public int Width {
            get {
               int max = 0;
               foreach (var item in items) {
                  int value = item.Position.X + item.Size.Width;
                  if (value > max)
                     max = value;
               }
               return max;
            }
         }

         public void AddItem(PatternItem item) {
            items.Add(item);
         }

         /// <summary>
         /// Accepts Pattern and its direct subclasses and compares hashes only, so Name and a
         /// subclass's stepping play no part.
         /// </summary>
         public override bool Equals(object? obj) {
            if (obj.GetType() != typeof(Pattern) && obj.GetType().BaseType != typeof(Pattern))
               return false;
            return obj.GetHashCode() == this.GetHashCode();
         }

         /// <summary>
         /// Folds each item's hash in list order with xor then multiply, so reordering the same
         /// items usually changes the result; the shifts then spread the bits. The arithmetic wraps
         /// on overflow in the default unchecked context, and an empty pattern gets a fixed value.
         /// </summary>
         public override int GetHashCode() {
            int result = -2128831035;
            for (var i = 0; i < items.Count; i++) {
               result = result ^ items[i].GetHashCode();
               result = result * 16777619;
            }
            result += (result << 13);
            result ^= (result >> 7);
            result += (result << 3);
            result ^= (result >> 17);
            result += (result << 5);
            return result;
         }

         /// <summary>
         /// Returns one RenderInfo per item, in item order, offset by basePosition. Every tile is
         /// cropped and unrotated, and its size comes from the item's current Resolution.
         /// </summary>
         public RenderInfo[] GetRenderInfos(SkiaSharp.SKPointI basePosition) {
            List<RenderInfo> result = new List<RenderInfo>();
            foreach (var item in items) {
               RenderInfo renderInfo = new RenderInfo();
               renderInfo.CropTile = true;
               renderInfo.Angle = 0;
               renderInfo.Position = new SkiaSharp.SKPointI(item.Position.X + basePosition.X, item.Position.Y + basePosition.Y);
               renderInfo.Size = item.Size;
               result.Add(renderInfo);
            }
            return result.ToArray();
         }

         public override string ToString() {
            return name;
         }

         /// <summary>
         /// One tile of a pattern: Aspect sets its shape, Resolution its size, and Xs and Ys its
         /// offset in multiples of its own shortest side. The parameterless constructor and
         /// settable properties let serializers rebuild it from Aspect, Xs and Ys, while Resolution
         /// is ignored and must be set again.
         /// </summary>
         [ExcludeFromObfucation]
         public class PatternItem {
            private double aspect = 0;
            private double xs = 0;
            private double ys = 0;
            /// <summary>
            /// Stays int.MaxValue until a pattern's TileResolution assigns the real pixel area.
            /// </summary>
            private int resolution = int.MaxValue;

            public PatternItem(double aspect, double xs, double ys) {
               this.aspect = aspect;
               this.xs = xs;
               this.ys = ys;
            }

            public PatternItem() { }

            public double Aspect {
               get { return aspect; }
               set { aspect = value; }
            }

            public int LongestSide {
               get {
                  var size = this.Size;
                  return Math.Max(size.Width, size.Height);
               }
            }

            /// <summary>
            /// Offsets scale with the item's own shortest side and are truncated: Xs 1.5 with a
            /// shortest side of 90 gives x = 135.
            /// </summary>
            public SkiaSharp.SKPointI Position {
               get {
                  int unit = this.ShortestSide;
                  return new SkiaSharp.SKPointI(
                     (int)(unit * xs),
                     (int)(unit * ys)
                  );
               }
            }
            [XmlIgnore]
            [System.Text.Json.Serialization.JsonIgnore]
            public int Resolution {
               get { return resolution; }
               set { resolution = value; }
            }

            public int ShortestSide {
               get {
                  var size = Size;
                  return Math.Min(size.Width, size.Height);
               }
            }

            /// <summary>
            /// Recomputed on every read from Aspect and Resolution.
            /// </summary>
            public SkiaSharp.SKSizeI Size {
               get {
                  return BitmapExtension.GetSize(new PictureFormat(aspect), resolution);
               }
            }

            public double Xs {
               get { return xs; }
               set { xs = value; }
            }

            public double Ys {
               get { return ys; }
               set { ys = value; }
            }

            /// <summary>
            /// Only exact PatternItem instances qualify, and only Aspect, Xs and Ys enter the hash,
            /// so items that differ only in Resolution compare equal.
            /// </summary>
            public override bool Equals(object? obj) {
               if (obj.GetType() != typeof(PatternItem))
                  return false;
               return obj.GetHashCode() == this.GetHashCode();
            }

            /// <summary>
            /// Same mixing as Pattern.GetHashCode, over Aspect, Xs and Ys in that order.
            /// </summary>
            public override int GetHashCode() {
               int result = -2128831035;
               result = result ^ aspect.GetHashCode();
               result = result * 16777619;

               result = result ^ xs.GetHashCode();
               result = result * 16777619;

               result = result ^ ys.GetHashCode();
               result = result * 16777619;

               result += (result << 13);
               result ^= (result >> 7);
               result += (result << 3);
               result ^= (result >> 17);
               result += (result << 5);
               return result;
            }
         }
      }

      /// <summary>
      /// Each property builds a new Pattern on every read, using the DefaultAspectRatio current at
      /// that moment (called r below). A caller can therefore change one result, such as its
      /// TileResolution, without affecting later reads.
      /// </summary>
      public class Patterns {
         /// <summary>
         /// One 1/r item at the origin and one r item one unit to its right.
         /// </summary>
         public static Pattern P1L1 {
            get {
               Pattern result = new Pattern(GetPatternName(1, 1));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1, 0));
               return result;
            }
         }

         /// <summary>
         /// The r items sit at x = 1 and 1 + r in shortest-side units; with r = 4/3 that is 1 and
         /// about 2.33, so each starts r units after the one before.
         /// </summary>
         public static Pattern P1L2 {
            get {
               Pattern result = new Pattern(GetPatternName(1, 2));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + (0 * Pattern.DefaultAspectRatio), 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + (1 * Pattern.DefaultAspectRatio), 0));
               return result;
            }
         }

         public static Pattern P1L3 {
            get {
               Pattern result = new Pattern(GetPatternName(1, 3));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + (0 * Pattern.DefaultAspectRatio), 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + (1 * Pattern.DefaultAspectRatio), 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + (2 * Pattern.DefaultAspectRatio), 0));
               return result;
            }
         }

         /// <summary>
         /// Same scheme extended to four r items, at x = 1, 1 + r, 1 + 2r and 1 + 3r.
         /// </summary>
         public static Pattern P1L4 {
            get {
               Pattern result = new Pattern(GetPatternName(1, 4));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + (0 * Pattern.DefaultAspectRatio), 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + (1 * Pattern.DefaultAspectRatio), 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + (2 * Pattern.DefaultAspectRatio), 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + (3 * Pattern.DefaultAspectRatio), 0));
               return result;
            }
         }

         /// <summary>
         /// Transposed form of P1L2: one r item on top, then 1/r items stacked downward at y = 1
         /// and 1 + r.
         /// </summary>
         public static Pattern P2L1 {
            get {
               Pattern result = new Pattern(GetPatternName(2, 1));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 0, 0));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 1 + (0 * Pattern.DefaultAspectRatio)));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 1 + (1 * Pattern.DefaultAspectRatio)));
               return result;
            }
         }

         /// <summary>
         /// Built as a BoxPattern so copies tile in a grid: two 1/r items in one column at y = 0
         /// and r, and three r items in the next column at x = 1 and y = 0, 1, 2.
         /// </summary>
         public static Pattern P2L3_Box_2_3 {
            get {
               BoxPattern result = new BoxPattern(GetPatternName(2, 3) + " [box (3:2)]");
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 0 * Pattern.DefaultAspectRatio));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 1 * Pattern.DefaultAspectRatio));

               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1, 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1, 1));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1, 2));
               return result;
            }
         }

         /// <summary>
         /// Three r items at y = 0, 1, 2 in each outer column, with a middle column of two 1/r
         /// items at x = r; the right column starts at x = 1 + r.
         /// </summary>
         public static Pattern P2L6_Box_2_3 {
            get {
               BoxPattern result = new BoxPattern(GetPatternName(2, 6) + " [box (3:2)]");
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 0, 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 0, 1));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 0, 2));

               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, Pattern.DefaultAspectRatio, 0 * Pattern.DefaultAspectRatio));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio));

               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + Pattern.DefaultAspectRatio, 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + Pattern.DefaultAspectRatio, 1));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + Pattern.DefaultAspectRatio, 2));
               return result;
            }
         }

         /// <summary>
         /// P2L1 with a third 1/r item at y = 1 + 2r.
         /// </summary>
         public static Pattern P3L1 {
            get {
               Pattern result = new Pattern(GetPatternName(3, 1));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 0, 0));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 1 + (0 * Pattern.DefaultAspectRatio)));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 1 + (1 * Pattern.DefaultAspectRatio)));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 1 + (2 * Pattern.DefaultAspectRatio)));
               return result;
            }
         }

         /// <summary>
         /// Rotated form of P2L3_Box_2_3: three 1/r items side by side at x = 0, 1, 2, with two r
         /// items below them at y = r and x = 0 and r.
         /// </summary>
         public static Pattern P3L2_Box_2_3 {
            get {
               BoxPattern result = new BoxPattern(GetPatternName(3, 2) + " [box (3:2)]");
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 0));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 1, 0));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 2, 0));

               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 0 * Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio));
               return result;
            }
         }

         public static Pattern P3L4_Box_3_4 {
            get {
               BoxPattern result = new BoxPattern(GetPatternName(3, 4) + " [box (4:3)]");
               // At 4:3, four landscape rows (4 units) match three portrait heights (3·4/3 = 4).
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1, 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1, 1));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1, 2));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1, 3));

               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 0 * Pattern.DefaultAspectRatio));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 1 * Pattern.DefaultAspectRatio));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 2 * Pattern.DefaultAspectRatio));
               return result;
            }
         }

         /// <summary>
         /// Like P2L6_Box_2_3, but with four r items in each outer column and three 1/r items in
         /// the middle column.
         /// </summary>
         public static Pattern P3L8_Box_3_4 {
            get {
               BoxPattern result = new BoxPattern(GetPatternName(3, 8) + " [box (4:3)]");
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 0, 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 0, 1));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 0, 2));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 0, 3));

               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, Pattern.DefaultAspectRatio, 0 * Pattern.DefaultAspectRatio));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, Pattern.DefaultAspectRatio, 2 * Pattern.DefaultAspectRatio));

               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + Pattern.DefaultAspectRatio, 0));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + Pattern.DefaultAspectRatio, 1));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + Pattern.DefaultAspectRatio, 2));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 + Pattern.DefaultAspectRatio, 3));
               return result;
            }
         }

         /// <summary>
         /// P2L1 with four stacked 1/r items, down to y = 1 + 3r.
         /// </summary>
         public static Pattern P4L1 {
            get {
               Pattern result = new Pattern(GetPatternName(4, 1));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 0, 0));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 1 + (0 * Pattern.DefaultAspectRatio)));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 1 + (1 * Pattern.DefaultAspectRatio)));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 1 + (2 * Pattern.DefaultAspectRatio)));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 1 + (3 * Pattern.DefaultAspectRatio)));
               return result;
            }
         }

         /// <summary>
         /// Four 1/r items in a row, with three r items below them at y = r and x = 0, r, 2r.
         /// </summary>
         public static Pattern P4L3_Box_3_4 {
            get {
               BoxPattern result = new BoxPattern(GetPatternName(4, 3) + " [box (4:3)]");
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 0));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 1, 0));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 2, 0));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 3, 0));

               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 0 * Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 2 * Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio));
               return result;
            }
         }

         /// <summary>
         /// P3L2_Box_2_3 with a second row of three 1/r items added at y = 1 + r.
         /// </summary>
         public static Pattern P6L2_Box_2_3 {
            get {
               BoxPattern result = new BoxPattern(GetPatternName(6, 2) + " [box (3:2)]");
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 0));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 1, 0));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 2, 0));

               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 0 * Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio));

               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 1 + (Pattern.DefaultAspectRatio)));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 1, 1 + (Pattern.DefaultAspectRatio)));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 2, 1 + (Pattern.DefaultAspectRatio)));
               return result;
            }
         }

         /// <summary>
         /// P4L3_Box_3_4 with a second row of four 1/r items added at y = 1 + r.
         /// </summary>
         public static Pattern P8L3_Box_3_4 {
            get {
               BoxPattern result = new BoxPattern(GetPatternName(8, 3) + " [box (4:3)]");
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 0));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 1, 0));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 2, 0));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 3, 0));

               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 0 * Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio));
               result.AddItem(new Pattern.PatternItem(Pattern.DefaultAspectRatio, 2 * Pattern.DefaultAspectRatio, 1 * Pattern.DefaultAspectRatio));

               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 0, 1 + (Pattern.DefaultAspectRatio)));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 1, 1 + (Pattern.DefaultAspectRatio)));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 2, 1 + (Pattern.DefaultAspectRatio)));
               result.AddItem(new Pattern.PatternItem(1 / Pattern.DefaultAspectRatio, 3, 1 + (Pattern.DefaultAspectRatio)));
               return result;
            }
         }

         /// <summary>
         /// The seven plain patterns are always listed, and the four box patterns of a ratio are
         /// added only when DefaultAspectRatio matches it. With the default 4d / 3 the list has 11
         /// entries, and with a ratio other than 3:2 or 4:3 it has 7.
         /// </summary>
         public static Pattern[] PatternList {
            get {
               var result = new List<Pattern>();

               result.Add(Patterns.P1L1);
               result.Add(Patterns.P1L2);
               result.Add(Patterns.P1L3);
               result.Add(Patterns.P1L4);

               result.Add(Patterns.P2L1);

               result.Add(Patterns.P3L1);

               result.Add(Patterns.P4L1);

               // Exact double comparison, so a value such as 1.5000001 gets no box patterns.
               if (Pattern.DefaultAspectRatio == 3.0 / 2) {
                  result.Add(Patterns.P2L3_Box_2_3);
                  result.Add(Patterns.P3L2_Box_2_3);

                  result.Add(Patterns.P2L6_Box_2_3);
                  result.Add(Patterns.P6L2_Box_2_3);
               }
               if (Pattern.DefaultAspectRatio == 4.0 / 3) {
                  result.Add(Patterns.P3L4_Box_3_4);
                  result.Add(Patterns.P4L3_Box_3_4);

                  result.Add(Patterns.P3L8_Box_3_4);
                  result.Add(Patterns.P8L3_Box_3_4);
               }
               return result.ToArray();
            }
         }

         /// <summary>
         /// The first argument is the count of 1/r items and the second the count of r items, as
         /// the builders above pass them; the localized text is looked up under StaticObjectName.
         /// </summary>
         private static string GetPatternName(int portrait, int landscape) {
            return LocalizationService.Instance.GetString(ParquetPreprocessor.StaticObjectName, "patternName", portrait, landscape);
         }
      }
   }
}
