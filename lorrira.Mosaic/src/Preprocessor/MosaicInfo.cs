using System.Text.Json.Serialization;
using System.Xml.Serialization;
using SkiaSharp;
using lorrira.Mosaic.Database;
using lorrira.Mosaic.SmartCrop;
using lorrira.Utils.Graphics;

namespace lorrira.Mosaic.Preprocessor;

[XmlType("ShortDatabasemMeta")]
public class ShortDatabaseMeta
{
    private string fileName = string.Empty;
    private int count;
    private SKSizeI size = new SKSizeI(0, 0);
    public int Count
    {
        get => count;
        set => count = value;
    }
    public string FileName
    {
        get => fileName;
        set => fileName = value;
    }
    public SKSizeI Size
    {
        get => size;
        set => size = value;
    }
}

[ExcludeFromObfucation]
public class MosaicInfo
{
    /// <summary>
    /// A picture counts as used when the visible share of its tiles on the
    /// target picture reaches this fraction.  Pictures whose tiles only
    /// slightly overlap the target are cut off and mostly skipped during
    /// rendering, they are no real choice of the preprocessor then.
    /// </summary>
    public const double MinVisibleTileShare = 2.0 / 3.0;

    private List<ShortDatabaseMeta> databaseFileNameUsedCount = new List<ShortDatabaseMeta>();
    private MosaicDatabaseStatistic databaseStatistic = new MosaicDatabaseStatistic();
    private List<SkippedPicture> skippedPictures = new List<SkippedPicture>();
    private List<ShortSkippedPicture> skippedFiles = new List<ShortSkippedPicture>();
    private readonly HashSet<string> usedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private List<string> basePaths = new List<string>();
    public List<ShortDatabaseMeta> DatabaseFileNameUsedCount
    {
        get => databaseFileNameUsedCount;
        set => databaseFileNameUsedCount = value;
    }

    public MosaicDatabaseStatistic DatabaseStatistic
    {
        get => databaseStatistic;
        set => databaseStatistic = value;
    }

    /// <summary>
    /// Gets or sets the source pictures that were left out of the mosaic.
    /// </summary>
    [JsonIgnore]
    public List<SkippedPicture> SkippedPictures
    {
        get => skippedPictures;
        set => skippedPictures = value ?? new List<SkippedPicture>();
    }

    [XmlIgnore]
    public List<ShortSkippedPicture> SkippedFiles
    {
        get => skippedFiles;
        set => skippedFiles = value ?? new List<ShortSkippedPicture>();
    }

