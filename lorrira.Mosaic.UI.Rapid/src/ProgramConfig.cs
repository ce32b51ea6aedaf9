using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using lorrira.Mosaic.Defines;
using lorrira.Utils.Graphics;
using lorrira.Utils.IO;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;
using SkiaSharp;
using Path = System.IO.Path;

#nullable enable
// ReSharper disable ClassNeverInstantiated.Global
// ReSharper disable UnusedMember.Global

namespace lorrira.Mosaic.UI.Rapid;

/// <summary>
/// Managed configuration file
/// </summary>
[ExcludeFromObfucation]
public class ProgramConfig
{
    #region Private attributes

    private const string LogSubSystem = "ProgramConfig";
    private const int CurrentSettingsVersion = 1;

    /// <summary>
    /// Blend percentages are picked at random from this array. Its order carries no meaning.
    /// </summary>
    private DoubleArray blendValues = new(5, 20, 35, 50);
    private MosaicConfigChaos chaosMosaic = new();
    private bool checkForUpdates = true;
    private MosaicConfigClassic classicMosaic = new();
    private MosaicConfigCollage collageMosaic = new();
    private ColorEffects colorEffect;
    private SKRectI cropRect = new();
    private bool cropInputBitmap = true;
    private MosaicConfigDetail detailMosaic = new();
    private string guid = string.Empty;
    private string inputPath = string.Empty;
    private string outputPath = string.Empty;
    private MosaicConfigParquet parquetMosaic = new();
    private bool mirrorHorizontal = false;

    /// <summary>
    /// The default print size is a 60 x 90 cm poster at 150 ppi. This ppi feeds
    /// MaxDatabaseResolution.
    /// </summary>
    private PrintSize printSize = new(new SKSizeI(60, 90), PrintSize.Unit.Centimeter, "Poster", 150f);
    private PrintSizes printSizes = new();
    private bool progressLogExpanded;
    private float rotateAngle;
    private int settingsVersion;
    private bool smartCrop = true;
    private DateTime? lastUpdateCheck;
    private string tmpDatabasePath = string.Empty;
    private string tmpInputPath = string.Empty;
    private string desktopCountry = string.Empty;
    private string lastProjectFolder = string.Empty;
    private bool ignoreExifData;
    private string searchPath = string.Empty;
    private List<string> searchPaths = [];

    #endregion

    #region Public attributes

    // =========================================================================
    //
    // All public attributes of this class needs to be read/write by serialization,
    // so don't set getter or setter to private, even the setter is unusable
    //
    // =========================================================================

    /// <summary>
    /// Returns or sets the selected percentages for image blending (only used to
    /// select random values from this array)
    /// </summary>
    public DoubleArray BlendValues
    {
        get => blendValues;
        set => blendValues = value;
    }

    /// <summary>
    /// Returns or sets all settings for chaos mosaic creation
    /// </summary>
    public MosaicConfigChaos ChaosMosaic
    {
        get => chaosMosaic;
        set => chaosMosaic = value;
    }

    /// <summary>
    /// If true, the program will search for new versions from time to time and
    /// will notify the user as long as there is a new version.
    /// </summary>
    public bool CheckForUpdates
    {
        get => checkForUpdates;
        set => checkForUpdates = value;
    }

    /// <summary>
    /// Returns or sets all settings for classic mosaic creation
    /// </summary>
    public MosaicConfigClassic ClassicMosaic
    {
        get => classicMosaic;
        set => classicMosaic = value;
    }

    /// <summary>
    /// Returns or sets all settings for collage creation
    /// </summary>
    public MosaicConfigCollage CollageMosaic
    {
        get => collageMosaic;
        set => collageMosaic = value;
    }

    /// <summary>
    /// Returns or sets Input file color effect
    /// </summary>
    public ColorEffects ColorEffect
    {
        get => colorEffect;
        set => colorEffect = value;
    }

    /// <summary>
    /// If true, input bitmap is cropped to printsize proportion
    /// </summary>
    public bool CropInputBitmap
    {
        get => cropInputBitmap;
        set => cropInputBitmap = value;
    }

    /// <summary>
    /// Region of input image to crop to while respecting aspect ratio (CropInputBitmap)
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public SKRectI CropRect
    {
        get => cropRect;
        set => cropRect = value;
    }

    /// <summary>
    /// Returns or sets all settings for detail images creation
    /// </summary>
    public MosaicConfigDetail DetailMosaic
    {
        get => detailMosaic;
        set => detailMosaic = value;
    }

    /// <summary>
    /// Program assigns a random unique identifier to each installation, which is part of the user agent
    /// </summary>
    public string Guid
    {
        get => guid;
        set => guid = value;
    }

    /// <summary>
    /// Returns or sets the path for the input image
    /// </summary>
    public string InputPath
    {
        get => inputPath;
        set => inputPath = value;
    }

    /// <summary>
    /// Returns the path for the mask file (readonly)
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public string InputPathMask
    {
        get
        {
            // Returns null for an empty input path. Otherwise it adds "_mask" before the
            // extension, for example "img/photo.jpg" becomes "img/photo_mask.jpg".
            return string.IsNullOrEmpty(inputPath)
                ? null
                : Path.Combine(Path.GetDirectoryName(inputPath ?? string.Empty) ?? string.Empty,
                    Path.GetFileNameWithoutExtension(inputPath) + "_mask" + Path.GetExtension(inputPath));
        }
    }

    /// <summary>
    /// Return the desired maximum database resulution in pixels
    /// </summary>
    /// <returns>(sizeinch * (ppi / 2.54)) ^ 2</returns>
    [XmlIgnore]
    [JsonIgnore]
    public int MaxDatabaseResolution => (int)Math.Pow(MaxTileSize / 2.54 * (int)PrintSize.Ppi, 2);

    /// <summary>
    /// Returns the maximum tile size of the current configuration
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public double MaxTileSize
    {
        get
        {
            // Starts at 1 cm, so the result is never below 1, even when no mosaic type is enabled.
            // Only enabled classic, parquet, detail and chaos configurations take part; collage
            // sizes do not.
            var maxTileSize = 1d;
            if (ClassicMosaic.DoCreate && ClassicMosaic.TileSizes.MaxValue > maxTileSize)
            {
                maxTileSize = ClassicMosaic.TileSizes.MaxValue;
            }

            if
            (ParquetMosaic.DoCreate && ParquetMosaic.TileSizes.MaxValue > maxTileSize)
            {
                maxTileSize = ParquetMosaic.TileSizes.MaxValue;
            }

            if
            (DetailMosaic.DoCreate && DetailMosaic.StartSize > maxTileSize)
            {
                // The detail mosaic has a single start size rather than a size array, so that
                // value is used directly.
                maxTileSize = DetailMosaic.StartSize;
            }

            if
            (ChaosMosaic.DoCreate && ChaosMosaic.TileSizes.MaxValue > maxTileSize)
            {
                maxTileSize = ChaosMosaic.TileSizes.MaxValue;
            }

            return maxTileSize;
        }
    }

    /// <summary>
    /// Returns or sets the path and filename to save generated images to
    /// </summary>
    public string OutputPath
    {
        get => outputPath;
        set => outputPath = value;
    }

    /// <summary>
    /// Returns or sets all settings for parquet mosaic creation
    /// </summary>
    public MosaicConfigParquet ParquetMosaic
    {
        get => parquetMosaic;
        set => parquetMosaic = value;
    }

    /// <summary>
    /// Returns or sets the size of the mosaic images
    /// </summary>
    public PrintSize PrintSize
    {
        get => printSize;
        set => printSize = value;
    }

    /// <summary>
    /// Rotation angle of the input bitmap
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public float RotateAngle
    {
        get => rotateAngle;
        set => rotateAngle = value;
    }

    /// <summary>
    /// Mirror input bitmap along vertical axis
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public bool MirrorHorizontal
    {
        get => mirrorHorizontal;
        set => mirrorHorizontal = value;
    }