    /// <summary>
    /// Sets all pictures of the database with the reason they are left out
    /// of the mosaic
    /// </summary>
    /// <param name="renderData">Postprocessor data</param>
    /// <param name="database">Database of the preprocessor</param>
    /// <param name="ratioCheck">Picture ratio settings of the preprocessor</param>
    public void SetSkippedPictures(PostprocessorData renderData, MosaicDatabase database, MosaicPreprocessorConfig ratioCheck)
    {
        List<SkippedPicture> pictures = new List<SkippedPicture>();
        if (database == null)
        {
            skippedPictures = pictures;
            return;
        }
        double[] tileRatios = ratioCheck == null || renderData == null ? Array.Empty<double>() : renderData.RenderInformation.Where(r => r != null && r.Size.Width > 0 && r.Size.Height > 0).Select(r => (double)r.Size.Width / r.Size.Height).Distinct().OrderBy(r => r).ToArray();
        foreach (DatabaseItem item in database.Items)
        {
            string path = item.Metadata.OriginalFileName;
            if (usedFileNames.Contains(path))
                continue;
            SKSizeI size = item.BitmapStorage.Size;
            bool ratioAccepted = tileRatios.Length == 0 || size.Width <= 0 || size.Height <= 0 || AcceptedByNearest(tileRatios, (double)size.Width / size.Height, ratioCheck);
            pictures.Add(new SkippedPicture(path, ratioAccepted ? PictureSkipReason.NotPlaced : PictureSkipReason.AspectRatio, StripBasePath(path, basePaths)));
        }
        skippedPictures = pictures.OrderBy(s => s.Reason).ThenBy(s => s.Path, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Whether a picture with the given tile ratio is accepted on a tile
    /// grid with the sorted, distinct tile ratios.  The check is based on
    /// the nearest lower and the nearest higher tile ratio.
    /// </summary>
    private static bool AcceptedByNearest(double[] sortedTileRatios, double pictureRatio, MosaicPreprocessorConfig ratioCheck)
    {
        int index = Array.BinarySearch(sortedTileRatios, pictureRatio);
        if (index >= 0)
            return true;
        index = ~index;
        return index < sortedTileRatios.Length && ratioCheck.AcceptsRatio(sortedTileRatios[index], pictureRatio) || index > 0 && ratioCheck.AcceptsRatio(sortedTileRatios[index - 1], pictureRatio);
    }

    /// <summary>
    /// Sets all filenames used in the database with the counter how many times it was used
    /// </summary>
    /// <param name="renderData">Postprocessor data</param>
    /// <param name="database">Database of the preprocessor</param>
    /// <param name="basePath">Base path to shorten all paths of the picture files</param>
    /// <param name="renderCutOffTiles">True, if cutoff tiles are rendered</param>
    public void SetDatabaseFileNameUsedCount(PostprocessorData renderData, MosaicDatabase database, string basePath, bool renderCutOffTiles = true)
    {
        SetDatabaseFileNameUsedCount(renderData, database, new[] { basePath }, renderCutOffTiles);
    }

    /// <summary>
    /// Sets all filenames used in the database with the counter how many times it was used
    /// </summary>
    /// <param name="renderData">Postprocessor data</param>
    /// <param name="database">Database of the preprocessor</param>
    /// <param name="basePaths">Base paths of the job, the first matching is removed from all picture file names</param>
    /// <param name="renderCutOffTiles">True, if cutoff tiles are rendered</param>
    public void SetDatabaseFileNameUsedCount(PostprocessorData renderData, MosaicDatabase database, IEnumerable<string> basePaths, bool renderCutOffTiles = true)
    {
        databaseStatistic = new MosaicDatabaseStatistic(database);
        this.basePaths = basePaths?.ToList() ?? new List<string>();
        usedFileNames.Clear();
        databaseFileNameUsedCount = new List<ShortDatabaseMeta>();
        var usedFileNamesCount = new Dictionary<string, ShortDatabaseMeta>();
        foreach (DatabaseItem item in database.Items)
        {
            ShortDatabaseMeta shortMeta = new ShortDatabaseMeta() { FileName = StripBasePath(item.Metadata.OriginalFileName, this.basePaths), Size = item.Metadata.OriginalSize };
            usedFileNamesCount.Add(item.Metadata.OriginalFileName, shortMeta);
        }
        SKRectI outputRect = new SKPointI(0, 0).ToSKRect(renderData.OutputSize);
        foreach (RenderInfo renderInfo in renderData.RenderInformation)
        {
            if (renderInfo == null || !IsVisibleTile(renderInfo, outputRect, renderCutOffTiles))
                continue;
            string originalFileName = renderInfo.DatabaseItem.Metadata.OriginalFileName;
            if (!usedFileNamesCount.ContainsKey(originalFileName))
                continue;
            ShortDatabaseMeta shortMeta = usedFileNamesCount[originalFileName];
            shortMeta.Count++;
            usedFileNames.Add(originalFileName);
            usedFileNamesCount[originalFileName] = shortMeta;
        }
        foreach (KeyValuePair<string, ShortDatabaseMeta> item in usedFileNamesCount)
        {
            databaseFileNameUsedCount.Add(item.Value);
        }
    }

    /// <summary>
    /// Builds the display path of a picture, the first matching base path
    /// is removed, matching is case insensitive.
    /// </summary>
    /// <param name="fileName">Full path of the picture file</param>
    /// <param name="basePaths">Base paths of the job</param>
    /// <returns>Path relative to the job folder or the full path</returns>
    public static string StripBasePath(string fileName, IEnumerable<string> basePaths)
    {
        foreach (string basePath in basePaths)
        {
            if (!string.IsNullOrEmpty(basePath) && fileName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                return fileName.Substring(basePath.Length);
        }
        return fileName;
    }

    /// <summary>
    /// Gets a flag indicating if a tile counts as used on the target picture.
    /// A tile counts if at least <see cref="MinVisibleTileShare"/> of it lies
    /// on the target picture; if cut off tiles are not rendered, only fully
    /// visible tiles count.
    /// </summary>
    /// <param name="renderInfo">Information about the rendered picture</param>
    /// <param name="outputRect">Target picture</param>
    /// <param name="renderCutOffTiles">True, if cutoff tiles are rendered</param>
    private static bool IsVisibleTile(RenderInfo renderInfo, SKRectI outputRect, bool renderCutOffTiles)
    {
        SKRectI tileRect = renderInfo.Position.ToSKRect(renderInfo.Size);
        long tileArea = (long)tileRect.Width * tileRect.Height;
        if (tileArea <= 0)
            return false;
        SKRectI visible = SKRectI.Intersect(tileRect, outputRect);
        if (visible.IsEmpty)
            return false;
        long visibleArea = (long)visible.Width * visible.Height;
        if (!renderCutOffTiles && visibleArea < tileArea)
            return false;
        return visibleArea >= tileArea * MinVisibleTileShare;
    }
}