    /// <summary>
    /// This member is written to JSON but not to XML, so project files carry no format version.
    /// </summary>
    [XmlIgnore]
    public int SettingsVersion
    {
        get => settingsVersion;
        set => settingsVersion = value;
    }

    /// <summary>
    /// Returns the filename of the settings file
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public static string SettingsFileName => Path.Combine(MosaicDefines.AppDataFolder, "settings.json");

    /// <summary>
    /// If true the log is expanded (shows more messages) in solutions
    /// </summary>
    public bool ProgressLogExpanded
    {
        get => progressLogExpanded;
        set => progressLogExpanded = value;
    }

    /// <summary>
    /// Returns or sets the search path
    /// </summary>
    public string SearchPath
    {
        get => searchPath;
        set => searchPath = value;
    }

    /// <summary>
    /// Returns or sets the search paths list
    /// </summary>
    [XmlArray("SearchPaths")]
    [XmlArrayItem("Path")]
    public List<string> SearchPaths
    {
        get => searchPaths;
        // A null from a deserializer or caller becomes an empty list, so AllSearchPaths can
        // enumerate it without a null check.
        set => searchPaths = value ?? [];
    }

    /// <summary>
    /// Returns the search paths to use, falling back to SearchPath if SearchPaths is empty
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public IReadOnlyList<string> AllSearchPaths
    {
        get
        {
            // Empty entries are dropped. The single SearchPath is used only when the list yields
            // nothing, so settings that set only SearchPath still produce one search path.
            var paths = searchPaths.Where(p => !string.IsNullOrEmpty(p)).ToList();
            if (paths.Count == 0 && !string.IsNullOrEmpty(searchPath))
            {
                paths.Add(searchPath);
            }

            return paths;
        }
    }

    /// <summary>
    /// Returns or sets the filename of the temporary database path
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public string TmpDatabasePath
    {
        get => tmpDatabasePath;
        set => tmpDatabasePath = value;
    }

    /// <summary>
    /// Returns or sets the path for the temporary input image bitmap
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public string TmpInputPath
    {
        get => tmpInputPath;
        set => tmpInputPath = value;
    }

    /// <summary>
    /// Returns the path for the temporary mask file (readonly)
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public string TmpInputPathMask
    {
        get
        {
            // Same naming rule as InputPathMask, applied to the temporary input path; it is null
            // when no temporary input path is set.
            return string.IsNullOrEmpty(tmpInputPath)
                ? null
                : Path.Combine(Path.GetDirectoryName(tmpInputPath ?? string.Empty) ?? string.Empty,
                    Path.GetFileNameWithoutExtension(tmpInputPath) + "_mask" + Path.GetExtension(tmpInputPath));
        }
    }

    /// <summary>
    /// Useragent of the workstation to send to the cloud
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public string UserAgent =>
        "Rapid-Mosaic/V" + MosaicDefines.GetActualAssemblyVersion() + "/" + LocalizationService.Instance.ActiveLanguage +
        "/" + guid + "/" + Environment.OSVersion + (UserAgentSuffix?.Invoke() ?? string.Empty);

    /// <summary>
    /// Delegate supplying additional UserAgent suffix content
    /// </summary>
    [XmlIgnore]
    [JsonIgnore]
    public static Func<string>? UserAgentSuffix { get; set; }

    /// <summary>
    /// Country code of the desktop location
    /// </summary>
    public string DesktopCountry
    {
        get => desktopCountry;
        // Null is stored as an empty string, so the ordinal comparison in Equals and the
        // serialized output never see null.
        set => desktopCountry = value ?? string.Empty;
    }

    /// <summary>
    /// Returns or sets the date and time of the last check for updates
    /// </summary>
    public DateTime? LastUpdateCheck
    {
        get => lastUpdateCheck;
        set => lastUpdateCheck = value;
    }

    /// <summary>
    /// Returns or sets the folder of the last saved or loaded project
    /// </summary>
    public string LastProjectFolder
    {
        get => lastProjectFolder;
        // Null is normalized to an empty string for the same reason as DesktopCountry.
        set => lastProjectFolder = value ?? string.Empty;
    }

    /// <summary>
    /// If true program will load as if all EXIF rotation is set to 1 making the displayed image
    /// always look like how it is seen by the camera
    /// </summary>
    public bool IgnoreExifData
    {
        get => ignoreExifData;
        set => ignoreExifData = value;
    }

    /// <summary>
    /// If true image will crop smartly around main subject
    /// </summary>
    public bool SmartCrop
    {
        get => smartCrop;
        set => smartCrop = value;
    }

    #endregion

    #region Classes

    public class MosaicConfig
    {
        #region Private attributes

        private bool doCreate = true;

        #endregion

        #region Public attributes

        /// <summary>
        /// If true, program will create mosaic for this configuration
        /// </summary>
        [XmlAttribute]
        public bool DoCreate
        {
            get => doCreate;
            set => doCreate = value;
        }

        #endregion

        #region Public methods

        public override bool Equals(object? obj)
        {
            var config = obj as MosaicConfig;
            if (config != null)
            {
                if (!doCreate.Equals(config.doCreate))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Constant for the same reason as ProgramConfig: Equals depends on the mutable
            // DoCreate, and the derived classes return this value too.
            return 0;
        }

        #endregion
    }

    public class MosaicConfigChaos : MosaicConfig
    {
        #region Private attributes

        private bool addFrame = true;
        private bool addShadow = true;
        private SKColor backgroundColor = SKColors.White;
        private SKColor frameColor = SKColors.White;
        private double frameWidthMm = .5;
        private bool renderCutOffTiles;
        private bool setBackgroundColor = true;
        private double shadowWidthMm = 2;
        private int tileAngleVariation = 15;
        private MinMaxDArray tileSizes = new MinMaxDArray(new MinMaxD(2, 3), new MinMaxD(3, 4), new MinMaxD(4, 5));

        #endregion

        #region Public attributes

        /// <summary>
        /// If true, some tiles are given a frame
        /// </summary>
        public bool AddFrame
        {
            get => addFrame;
            set => addFrame = value;
        }

        /// <summary>
        /// If true, some tiles are given a shadow
        /// </summary>
        public bool AddShadow
        {
            get => addShadow;
            set => addShadow = value;
        }

        /// <summary>
        /// If <see cref="SetBackgroundColor"/> is true, all empty places within the
        /// final image will be colored in this color
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public SKColor BackgroundColor
        {
            get => backgroundColor;
            set => backgroundColor = value;
        }

        /// <summary>
        /// XmlSerializer cannot write SKColor and System.Text.Json reads it back as transparent
        /// black, so this wrapper shares the backing field with BackgroundColor and carries it in
        /// both formats; the XML element keeps the name "BackgroundColor".
        /// </summary>
        [XmlElement("BackgroundColor")] public XmlColor BackgroundColorXml
        {
            get => backgroundColor;
            set => backgroundColor = value;
        }

        /// <summary>
        /// Color of the frame in hex notation
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public SKColor FrameColor
        {
            get => frameColor;
            set => frameColor = value;
        }

        /// <summary>
        /// XML and JSON surrogate for FrameColor that shares the same backing field.
        /// </summary>
        [XmlElement("FrameColor")] public XmlColor FrameColorXml
        {
            get => frameColor;
            set => frameColor = value;
        }

        /// <summary>
        /// Width of the frame in millimeters. For example 1.3 mm
        /// </summary>
        public double FrameWidthMm
        {
            get => frameWidthMm;
            set => frameWidthMm = value;
        }

        /// <summary>
        /// If true tiles at the outside of the mosaic can be cut off
        /// </summary>
        public bool RenderCutOffTiles
        {
            get => renderCutOffTiles;
            set => renderCutOffTiles = value;
        }

        /// <summary>
        /// If true, all empty places within the final image will be colored in
        /// <see cref="BackgroundColor"/>
        /// </summary>
        public bool SetBackgroundColor
        {
            get => setBackgroundColor;
            set => setBackgroundColor = value;
        }

        /// <summary>
        /// Width of the shadow in millimeters. For example 1.3 mm
        /// </summary>
        public double ShadowWidthMm
        {
            get => shadowWidthMm;
            set => shadowWidthMm = value;
        }

        /// <summary>
        /// Value between -<see cref="TileAngleVariation"/> and
        /// +<see cref="TileAngleVariation"/> degrees is added to the tilt angle of each
        /// tile, so the tiles are a bit tilted and the mosaic looks more organic
        /// </summary>
        public int TileAngleVariation
        {
            get => tileAngleVariation;
            set => tileAngleVariation = value;
        }

        /// <summary>
        /// Returns or sets the width of the mosaic tiles in centimeters
        /// </summary>
        public MinMaxDArray TileSizes
        {
            get => tileSizes;
            set => tileSizes = value;
        }

        #endregion

        #region Public methods

        public override bool Equals(object? obj)
        {
            var config = obj as MosaicConfigChaos;
            if (config != null)
            {
                // Each level checks its own fields after the base class check; an object of a
                // different type fails the cast and returns false.
                if (!base.Equals(config))
                {
                    return false;
                }

                if (!addFrame.Equals(config.addFrame))
                {
                    return false;
                }

                if (!addShadow.Equals(config.addShadow))
                {
                    return false;
                }

                if (!frameColor.Equals(config.frameColor))
                {
                    return false;
                }

                if (!frameWidthMm.Equals(config.frameWidthMm))
                {
                    return false;
                }

                if (!shadowWidthMm.Equals(config.shadowWidthMm))
                {
                    return false;
                }

                if (!tileAngleVariation.Equals(config.tileAngleVariation))
                {
                    return false;
                }

                if (!tileSizes.Equals(config.tileSizes))
                {
                    return false;
                }

                if (!setBackgroundColor.Equals(config.setBackgroundColor))
                {
                    return false;
                }

                if (!backgroundColor.Equals(config.backgroundColor))
                {
                    return false;
                }

                if (!renderCutOffTiles.Equals(config.renderCutOffTiles))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion
    }

    public class MosaicConfigClassic : MosaicConfig
    {
        #region Private attributes

        private DoubleArray tileSizes = new DoubleArray(1, 2, 3, 4);

        #endregion

        #region Public attributes

        /// <summary>
        /// Returns or sets the width of the mosaic tiles in centimeters
        /// </summary>
        public DoubleArray TileSizes
        {
            get => tileSizes;
            set => tileSizes = value;
        }

        #endregion

        #region Public methods

        public override bool Equals(object? obj)
        {
            var config = obj as MosaicConfigClassic;
            if (config != null)
            {
                if (!base.Equals(config))
                {
                    return false;
                }

                if (!tileSizes.Equals(config.tileSizes))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion
    }

    public class MosaicConfigCollage : MosaicConfigChaos
    {
        #region Private attributes

        private bool landscape = true;

        #endregion

        #region Construction

        public MosaicConfigCollage()
        {
            // The base constructor runs first and sets the chaos defaults. Collages are then
            // turned off by default and given larger tile sizes, five ranges from 3 to 8 cm.
            DoCreate = false;
            TileSizes = new MinMaxDArray(new MinMaxD(3, 4), new MinMaxD(4, 5), new MinMaxD(5, 6), new MinMaxD(6, 7),
                new MinMaxD(7, 8));
        }

        #endregion

        #region Public attributes

        /// <summary>
        /// If true, collage is landscape, otherwise portrait
        /// </summary>
        public bool Landscape
        {
            get => landscape;
            set => landscape = value;
        }

        #endregion

        #region Public methods

        public override bool Equals(object? obj)
        {
            var config = obj as MosaicConfigCollage;
            if (config != null)
            {
                if (!base.Equals(config))
                {
                    return false;
                }

                if (!landscape.Equals(config.landscape))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion
    }

    public class MosaicConfigDetail : MosaicConfig
    {
        #region Private attributes

        private int maxRefiningSteps = 3;
        private DoubleArray noises = new DoubleArray(50, 100, 150, 200);
        private double startSize = 6;

        #endregion

        #region Public attributes

        /// <summary>
        /// Returns or sets the maximum refining steps on detail images
        /// </summary>
        public int MaxRefiningSteps
        {
            get => maxRefiningSteps;
            set => maxRefiningSteps = value;
        }

        /// <summary>
        /// Returns of sets the percentages of noise to apply to refining steps on detail images
        /// </summary>
        public DoubleArray Noises
        {
            get => noises;
            set => noises = value;
        }

        /// <summary>
        /// Returns or sets the start size in centimeters for the refining process
        /// </summary>
        public double StartSize
        {
            get => startSize;
            set => startSize = value;
        }

        #endregion

        #region Public methods

        public override bool Equals(object? obj)
        {
            var config = obj as MosaicConfigDetail;
            if (config != null)
            {
                if (!base.Equals(config))
                {
                    return false;
                }

                if (!maxRefiningSteps.Equals(config.maxRefiningSteps))
                {
                    return false;
                }

                if (!noises.Equals(config.noises))
                {
                    return false;
                }

                if (!startSize.Equals(config.startSize))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion
    }

    public class MosaicConfigParquet : MosaicConfig
    {
        #region Private attributes

        private DoubleArray tileSizes = new DoubleArray(1, 2, 3, 4);

        #endregion

        #region Public attributes

        /// <summary>
        /// Returns or sets the width of the mosaic tiles in centimeters for parquet mosaics
        /// </summary>
        public DoubleArray TileSizes
        {
            get => tileSizes;
            set => tileSizes = value;
        }

        #endregion

        #region Public methods

        public override bool Equals(object? obj)
        {
            var config = obj as MosaicConfigParquet;
            if (config != null)
            {
                if (!base.Equals(config))
                {
                    return false;
                }

                if (!tileSizes.Equals(config.tileSizes))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion
    }

    #endregion

    #region Construction

    /// <summary>
    /// Constructor
    /// </summary>
    public ProgramConfig()
    { }

    #endregion

    #region Public methods

    /// <summary>
    /// Load program config from disk, or create one
    /// </summary>
    /// <returns></returns>
    public static ProgramConfig Load()
    {
        // Read the settings
        ProgramConfig? config = null;
        try
        {
            // With no file present, config stays null and defaults are built below; a first start
            // is not treated as an error.
            if (File.Exists(SettingsFileName))
            {
                config = JsonSerializer.Deserialize<ProgramConfig>(File.ReadAllText(SettingsFileName));
            }
        }
        catch (Exception ex)
        {
            // A file that exists but cannot be parsed is backed up before defaults are used, so
            // the next Save does not silently destroy the only copy.
            Logger.Log(ex, LogType.Error, LogSubSystem, "Error reading settings, starting with defaults");
            SettingsFileName.BackupFile();
        }

        if (config == null)
        {
            config = new ProgramConfig();
        }

        // Initialize empty lists
        if (config.printSizes == null || config.printSizes.Count <= 0)
        {
            // Refills the print size list when it comes back null or empty, so later code can rely
            // on at least the default entries.
            config.printSizes = PrintSizes.GetDefaultList();
        }

        if (string.IsNullOrEmpty(config.guid))
        {
            // A new installation identifier is created only once. It is saved right away so the
            // same value is reused on later starts and in the UserAgent.
            config.guid = System.Guid.NewGuid().ToString();
            config.Save();
        }

        // The first Load overload always returns an instance: missing, unreadable or
        // null-deserialized files all end up as defaults.
        return config;
    }

    /// <summary>
    /// Copies the configuration to <paramref name="config"/>
    /// </summary>
    /// <param name="config"></param>
    public void CopyTo(ProgramConfig config)
    {
        // Mosaic configs are classes, so these assignments make both instances share the same
        // objects; a later change made through either instance is seen by both.
        config.blendValues = blendValues;
        config.chaosMosaic = chaosMosaic;
        config.collageMosaic = collageMosaic;
        config.classicMosaic = classicMosaic;
        config.detailMosaic = detailMosaic;
        config.parquetMosaic = parquetMosaic;
        config.checkForUpdates = checkForUpdates;
        config.smartCrop = smartCrop;
        config.desktopCountry = desktopCountry;
    }

    public override bool Equals(object? obj)
    {
        var config = obj as ProgramConfig;
        if (config != null)
        {
            // Only the members that CopyTo transfers are compared, so two configs differing only
            // in paths, print size or GUID still count as equal.
            if (!blendValues.Equals(config.blendValues))
            {
                return false;
            }

            if (!chaosMosaic.Equals(config.chaosMosaic))
            {
                return false;
            }

            if (!collageMosaic.Equals(config.collageMosaic))
            {
                return false;
            }

            if (!classicMosaic.Equals(config.classicMosaic))
            {
                return false;
            }

            if (!detailMosaic.Equals(config.detailMosaic))
            {
                return false;
            }

            if (!parquetMosaic.Equals(config.parquetMosaic))
            {
                return false;
            }

            if (!checkForUpdates.Equals(config.checkForUpdates))
            {
                return false;
            }

            if (!smartCrop.Equals(config.smartCrop))
            {
                return false;
            }

            if (!string.Equals(desktopCountry, config.desktopCountry, StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        return false;
    }

    public override int GetHashCode()
    {
        // A constant hash keeps GetHashCode consistent with an Equals that compares mutable
        // fields, at the cost of every instance landing in the same hash bucket.
        return 0;
    }

    /// <summary>
    /// Saves the current program configuration
    /// </summary>
    public void Save()
    {
        try
        {
            // The version is stamped before serializing so the file always records the format it
            // was written in. Because SettingsVersion is XmlIgnore, projects imported through
            // Load(string) keep it at 0.
            settingsVersion = CurrentSettingsVersion;
            // The file is written to a side file first and then moved over the real one, so a
            // crash or a full disk mid-write leaves the previous settings.json intact rather than
            // a truncated one.
            string tempPath = SettingsFileName + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(this, JsonOptions));
            // overwrite: true is required because the settings file normally exists already;
            // without it the move throws after the first save.
            File.Move(tempPath, SettingsFileName, overwrite: true);
        }
        catch (Exception ex)
        {
            // Save failures are only logged and never thrown, so callers such as Load keep running
            // with the settings held in memory.
            Logger.Log(ex, LogType.Error, LogSubSystem, "Error saving ProgramConfig");
        }
    }

    /// <summary>
    /// Loads configuration from an XML file
    /// </summary>
    /// <param name="fileName">File name to restore from</param>
    /// <returns></returns>
    public static ProgramConfig Load(string fileName)
    {
        // Unlike the JSON Load, this overload does not catch anything and applies no defaults, so
        // a missing or malformed project file throws to the caller. Members marked XmlIgnore keep
        // their constructor values.
        using var reader = new StreamReader(fileName);
        var serializer = new XmlSerializer(typeof(ProgramConfig));
        return (ProgramConfig)serializer.Deserialize(reader);
    }

    /// <summary>
    /// Save current configuration to <see cref="fileName" />
    /// </summary>
    /// <param name="fileName"></param>
    public void Save(string fileName)
    {
        // Overwrites fileName if it already exists. Members marked XmlIgnore, such as the crop,
        // rotation, temp paths and settings version, are not written to the project.
        using TextWriter writer = new StreamWriter(fileName);
        var serializer = new XmlSerializer(typeof(ProgramConfig));
        serializer.Serialize(writer, this);
    }

    #endregion

    #region Static fields

    /// <summary>
    /// One shared options instance is used for all saves; the JSON is written indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    #endregion
}
