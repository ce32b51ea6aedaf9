using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using lorrira.Mosaic.Database;
using lorrira.Mosaic.SmartCrop;
using lorrira.Mosaic.UI.AvaloniaApp.Projects;
using lorrira.Mosaic.UI.AvaloniaApp.Backend;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils;
using lorrira.Utils.Graphics;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;
using Logger = lorrira.Utils.Logging.Logger;

namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels
{
    /// <summary>
    /// Configures input image, source material, output product (mosaic or collage) and color effect, then starts the calculation.
    /// </summary>
    public class CreateViewModel : TabPage, ITabPageCreate, ITabPageWelcome, INamedObject
    {
        public const float CustomSizePpi = 150f;

        /// <summary>
        /// Description of the user defined custom print size.
        /// </summary>
        public const string CustomSizeDescription = "Custom";

        /// <summary>
        /// Smallest accepted custom print size side in cm.
        /// </summary>
        public const decimal CustomSizeMinCm = 10m;

        /// <summary>
        /// Largest accepted custom print size side in cm.
        /// </summary>
        public const decimal CustomSizeMaxCm = 300m;

        /// <summary>
        /// Smallest accepted custom print size side in inches.
        /// </summary>
        public const decimal CustomSizeMinInch = 4m;

        /// <summary>
        /// Largest accepted custom print size side in inches.
        /// </summary>
        public const decimal CustomSizeMaxInch = 120m;

        private static readonly string[] FormatGroups = { "normal", "wide", "extrawide" };

        private const int PreviewMaxSide = 1600;

        private SKBitmap? sourceBitmap;                // Original image without rotation and mirroring
        private readonly object sourceBitmapLock = new object();
        private volatile int workingBitmapRequest;
        private SKBitmap? workingBitmap;               // Displayed/calculated image with rotation and mirroring applied

        private SKBitmap? previewBase;                 // Scaled cache of the working bitmap, reused while switching the color effect
        private int previewEffectRequest;

        private PreviewImageHelper? previewHelper;

        /// <summary>
        /// User offset of the visible crop from the centered-on-focus position, in full image pixels.
        /// </summary>
        private SKPointI cropOffset;

        /// <summary>
        /// Focus region of the working bitmap, detected with the same algorithm as the classic preview.
        /// </summary>
        private FocusRegion? motifFocus;

        private int motifFocusRequest;

        /// <summary>
        /// Smart crop setting the current crop offset was calculated with, null if never calculated.
        /// </summary>
        private bool? appliedSmartCrop;

        private bool suppressFormatUpdates;

        private string? inputImagePath;
        private string? outputPath;
        private string? autoOutputPath;                // Auto generated project file path, refreshed when the target changes

        private FormatOrientation formatOrientation = FormatOrientation.Portrait;
        private PrintSizeOption? selectedPrintSizeOption;
        private PrintSize? selectedPrintSize;
        private bool isCustomFormat;
        private bool isCustomFormatExpanded;
        private decimal? customWidth;
        private decimal? customHeight;

        public ObservableCollection<SourceFolderItem> SourceFolders { get; } = new ObservableCollection<SourceFolderItem>();

        public ObservableCollection<PrintSize> PrintSizes { get; } = new ObservableCollection<PrintSize>();

        public ObservableCollection<PrintSizeOption> PrintSizeOptions { get; } = new ObservableCollection<PrintSizeOption>();

        /// <summary>
        /// Unit of the online print formats, "cm" or "inch".
        /// </summary>
        private string unit = "cm";

        /// <summary>
        /// Material titles of the selected print size, shown under the selection.
        /// </summary>
        public ObservableCollection<string> SelectedMaterials { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Print format metadata from server, keyed by the bound print size.
        /// </summary>
        private readonly Dictionary<PrintSize, PrintFormatDto> formatInfo = new Dictionary<PrintSize, PrintFormatDto>();

        private bool printFormatsRequested;

        private bool isCollageMode;

        private bool cropInputBitmap = true;

        private bool isMosaicMode = true;

        private string? imageInfo;

        /// <summary>
        /// Zoom factor of the visible crop area relative to the maximum crop, 1 is maximum crop.
        /// </summary>
        private double cropScale = 1.0;

        private ColorEffects colorEffect;

        private bool isPreviewBusy;

        private Bitmap? previewImage;
        private Size imageSize;
        private Rect cropRegion;
        private bool mirrorHorizontal;
        private double rotateAngle;

        public override string ObjectName => "Rapid.Pages.Create";

        /// <summary>
        /// Host window, set by the view creating this page, used as parent of native dialogs.
        /// </summary>
        public Window? HostWindow { get; set; }

        /// <summary>
        /// Localization provider of this page.
        /// </summary>
        public LocalizationProvider Loc { get; } = new LocalizationProvider("Rapid.Pages.Create");

        public CreateViewModel()
        {
            ApplyPrintFormats(DesktopApi.LoadCachedPrintFormats()?.Data ?? BuiltInPrintFormats.ForRegion(null));
            DesktopApi.CountryChanged += (_, _) => RefreshPrintFormatsAsync();

            SourceFolders.CollectionChanged += OnSourceFoldersChanged;
            PageActivate += (_, _) => LoadConfiguration();
            LocalizationService.Instance.ActiveLanguageChanged += (_, _) => OnLanguageChanged();
            DesktopApi.HasPrintProductsChanged += (_, _) => OnPropertyChanged(nameof(HasPrintProducts));
        }

        #region Bindings

        /// <summary>
        /// Selected input image, null if none or not existing.
        /// </summary>
        public string? InputImagePath
        {
            get => inputImagePath;
            set
            {
                if(SetProperty(ref inputImagePath, value))
                {
                    LoadInputBitmap();
                    OnPropertyChanged(nameof(InputFileName));
                    RefreshOutputPath();
                }
            }
        }

        /// <summary>
        /// File name of the selected input image for display.
        /// </summary>
        public string InputFileName => !string.IsNullOrEmpty(InputImagePath)
            ? Path.GetFileName(InputImagePath) : this.Loc["labelNoMotif"];

        /// <summary>
        /// Dimensions and orientation of the working image, empty if no image is selected.
        /// </summary>
        public string InputImageInfo
        {
            get
            {
                if(workingBitmap == null)
                    return !string.IsNullOrEmpty(InputImagePath) ? string.Empty : this.Loc["labelNoMotifHint"];

                int width = workingBitmap.Width;
                int height = workingBitmap.Height;
                string orientation = width > height ? this.Loc["radioLandscape"]
                    : width < height ? this.Loc["radioPortrait"] : this.Loc["formatSquare"];
                return string.Format(this.Culture, this.Loc["labelImageInfo"], width, height, orientation);
            }
        }

        public bool IsInputValid => workingBitmap != null;

        /// <summary>
        /// Caption of the input image selection button.
        /// </summary>
        public string ChooseInputText => IsInputValid ? this.Loc["btnChange"] : this.Loc["btnChoose"];

        /// <summary>
        /// True if at least one source folder is configured.
        /// </summary>
        public bool HasSourceFolders => SourceFolders.Count > 0;

        /// <summary>
        /// Total number of images in all usable source folders.
        /// </summary>
        public int TotalImageCount => SourceFolders.Sum(f => f.ImageCount ?? 0);

        /// <summary>
        /// True while any source folder is still counted.
        /// </summary>
        private bool IsCounting => SourceFolders.Any(f => f.ImageCount == null);

        /// <summary>
        /// Number of folders and images for display, empty if no folder is configured.
        /// </summary>
        public string SourceSummary
        {
            get
            {
                if(!HasSourceFolders)
                    return string.Empty;

                string folders = this.FormatCount(SourceFolders.Count, "labelFolderCount1", "labelFolderCountN");
                string images = this.IsCounting ? this.Loc["labelCounting"]
                    : this.FormatCount(this.TotalImageCount, "labelImageCount1", "labelImageCountN");
                return folders + " · " + images;
            }
        }

        /// <summary>
        /// While counting, the source counts as valid, the image total is only checked once all
        /// counts are done.
        /// </summary>
        public bool IsSourceValid => HasSourceFolders
            && SourceFolders.All(f => f.Exists)
            && (this.IsCounting || this.TotalImageCount > 0);

        /// <summary>
        /// Quality thresholds of the mosaic with residue minimization in number of images.
        /// </summary>
        public static readonly int[] QualityThresholds = new[] { 100, 300, 800, 1500 };

        /// <summary>
        /// Quality level according to the image count, 0 none, 1 poor, 2 acceptable, 3 good, 4 very good.
        /// </summary>
        public int QualityLevel => QualityThresholds.Count(t => this.TotalImageCount >= t);

        public bool QualitySegment1 => this.QualityLevel >= 1;
        public bool QualitySegment2 => this.QualityLevel >= 2;
        public bool QualitySegment3 => this.QualityLevel >= 3;
        public bool QualitySegment4 => this.QualityLevel >= 4;

        /// <summary>
        /// True if a resulting mosaic quality estimate is available.
        /// </summary>
        public bool ShowQuality => this.HasSourceFolders && !this.IsCounting;

        /// <summary>
        /// Caption with the mosaic quality estimate of the configured source material.
        /// </summary>
        public string QualityTitle => this.TotalImageCount == 0 ? this.Loc["qualityNoneTitle"] : this.Loc[$"quality{this.QualityLevel}Title"];

        /// <summary>
        /// Hint text with the mosaic quality estimate of the configured source material.
        /// </summary>
        public string QualityText => this.TotalImageCount == 0 ? this.Loc["qualityNoneText"]
            : string.Format(this.Culture, this.Loc[$"quality{this.QualityLevel}Text"], QualityThresholds[0]);

        /// <summary>
        /// First configured source folder for legacy use, null if none is configured.
        /// </summary>
        public string? SourceFolder
        {
            get => SourceFolders.FirstOrDefault()?.Path;
            set
            {
                if(!string.IsNullOrEmpty(value))
                    SetSourceFolders(new[] { value });
                else
                    SetSourceFolders(Array.Empty<string>());
            }
        }

        /// <summary>
        /// Replaces the configured source folders with the given paths.
        /// </summary>
        public void SetSourceFolders(IEnumerable<string> paths)
        {
            // Empty paths are dropped and duplicates compared case insensitive.
            var distinct = paths.Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // An unchanged list returns early, avoiding clearing and recounting all folders.
            if(distinct.SequenceEqual(SourceFolders.Select(f => f.Path), StringComparer.OrdinalIgnoreCase))
                return;

            SourceFolders.Clear();

            foreach(string path in distinct)
                this.AddSourceFolder(path);
        }

        private void AddSourceFolder(string path)
        {
            if(SourceFolders.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)))
                return;

            var item = new SourceFolderItem(path, f => SourceFolders.Remove(f));
            item.PropertyChanged += this.OnSourceFolderItemChanged;
            SourceFolders.Add(item);
            this.CountImagesAsync(item);
        }

        private async void CountImagesAsync(SourceFolderItem item)
        {
            item.CountText = this.Loc["labelCounting"];

            int count = 0;
            try
            {
                // Missing folders count zero, failures in the search also leave the count at zero.
                count = await Task.Run(() => item.Exists
                    ? MosaicDatabase.FindBitmaps(item.Path, SearchOption.AllDirectories, true, null, null).Length : 0);
            }
            catch(Exception)
            {
            }

            item.ImageCount = count;
            item.CountText = this.FormatCount(count, "labelImageCount1", "labelImageCountN");
        }

        private void OnSourceFoldersChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if(e.OldItems != null)
                foreach(SourceFolderItem item in e.OldItems)
                    item.PropertyChanged -= this.OnSourceFolderItemChanged;

            OnPropertyChanged(nameof(HasSourceFolders));
            this.RaiseSourceChanged();
        }

        private void OnSourceFolderItemChanged(object? sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(SourceFolderItem.ImageCount))
                this.RaiseSourceChanged();
        }

        private void RaiseSourceChanged()
        {
            OnPropertyChanged(nameof(this.TotalImageCount));
            OnPropertyChanged(nameof(this.SourceSummary));
            OnPropertyChanged(nameof(this.IsSourceValid));
            OnPropertyChanged(nameof(this.QualityLevel));
            OnPropertyChanged(nameof(this.QualitySegment1));
            OnPropertyChanged(nameof(this.QualitySegment2));
            OnPropertyChanged(nameof(this.QualitySegment3));
            OnPropertyChanged(nameof(this.QualitySegment4));
            OnPropertyChanged(nameof(this.ShowQuality));
            OnPropertyChanged(nameof(this.QualityTitle));
            OnPropertyChanged(nameof(this.QualityText));
            OnPropertyChanged(nameof(this.CanStart));
        }

        public string? OutputPath
        {
            get => outputPath;
            set => SetProperty(ref outputPath, value);
        }

        /// <summary>
        /// True if the user picked an own output path, an automatic one is kept in sync otherwise.
        /// </summary>
        private bool IsOutputPathChosen => !string.IsNullOrEmpty(OutputPath) && OutputPath != autoOutputPath;

        /// <summary>
        /// Updates the automatic project file output path, a user chosen one is kept.
        /// </summary>
        private void RefreshOutputPath()
        {
            if(this.IsOutputPathChosen)
                return;

            autoOutputPath = ProjectFiles.NewProjectPath(this.InputImagePath, this.IsCollageMode, DateTime.Now);
            this.OutputPath = autoOutputPath;
        }

        public FormatOrientation FormatOrientation
        {
            get => this.formatOrientation;
            set
            {
                if(this.formatOrientation == value)
                    return;

                this.SetFormatOrientation(value);

                if(this.IsCustomFormat)
                {
                    // A missing side falls back to the minimum of the current unit, so switching
                    // orientation always has two values to order.
                    decimal w = this.customWidth ?? CustomSizeMin;
                    decimal h = this.customHeight ?? CustomSizeMin;
                    var shorter = Math.Min(w, h);
                    var longer = Math.Max(w, h);
                    (decimal width, decimal height) oriented = value switch
                    {
                        FormatOrientation.Landscape => (longer, shorter == longer ? Math.Round(longer * 3m / 4m) : shorter),
                        FormatOrientation.Square => (w, w),
                        _ => (shorter == longer ? Math.Round(longer * 3m / 4m) : shorter, longer)
                    };
                    this.customWidth = oriented.width;
                    this.customHeight = oriented.height;
                    this.OnPropertyChanged(nameof(this.CustomWidth));
                    this.OnPropertyChanged(nameof(this.CustomHeight));
                    this.SelectCustomFormat();
                    return;
                }

                // Options rebuilt with labels of the chosen orientation, same print size kept if listed
                PrintSize? keep = this.SelectedPrintSize;
                this.RebuildPrintSizeOptions();
                // Keeps the same print size if the rebuilt list still contains it, otherwise the
                // first real size, never a header or separator.
                this.SelectedPrintSizeOption = this.PrintSizeOptions.FirstOrDefault(o => o.PrintSize != null && o.PrintSize == keep)
                    ?? this.PrintSizeOptions.FirstOrDefault(o => o.PrintSize != null);
            }
        }

        public bool IsPortraitFormat
        {
            get => this.formatOrientation == FormatOrientation.Portrait;
            set { if(value) this.FormatOrientation = FormatOrientation.Portrait; }
        }

        public bool IsLandscapeFormat
        {
            get => this.formatOrientation == FormatOrientation.Landscape;
            set { if(value) this.FormatOrientation = FormatOrientation.Landscape; }
        }

        public bool IsSquareFormat
        {
            get => this.formatOrientation == FormatOrientation.Square;
            set { if(value) this.FormatOrientation = FormatOrientation.Square; }
        }

        private void SetFormatOrientation(FormatOrientation value)
        {
            this.formatOrientation = value;
            OnPropertyChanged(nameof(this.FormatOrientation));
            OnPropertyChanged(nameof(this.IsPortraitFormat));
            OnPropertyChanged(nameof(this.IsLandscapeFormat));
            OnPropertyChanged(nameof(this.IsSquareFormat));
        }

        /// <summary>
        /// Selected item of the print size combo box, provides headers and the custom option.
        /// </summary>
        public PrintSizeOption? SelectedPrintSizeOption
        {
            get => this.selectedPrintSizeOption;
            set
            {
                // Headers and separators cannot be selected; the binding is refreshed afterwards
                // on the UI thread so the combo box returns to the previous item.
                if(value != null && !value.IsSelectable)
                {
                    Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(this.SelectedPrintSizeOption)));
                    return;
                }

                // Silent assignments from rebuilds only store the option, the print size is then
                // applied by the caller.
                if(!SetProperty(ref this.selectedPrintSizeOption, value) || this.suppressFormatUpdates || value == null)
                    return;

                if(value.IsCustom)
                {
                    this.IsCustomFormat = true;
                    this.IsCustomFormatExpanded = true;
                    // Defaults for a first custom selection, kept if the user entered values
                    // before.
                    this.customWidth ??= 30m;
                    this.customHeight ??= 40m;
                    this.ApplyPrintSize(this.BuildCustomPrintSize());
                }
                else
                {
                    this.IsCustomFormat = false;
                    this.ApplyPrintSize(value.PrintSize!);
                }
            }
        }

        /// <summary>
        /// Selected print size, used by ViewModels that support only predefined sizes.
        /// </summary>
        public PrintSize? SelectedPrintSize
        {
            get => this.selectedPrintSize;
            set
            {
                if(value == null || value == this.selectedPrintSize)
                    return;

                this.SelectPrintSize(value, null);
            }
        }

        /// <summary>
        /// True if a user defined print size is selected.
        /// </summary>
        public bool IsCustomFormat
        {
            get => this.isCustomFormat;
            private set => SetProperty(ref this.isCustomFormat, value);
        }

        /// <summary>
        /// True if the custom format input fields are expanded.
        /// </summary>
        public bool IsCustomFormatExpanded
        {
            get => this.isCustomFormatExpanded;
            set => SetProperty(ref this.isCustomFormatExpanded, value);
        }

        public decimal? CustomWidth
        {
            get => this.customWidth;
            set { if(SetProperty(ref this.customWidth, value)) this.OnCustomSizeEdited(); }
        }

        public decimal? CustomHeight
        {
            get => this.customHeight;
            set { if(SetProperty(ref this.customHeight, value)) this.OnCustomSizeEdited(); }
        }

        /// <summary>
        /// True if the custom print size is within the accepted side limits.
        /// </summary>
        public bool IsCustomSizeValid =>
            this.customWidth >= CustomSizeMin && this.customWidth <= CustomSizeMax
            && this.customHeight >= CustomSizeMin && this.customHeight <= CustomSizeMax;

        /// <summary>
        /// True if the user settings use the imperial unit.
        /// </summary>
        public bool IsImperial => this.unit == "inch";

        /// <summary>
        /// Smallest accepted custom print size side in the current unit.
        /// </summary>
        public decimal CustomSizeMin => this.IsImperial ? CustomSizeMinInch : CustomSizeMinCm;

        /// <summary>
        /// Largest accepted custom print size side in the current unit.
        /// </summary>
        public decimal CustomSizeMax => this.IsImperial ? CustomSizeMaxInch : CustomSizeMaxCm;

        /// <summary>
        /// Unit of the custom print size input.
        /// </summary>
        public string UnitText => this.IsImperial ? "in" : "cm";

        /// <summary>
        /// Caption describing the accepted custom print size range.
        /// </summary>
        public string CustomFormatRangeText => string.Format(this.Culture, this.Loc["labelCustomFormatRange"],
            this.CustomSizeMin, this.CustomSizeMax, this.UnitText);

        /// <summary>
        /// True if the selected print size has material information.
        /// </summary>
        public bool HasSelectedMaterials => this.SelectedMaterials.Count > 0;

        public bool IsFormatValid => this.SelectedPrintSize != null && (!this.IsCustomFormat || this.IsCustomSizeValid);

        /// <summary>
        /// Resulting print size in the current user settings unit and orientation, for example "30 × 40 cm".
        /// </summary>
        public string PrintSizeLabel
        {
            get
            {
                if(this.SelectedPrintSize == null)
                    return string.Empty;

                SKSize size = this.OrientedSize(this.SelectedPrintSize);
                return string.Format(this.Culture, "{0:0.##} × {1:0.##} {2}", size.Width, size.Height, this.UnitText);
            }
        }

        private void OnCustomSizeEdited()
        {
            this.OnPropertyChanged(nameof(this.IsCustomSizeValid));

            if(this.suppressFormatUpdates)
                return;

            if(this.IsCustomSizeValid)
            {
                // The orientation follows the entered sides, so the radio buttons reflect a custom
                // size typed as landscape.
                var orientation = this.customWidth > this.customHeight ? FormatOrientation.Landscape : this.customWidth < this.customHeight ? FormatOrientation.Portrait : FormatOrientation.Square;
                if(orientation != this.formatOrientation)
                    this.SetFormatOrientation(orientation);
            }

            this.SelectCustomFormat();
        }

        private void SelectCustomFormat()
        {
            this.RebuildPrintSizeOptions();
            this.IsCustomFormat = true;
            this.SetOptionSilently(this.PrintSizeOptions.FirstOrDefault(o => o.IsCustom));

            // An invalid custom size is not applied, the previous print size stays and only the
            // validity flags are refreshed.
            if(this.IsCustomSizeValid)
                this.ApplyPrintSize(this.BuildCustomPrintSize());
            else
            {
                this.OnPropertyChanged(nameof(this.IsFormatValid));
                this.OnPropertyChanged(nameof(this.CanStart));
            }
        }

        private PrintSize BuildCustomPrintSize()
        {
            // Clamped to the limits of the current unit, so a size built from an out of range
            // value never exceeds them.
            float width = (float)Math.Clamp(this.customWidth ?? this.CustomSizeMin, this.CustomSizeMin, this.CustomSizeMax);
            float height = (float)Math.Clamp(this.customHeight ?? this.CustomSizeMin, this.CustomSizeMin, this.CustomSizeMax);
            return new PrintSize(new SKSize(width, height), this.IsImperial ? PrintSize.Unit.Inch : PrintSize.Unit.Centimeter, CustomSizeDescription, CustomSizePpi);
        }

        /// <summary>
        /// Applies a predefined print size from server data or configuration, a size no longer listed becomes a custom format.
        /// </summary>
        private void SelectPrintSize(PrintSize printSize, FormatOrientation? orientation)
        {
            // Sides within 0.01 are treated as square, absorbing float rounding of converted
            // sizes.
            bool isSquare = Math.Abs(printSize.Width - printSize.Height) < 0.01;

            // List instance if the bound product, equal content otherwise
            PrintSize? listed = this.PrintSizes.FirstOrDefault(p => (object)p == printSize)
                ?? this.PrintSizes.FirstOrDefault(p => p.Equals(printSize));

            // Products no longer listed become custom formats with the same dimensions
            if(listed == null)
            {
                var s = printSize.GetSize(this.IsImperial ? PrintSize.Unit.Inch : PrintSize.Unit.Centimeter);
                // Suppressed so setting both sides does not rebuild options and apply a half
                // updated size in between.
                this.suppressFormatUpdates = true;
                this.CustomWidth = (decimal)Math.Round(s.Width, 1);
                this.CustomHeight = (decimal)Math.Round(s.Height, 1);
                this.suppressFormatUpdates = false;
                this.SetFormatOrientation(s.Width > s.Height ? FormatOrientation.Landscape : s.Width < s.Height ? FormatOrientation.Portrait : FormatOrientation.Square);
                this.SelectCustomFormat();
                return;
            }

            var desired = orientation ?? this.formatOrientation;   // Square products support no orientation, a user interface leftover is ignored
            if(isSquare)
                desired = FormatOrientation.Square;
            else if(desired == FormatOrientation.Square)
                desired = this.ImageOrientation() ?? FormatOrientation.Portrait;

            this.SetFormatOrientation(desired);
            this.IsCustomFormat = false;
            this.RebuildPrintSizeOptions();
            this.SetOptionSilently(this.PrintSizeOptions.FirstOrDefault(o => o.PrintSize == listed));
            this.ApplyPrintSize(listed);
        }

        private void SetOptionSilently(PrintSizeOption? option)
        {
            this.suppressFormatUpdates = true;
            this.SelectedPrintSizeOption = option;
            this.suppressFormatUpdates = false;
        }

        private void ApplyPrintSize(PrintSize printSize)
        {
            this.selectedPrintSize = printSize;
            this.UpdateSelectedMaterials();

            if(!this.IsCustomFormat && printSize != null)
            {
                SKSize size = this.OrientedSize(printSize);
                // Custom fields mirror a listed size so switching to custom starts from the
                // current dimensions.
                this.customWidth = (decimal)Math.Round(size.Width, 1);
                this.customHeight = (decimal)Math.Round(size.Height, 1);
                this.OnPropertyChanged(nameof(this.CustomWidth));
                this.OnPropertyChanged(nameof(this.CustomHeight));
                this.OnPropertyChanged(nameof(this.IsCustomSizeValid));
            }

            // Dropped because the helper holds the old print size and crop, UpdateCrop creates a
            // new one.
            this.previewHelper = null;
            this.ResetCropOffset();
            this.OnPropertyChanged(nameof(this.SelectedPrintSize));
            this.OnPropertyChanged(nameof(this.IsFormatValid));
            this.OnPropertyChanged(nameof(this.PrintSizeLabel));
            this.OnPropertyChanged(nameof(this.CanStart));
            this.UpdateCrop();
        }

        /// <summary>
        /// Builds the print size combo box items with headers per print format group.
        /// </summary>
        private void RebuildPrintSizeOptions()
        {
            // Clearing the collection makes the combo box set its selection to null, suppression
            // keeps that from changing the format.
            this.suppressFormatUpdates = true;
            try
            {
                this.PrintSizeOptions.Clear();

                var squareWanted = this.formatOrientation == FormatOrientation.Square;
                // Only square sizes are listed in square orientation and only non square ones
                // otherwise.
                var printSizes = this.PrintSizes.Where(ps => (Math.Abs(ps.Width - ps.Height) < 0.01) == squareWanted).ToList();
                var groups = squareWanted ? printSizes.GroupBy(_ => "quadratic") : printSizes.GroupBy(this.GroupOf);

                // Known groups keep the order of FormatGroups, unknown groups come after them.
                foreach(var group in groups.OrderBy(g => Array.IndexOf(FormatGroups, g.Key) is var i && i >= 0 ? i : FormatGroups.Length))
                {
                    if(!squareWanted)
                        this.PrintSizeOptions.Add(PrintSizeOption.Header(this.Loc["formatGroup_" + group.Key]));

                    foreach(PrintSize ps in group)
                        this.PrintSizeOptions.Add(PrintSizeOption.ForSize(this.FormatPrintSizeLabel(ps), ps, this.MaterialsText(ps)));
                }

                this.PrintSizeOptions.Add(PrintSizeOption.Separator());
                this.PrintSizeOptions.Add(PrintSizeOption.Custom(this.Loc["labelCustomFormatItem"]));
            }
            finally
            {
                this.suppressFormatUpdates = false;
            }
        }

        private string GroupOf(PrintSize ps)
            => this.formatInfo.TryGetValue(ps, out PrintFormatDto? info) && !string.IsNullOrEmpty(info.Group)
                ? info.Group : BuiltInPrintFormats.GroupOf(ps.Width, ps.Height);

        private string MaterialsText(PrintSize ps)
        {
            int count = this.formatInfo.TryGetValue(ps, out PrintFormatDto? info) ? info.Materials.Count : 0;
            return count > 0 ? this.FormatCount(count, "labelMaterialCount1", "labelMaterialCountN") : string.Empty;
        }

        private string FormatPrintSizeLabel(PrintSize ps)
        {
            SKSize size = this.OrientedSize(ps);
            string ratio = this.formatInfo.TryGetValue(ps, out PrintFormatDto? info) && !string.IsNullOrEmpty(info.AspectRatio) ? info.AspectRatio : string.Empty;

            // Ratio follows the currently selected orientation
            if(ratio.Length > 0 && this.formatOrientation == FormatOrientation.Landscape
                && ratio.Split(':') is { Length: 2 } sides)
                ratio = sides[1] + ":" + sides[0];

            string label = string.Format(this.Culture, "{0:0.##} × {1:0.##} {2}", size.Width, size.Height, this.UnitText);
            return ratio.Length > 0 ? label + " · " + ratio : label;
        }

        /// <summary>
        /// Print size dimensions in the current user settings unit, swapped for landscape orientation.
        /// </summary>
        private SKSize OrientedSize(PrintSize ps)
        {
            SKSize size = ps.GetSize(this.IsImperial ? PrintSize.Unit.Inch : PrintSize.Unit.Centimeter);  // GetSize converts from its own unit
            // The selected custom size is returned unordered, a conversion back would drift.
            if(this.IsCustomFormat && ps == this.selectedPrintSize)
                return size;  // exact user values, a conversion back would drift

            float shorter = Math.Min(size.Width, size.Height);
            float longer = Math.Max(size.Width, size.Height);
            return this.formatOrientation == FormatOrientation.Landscape ? new SKSize(longer, shorter) : new SKSize(shorter, longer);
        }

        /// <summary>
        /// Updates the print formats from the server or the built-in list for the configured country.
        /// </summary>
        private async void RefreshPrintFormatsAsync()
        {
            // The country is captured before awaiting, so an answer for a country the user already
            // left is dropped.
            string? requestedCountry = this.ProgramConfig?.DesktopCountry ?? string.Empty;
            PrintFormatsResponse? response = await DesktopApi.GetPrintFormatsAsync(this.ProgramConfig);

            // User switched the country while awaiting the answer
            if(requestedCountry != (this.ProgramConfig?.DesktopCountry ?? string.Empty))
                return;

            PrintFormatsData? data = response?.Data;
            if(data == null || data.Formats is not { Count: > 0 })
            {
                // A not configured country falls back to the built-in products, a failed
                // answer for a real country keeps the cached state for the same country
                if(this.ProgramConfig?.DesktopCountry is "cm" or "inch")
                {
                    DesktopApi.SetHasPrintProducts(false);
                    this.ApplyPrintFormats(BuiltInPrintFormats.ForRegion(this.ProgramConfig.DesktopCountry));
                }
                else if(DesktopApi.LoadCachedPrintFormats() is { Data: { } cachedData } cached && cached.RequestedCountry == requestedCountry)
                    DesktopApi.SetHasPrintProducts(cachedData.Shop != null);
                return;
            }

            DesktopApi.SetHasPrintProducts(data.Shop != null);

            // Stored with the requested country so a later failed answer only reuses the cache for
            // the same country.
            response!.RequestedCountry = requestedCountry;
            DesktopApi.SaveCachedPrintFormats(response);
            this.ApplyPrintFormats(data);
        }

        private void ApplyPrintFormats(PrintFormatsData data)
        {
            PrintSize? previous = this.selectedPrintSize;
            bool wasCustom = this.IsCustomFormat;

            // Any unit other than "inch" is treated as cm.
            this.unit = data.Unit == "inch" ? "inch" : "cm";
            this.PrintSizes.Clear();
            this.formatInfo.Clear();

            foreach(PrintFormatDto format in data.Formats)
            {
                var size = new PrintSize(new SKSize((float)format.Width, (float)format.Height),
                    format.Unit == "inch" ? PrintSize.Unit.Inch : PrintSize.Unit.Centimeter,
                    "Mosaic [" + format.AspectRatio + "]", CustomSizePpi);
                this.PrintSizes.Add(size);
                this.formatInfo[size] = format;
            }

            this.OnPropertyChanged(nameof(this.IsImperial));
            this.OnPropertyChanged(nameof(this.CustomSizeMin));
            this.OnPropertyChanged(nameof(this.CustomSizeMax));
            this.OnPropertyChanged(nameof(this.UnitText));
            this.OnPropertyChanged(nameof(this.CustomFormatRangeText));

            // Selection survives the refresh, a former custom size becomes its predefined product again
            if(wasCustom && previous != null)
                this.SelectPrintSize(previous, this.formatOrientation);
            else if(previous != null && this.PrintSizes.FirstOrDefault(p => p.Equals(previous)) is { } same)
                this.SelectPrintSize(same, this.formatOrientation);
            else if(this.PrintSizes.Count > 0 && this.PrintSizes[0] is { } first)
                this.SelectPrintSize(first, this.ImageOrientation() ?? this.formatOrientation);
            else
                this.RebuildPrintSizeOptions();
        }

        private void UpdateSelectedMaterials()
        {
            this.SelectedMaterials.Clear();

            if(!this.IsCustomFormat && this.selectedPrintSize != null
                && this.formatInfo.TryGetValue(this.selectedPrintSize, out PrintFormatDto? info))
                foreach(MaterialDto material in info.Materials)
                    this.SelectedMaterials.Add(material.Title);

            this.OnPropertyChanged(nameof(this.HasSelectedMaterials));
        }

        public bool CropInputBitmap
        {
            get => this.cropInputBitmap;
            set { if(SetProperty(ref this.cropInputBitmap, value)) OnPropertyChanged(nameof(this.ShowCropHint)); }
        }

        /// <summary>
        /// True if a mosaic is the output, false if a collage.
        /// </summary>
        public bool IsMosaicMode
        {
            get => this.isMosaicMode;
            set { if(SetProperty(ref this.isMosaicMode, value)) this.OnModeChanged(); }
        }

        public bool IsCollageMode
        {
            get => this.isCollageMode;
            set { if(SetProperty(ref this.isCollageMode, value)) this.OnModeChanged(); }
        }

        public bool IsLandscape => this.formatOrientation == FormatOrientation.Landscape;

        /// <summary>
        /// Step number of the format section, depending on whether the output section is shown.
        /// </summary>
        public int StepNumberFormat => this.IsCollageMode ? 1 : 2;

        /// <summary>
        /// Step number of the tile section, depending on whether the output section is shown.
        /// </summary>
        public int StepNumberTiles => this.IsCollageMode ? 2 : 3;

        /// <summary>
        /// Step number of the effect section, depending on whether the output section is shown.
        /// </summary>
        public int StepNumberEffect => this.IsCollageMode ? 3 : 4;

        public bool ShowCropPreview => this.IsMosaicMode && this.PreviewImage != null;

        public bool ShowEmptyPreview => this.IsMosaicMode && this.PreviewImage == null;

        public bool ShowCropHint => this.ShowCropPreview && this.CropInputBitmap;

        private void OnModeChanged()
        {
            this.RefreshOutputPath();
            OnPropertyChanged(nameof(this.StepNumberFormat));
            OnPropertyChanged(nameof(this.StepNumberTiles));
            OnPropertyChanged(nameof(this.StepNumberEffect));
            OnPropertyChanged(nameof(this.ShowCropPreview));
            OnPropertyChanged(nameof(this.ShowEmptyPreview));
            OnPropertyChanged(nameof(this.ShowCropHint));
            OnPropertyChanged(nameof(this.CanStart));
        }

        public bool CanStart => (this.IsCollageMode || this.IsInputValid) && this.IsFormatValid && this.IsSourceValid;

        #region Color effect preview

        public ColorEffects ColorEffect
        {
            get => this.colorEffect;
            set
            {
                if(SetProperty(ref this.colorEffect, value))
                {
                    OnPropertyChanged(nameof(this.IsNoEffect));
                    OnPropertyChanged(nameof(this.IsBlackWhite));
                    OnPropertyChanged(nameof(this.IsSepia));
                    this.ApplyEffectToPreviewAsync();
                }
            }
        }

        public bool IsNoEffect
        {
            get => this.colorEffect == ColorEffects.None;
            set { if(value) this.ColorEffect = ColorEffects.None; }
        }

        public bool IsBlackWhite
        {
            get => this.colorEffect == ColorEffects.BlackWhite;
            set { if(value) this.ColorEffect = ColorEffects.BlackWhite; }
        }

        public bool IsSepia
        {
            get => this.colorEffect == ColorEffects.Sepia;
            set { if(value) this.ColorEffect = ColorEffects.Sepia; }
        }

        /// <summary>
        /// True while the preview image is calculated.
        /// </summary>
        public bool IsPreviewBusy
        {
            get => this.isPreviewBusy;
            private set => SetProperty(ref this.isPreviewBusy, value);
        }

        #endregion

        #region Image preview and crop

        /// <summary>
        /// Preview image of the working image with effect, null if no valid input image is selected.
        /// </summary>
        public Bitmap? PreviewImage
        {
            get => this.previewImage;
            private set { if(SetProperty(ref this.previewImage, value)) { OnPropertyChanged(nameof(this.ShowCropPreview)); OnPropertyChanged(nameof(this.ShowEmptyPreview)); OnPropertyChanged(nameof(this.ShowCropHint)); } }
        }

        /// <summary>
        /// Full size of the working image, {0,0} if no valid input image is selected.
        /// </summary>
        public Size ImageSize
        {
            get => this.imageSize;
            private set => SetProperty(ref this.imageSize, value);
        }

        /// <summary>
        /// Visible crop area in full image pixels.
        /// </summary>
        public Rect CropRegion
        {
            get => this.cropRegion;
            private set => SetProperty(ref this.cropRegion, value);
        }

        /// <summary>
        /// Zoom factor of the visible crop area relative to the maximum crop, 1 is maximum crop.
        /// </summary>
        public double CropScale
        {
            get => this.cropScale;
            set
            {
                // Limited to 0.25 to 1.0: the visible crop can shrink to a quarter of the maximum
                // crop but never exceed it.
                value = Math.Clamp(value, 0.25, 1.0);
                if(SetProperty(ref this.cropScale, value))
                    this.UpdateCrop();
            }
        }

        /// <summary>
        /// User offset of the visible crop from the centered-on-focus position, in full image pixels, clamped to the image bounds on drag.
        /// </summary>
        public SKPointI CropOffset => this.cropOffset;

        /// <summary>
        /// Moves the visible crop to the given offset, clamped to the image bounds.
        /// </summary>
        public void SetCropOffset(int x, int y)
        {
            // Unchanged offsets return early so a drag event without movement does not switch off
            // focus following.
            if(this.cropOffset.X == x && this.cropOffset.Y == y)
                return;

            this.cropOffset = new SKPointI(x, y);
            // A drag detaches the crop from the detected focus until ResetCropOffset, otherwise a
            // late focus result would jump the crop away from the user position.
            this.cropFollowsFocus = false;
            this.UpdateCrop();
        }

        public ICommand ResetCropScaleCommand => new RelayCommand(() =>
        {
            this.ResetCropOffset();
            this.CropScale = 1.0;
            this.UpdateCrop();
        });

        public bool MirrorHorizontal
        {
            get => this.mirrorHorizontal;
            private set => SetProperty(ref this.mirrorHorizontal, value);
        }
        public ICommand MirrorCommand => new RelayCommand(this.ToggleMirror);

        public double RotateAngle
        {
            get => this.rotateAngle;
            set
            {
                // Normalizes to 0 up to below 360; the C# remainder keeps the sign, so -90 becomes
                // -90 and is shifted to 270.
                value = value % 360.0;
                if(value < 0)
                    value += 360.0;
                
                SetProperty(ref this.rotateAngle, value);
            }
        }

        #endregion

        #endregion

        #region Commands

        public ICommand BrowseInputImageCommand => new RelayCommand(async () => await this.OpenInputImageAsync());

        public ICommand AddSourceFolderCommand => new RelayCommand(async () => await this.OpenSourceFolderAsync());

        public ICommand BrowseOutputPathCommand => new RelayCommand(async () => await this.OpenOutputFileAsync());

        public ICommand StartMosaicCommand => new RelayCommand(this.StartMosaic);

        public ICommand RotateLeftCommand => new RelayCommand(() => RotateBy(-90));

        public ICommand RotateRightCommand => new RelayCommand(() => RotateBy(+90));

        #endregion

        #region Price links

        /// <summary>
        /// True if print products can be ordered for the configured country.
        /// </summary>
        public bool HasPrintProducts => DesktopApi.HasPrintProducts;

        public ICommand OpenPrintSizeLinkCommand => new RelayCommand(() =>
            DesktopApi.OpenLink("pricing", this.ProgramConfig));

        #endregion

        #region Configuration

        /// <summary>
        /// Takes over form fields from global program configuration.
        /// </summary>
        public void LoadConfiguration()
        {
            ProgramConfig? cfg = this.ProgramConfig;
            if(cfg == null)
                return;

            if(!this.printFormatsRequested)
            {
                this.printFormatsRequested = true;
                this.RefreshPrintFormatsAsync();
            }

            this.InputImagePath = cfg.InputPath;
            this.RefreshOutputPath();
            this.SetSourceFolders(cfg.AllSearchPaths);
            this.CropInputBitmap = true;
            this.ColorEffect = cfg.ColorEffect;

            // Only redetected when the smart crop option changed since the last detection, not on
            // every activation.
            if(this.appliedSmartCrop.HasValue && this.appliedSmartCrop != cfg.SmartCrop)
            {
                this.DetectMotifFocus();
                this.UpdateCrop();
            }

            // Collage is set before mosaic, so both flags are updated from the same configuration
            // value.
            this.IsCollageMode = cfg.CollageMosaic.DoCreate;
            this.IsMosaicMode = !cfg.CollageMosaic.DoCreate;

            // Custom sizes are accepted by their description even though they are not in the list.
            if(cfg.PrintSize != null && cfg.PrintSize.IsValid() &&
                // User defined sizes are accepted besides the listed products
                (cfg.PrintSize.Description == CustomSizeDescription
                    || this.PrintSizes.Any(p => p.Equals(cfg.PrintSize))))
            {
                if(this.SelectedPrintSize == null || !cfg.PrintSize.Equals(this.SelectedPrintSize))
                    this.SelectPrintSize(cfg.PrintSize,
                        this.IsCollageMode ? (cfg.CollageMosaic.Landscape ? FormatOrientation.Landscape : FormatOrientation.Portrait) : this.ImageOrientation());
            }
            else if(this.SelectedPrintSize == null && this.PrintSizes.Count > 0 && this.PrintSizes[0] is { } first)
                this.SelectPrintSize(first, this.ImageOrientation());
        }

        /// <summary>
        /// Stores or resets global program configuration from form fields.
        /// </summary>
        public override void SetConfiguration()
        {
            ProgramConfig? cfg = this.ProgramConfig;
            if(cfg == null)
                return;

            if(this.SelectedPrintSize != null)
                cfg.PrintSize = this.SelectedPrintSize;

            cfg.CollageMosaic.DoCreate = this.IsCollageMode;
            cfg.CollageMosaic.Landscape = this.IsLandscape;
            cfg.InputPath = this.InputImagePath ?? String.Empty;
            cfg.OutputPath = this.OutputPath ?? String.Empty;
            cfg.SearchPaths = this.SourceFolders.Select(f => f.Path).ToList();
#pragma warning disable CS0618 // Switching over to the source folder list
            // The single folder field is still filled with the first folder for readers of the
            // older setting.
            cfg.SearchPath = cfg.SearchPaths.FirstOrDefault() ?? String.Empty;
#pragma warning restore CS0618
            cfg.CropInputBitmap = this.CropInputBitmap;
            cfg.ColorEffect = this.ColorEffect;
            cfg.RotateAngle = (float)this.RotateAngle;
            cfg.MirrorHorizontal = this.MirrorHorizontal;
            if(this.previewHelper is not null)
                cfg.CropRect = this.previewHelper.CropRect;
        }

        #endregion

        #region Image handling

        #region Dialogs

        /// <summary>
        /// Dialog for choosing an input image, directory of the current selection or the pictures directory first.
        /// </summary>
        private async Task OpenInputImageAsync()
        {
            var host = this.HostWindow;
            if(host == null)
                return;

            IStorageProvider storage = host.StorageProvider;
            IStorageFolder? preferredStartFolder = await ResolveStartFolderAsync(storage,
                DirectoryOf(this.InputImagePath), DirectoryOf(this.ProgramConfig?.InputPath), Environment.SpecialFolder.MyPictures);

            IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = this.Loc["dlgOpenInputBitmapTitle"],
                AllowMultiple = false,
                SuggestedStartLocation = preferredStartFolder,
                FileTypeFilter = new[] { new FilePickerFileType(this.Loc["dlgImageFilesType"]) { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp" } } }
            });

            if(files.Count > 0)
            {
                string? selected = files[0].TryGetLocalPath();
                if(!string.IsNullOrEmpty(selected))
                    this.InputImagePath = selected;
            }
        }

        private async Task OpenSourceFolderAsync()
        {
            var host = this.HostWindow;
            if(host == null)
                return;

            IStorageProvider storage = host.StorageProvider;
            IStorageFolder? preferredStartFolder = await ResolveStartFolderAsync(storage,
                DirectoryIfExists(this.SourceFolders.LastOrDefault()?.Path), DirectoryIfExists(this.ProgramConfig?.AllSearchPaths.FirstOrDefault()), Environment.SpecialFolder.MyPictures);

            IReadOnlyList<IStorageFolder> folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = this.Loc["dlgChooseSourceFolderTitle"],
                SuggestedStartLocation = preferredStartFolder,
                AllowMultiple = true
            });

            foreach(IStorageFolder folder in folders)
            {
                string? selected = folder.TryGetLocalPath();
                if(!string.IsNullOrEmpty(selected))
                    this.AddSourceFolder(selected);
            }
        }

        private async Task OpenOutputFileAsync()
        {
            var host = this.HostWindow;
            if(host == null)
                return;

            IStorageProvider storage = host.StorageProvider;
            IStorageFolder? preferredStartFolder = await ResolveStartFolderAsync(storage,
                this.IsOutputPathChosen ? DirectoryOf(this.OutputPath) : null, ProjectFiles.StartFolder(this.ProgramConfig), Environment.SpecialFolder.MyDocuments);

            string suggestedName = Path.GetFileName(this.OutputPath ?? ProjectFiles.NewProjectPath(this.InputImagePath, this.IsCollageMode, DateTime.Now));

            IStorageFile? file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = this.Loc["dlgSaveOutputFileTitle"],
                SuggestedFileName = suggestedName,
                DefaultExtension = "rap",
                SuggestedStartLocation = preferredStartFolder,
                FileTypeChoices = new[] { new FilePickerFileType(this.Loc["dlgRapidMosaicFileType"]) { Patterns = new[] { "*.rap" } } }
            });

            if(file != null)
            {
                string? selected = file.TryGetLocalPath();
                if(!string.IsNullOrEmpty(selected))
                {
                    this.OutputPath = selected;
                    ProjectFiles.RememberFolder(this.ProgramConfig, selected);
                }
            }
        }

        /// <summary>
        /// Resolves a preferred dialog start folder from the given directory paths with fallback to the given special folder.
        /// </summary>
        private async Task<IStorageFolder?> ResolveStartFolderAsync(IStorageProvider storage, string? primary, string? secondary, Environment.SpecialFolder fallback)
        {
            // The candidates are tried in order, a path that cannot be resolved is skipped.
            foreach(string? candidate in new[] { primary, secondary })
            {
                if(string.IsNullOrEmpty(candidate))
                    continue;

                try
                {
                    IStorageFolder? folder = await storage.TryGetFolderFromPathAsync(candidate);
                    if(folder != null)
                        return folder;
                }
                catch
                {
                    // Path can no longer be resolved
                }
            }

            try
            {
                string dir = Environment.GetFolderPath(fallback);
                return !string.IsNullOrEmpty(dir) ? await storage.TryGetFolderFromPathAsync(dir) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Directory containing the given file path, null if the file path is invalid or the directory no longer exists.
        /// </summary>
        private static string? DirectoryOf(string? filePath)
        {
            if(string.IsNullOrEmpty(filePath))
                return null;

            try
            {
                string? dir = Path.GetDirectoryName(filePath);
                return !string.IsNullOrEmpty(dir) && Directory.Exists(dir) ? dir : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the given path only if the directory still exists.
        /// </summary>
        private static string? DirectoryIfExists(string? path)
            => !string.IsNullOrEmpty(path) && Directory.Exists(path) ? path : null;

        #endregion

        #region Calculation start

        private void StartMosaic()
        {
            if(this.TabManager == null)
                return;

            // Unchosen output targets get their own project file at every start
            if(!this.IsOutputPathChosen)
            {
                // Cleared so RefreshOutputPath treats the output as unchosen and creates a new
                // time stamped path.
                this.OutputPath = null;
                this.RefreshOutputPath();

                try
                {
                    ProjectFiles.EnsureFolder();
                }
                catch(Exception e)
                {
                    Logger.Log(e, LogType.Exclog, this.ObjectName, "Projektordner konnte nicht angelegt werden");
                }
            }

            if(this.TabManager.ValidateStartCalculation(this.InputImagePath, this.IsCollageMode, this.SourceFolders.Select(f => f.Path).ToList(), this.OutputPath))
            {
                this.SetConfiguration();
                // The used path counts as automatic again, so the next start gets a new project
                // file.
                this.autoOutputPath = this.OutputPath;
                this.TabManager.StartCalculation();
            }
        }

        #endregion

        #region Input image processing

        private void LoadInputBitmap()
        {
            this.RotateAngle = 0;
            this.MirrorHorizontal = false;
            this.ResetCropOffset();
            this.motifFocus = null;
            this.ReloadSourceBitmap();
            this.RebuildWorkingBitmap();

            // Auto orient the format to the orientation of the input image, except for square formats
            if(this.IsMosaicMode && !this.IsCustomFormat && this.SelectedPrintSize != null && this.formatOrientation != FormatOrientation.Square
                && this.ImageOrientation() is { } imageOrientation)
                this.FormatOrientation = imageOrientation;
        }

        /// <summary>
        /// Reloads the original image from the input path, null if no file is selected or it cannot be opened.
        /// </summary>
        private void ReloadSourceBitmap()
        {
            // Incremented before the old source is disposed so any pending worker rebuild drops
            // its result instead of showing an image of the previous file.
            this.workingBitmapRequest++;

            lock(this.sourceBitmapLock)
            {
                // Dispose happens under the lock because a worker may be copying this bitmap at
                // the same moment.
                this.sourceBitmap?.Dispose();
                this.sourceBitmap = null;
            }

            if(string.IsNullOrEmpty(this.InputImagePath) || !File.Exists(this.InputImagePath))
                return;

            try
            {
                bool ignoreExif = this.ProgramConfig?.IgnoreExifData ?? false;
                this.sourceBitmap = BitmapExtension.Open(this.InputImagePath, ignoreExif);
            }
            catch(Exception)
            {
                this.sourceBitmap = null;
            }
        }

        /// <summary>
        /// Rebuilds the working bitmap on the UI thread, used when a new image is loaded.
        /// </summary>
        private void RebuildWorkingBitmap()
        {
            // Also invalidates a pending asynchronous rebuild so it cannot overwrite the bitmap of
            // a newly loaded image.
            this.workingBitmapRequest++;
            this.SetWorkingBitmap(this.sourceBitmap != null ? CreateWorkingBitmap(this.sourceBitmap, this.RotateAngle, this.MirrorHorizontal) : null);
        }

        /// <summary>
        /// Rebuilds the working bitmap on a worker thread, large images would otherwise block the UI on every turn.
        /// </summary>
        private void RebuildWorkingBitmapAsync()
        {
            // Each rebuild takes a new request number, so a result finished after a later rotate,
            // mirror or image change is recognized as stale and disposed instead of shown.
            int request = ++this.workingBitmapRequest;
            double angle = this.RotateAngle;
            bool mirror = this.MirrorHorizontal;
            this.IsPreviewBusy = true;

            Task.Run(() =>
            {
                // The lock keeps ReloadSourceBitmap from disposing the source while it is copied
                // here; a request already outdated skips the copy entirely.
                lock(this.sourceBitmapLock)
                    return request == this.workingBitmapRequest && this.sourceBitmap != null ? CreateWorkingBitmap(this.sourceBitmap, angle, mirror) : null;
            }).ContinueWith(task =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // Runs on the UI thread, where workingBitmapRequest is only changed, so this
                    // comparison cannot race with a new request.
                    if(request != this.workingBitmapRequest)
                    {
                        // Result is only read when the task did not fault, because reading Result
                        // of a faulted task throws.
                        if(!task.IsFaulted)
                            task.Result?.Dispose();
                        return;
                    }

                    this.IsPreviewBusy = false;
                    this.SetWorkingBitmap(task.IsFaulted ? null : task.Result);
                });
            });
        }

        /// <summary>
        /// Rotated and mirrored copy of the source bitmap, null on error.
        /// </summary>
        private static SKBitmap? CreateWorkingBitmap(SKBitmap source, double angle, bool mirror)
        {
            try
            {
                SKBitmap bitmap = angle != 0.0 ? source.Rotate((float)angle) : source.Copy();

                if(mirror)
                {
                    SKBitmap mirrored = bitmap.MirrorHorizontal();
                    bitmap.Dispose();
                    bitmap = mirrored;
                }

                return bitmap;
            }
            catch(Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The old bitmap is disposed only after dependents were notified and the preview cache
        /// rebuilt from the new one, so no consumer still reads a disposed bitmap.
        /// </summary>
        private void SetWorkingBitmap(SKBitmap? bitmap)
        {
            SKBitmap? old = this.workingBitmap;
            this.workingBitmap = bitmap;
            this.OnWorkingBitmapChanged();
            old?.Dispose();
        }

        private void RotateBy(double angle)
        {
            if(this.workingBitmap == null)
                return;

            // With mirroring active, the visible turn direction is reversed, so the angle is
            // applied negated to keep left and right buttons matching what the user sees.
            this.RotateAngle += this.MirrorHorizontal ? -angle : angle;
            // A quarter turn swaps the sides of the image, so the format turns along and the crop
            // keeps its orientation on the image.
            if(this.formatOrientation != FormatOrientation.Square)
                this.FormatOrientation = this.formatOrientation == FormatOrientation.Portrait ? FormatOrientation.Landscape : FormatOrientation.Portrait;
            this.ResetCropOffset();
            this.motifFocus = null;
            this.RebuildWorkingBitmapAsync();
        }

        private void ToggleMirror()
        {
            if(this.workingBitmap == null)
                return;

            this.MirrorHorizontal = !this.MirrorHorizontal;
            // The horizontal offset is negated because mirroring flips the image around its
            // center, which keeps the same image content inside the crop.
            this.cropOffset = new SKPointI(-this.cropOffset.X, this.cropOffset.Y);
            // The focus is mirrored instead of redetected, avoiding a new detection run for a pure
            // flip.
            this.motifFocus = this.motifFocus?.MirrorHorizontal();
            this.RebuildWorkingBitmapAsync();
        }

        private void OnWorkingBitmapChanged()
        {
            this.previewHelper = null;

            this.ImageSize = this.workingBitmap != null
                ? new Size(this.workingBitmap.Width, this.workingBitmap.Height)
                : default;
            this.previewBase = this.workingBitmap != null ? ScaleForPreview(this.workingBitmap) : null;
            // Invalidates a running effect calculation based on the previous preview base.
            this.previewEffectRequest++;
            this.IsPreviewBusy = false;
            this.PreviewImage = this.previewBase != null ? CreatePreviewBitmap(this.previewBase, this.ColorEffect) : null;

            this.OnPropertyChanged(nameof(this.IsInputValid));
            this.OnPropertyChanged(nameof(this.InputImageInfo));
            this.OnPropertyChanged(nameof(this.ChooseInputText));
            this.OnPropertyChanged(nameof(this.CanStart));
            this.DetectMotifFocus();
            this.UpdateCrop();
        }

        /// <summary>
        /// True if the preview crop is centered on the detected focus region, the old default behavior.
        /// </summary>
        private bool SmartCropEnabled => this.ProgramConfig?.SmartCrop ?? true;

        /// <summary>
        /// True while the crop stays centered on the detected focus region, a user drag switches this off until the next image or format change.
        /// </summary>
        private bool cropFollowsFocus = true;

        /// <summary>
        /// Back to the centered-on-focus position, old default behavior of image or format changes.
        /// </summary>
        private void ResetCropOffset()
        {
            this.cropOffset = default;
            this.cropFollowsFocus = true;
        }

        /// <summary>
        /// Detects the focus region of the working bitmap on a scaled-down copy with the same algorithm as the classic preview.
        /// </summary>
        private void DetectMotifFocus()
        {
            // The request number discards focus results of a bitmap that was replaced while
            // detection ran on the worker thread.
            int request = ++this.motifFocusRequest;
            // Remembers the setting used, so LoadConfiguration can detect a changed smart crop
            // option and redetect.
            this.appliedSmartCrop = this.SmartCropEnabled;

            if(this.workingBitmap == null || !this.SmartCropEnabled)
            {
                this.motifFocus = null;
                return;
            }

            SKBitmap analysis;
            try
            {
                // Detection runs on a copy fitted to 500 pixels on its longer side, which bounds
                // the worker cost for large images.
                analysis = this.workingBitmap.Resize(500, BitmapExtension.SideType.FitMax);
            }
            catch(Exception)
            {
                return;
            }

            Task.Run(() =>
            {
                // The worker owns the scaled copy and disposes it after detection, whether
                // detection succeeds or throws.
                using(analysis)
                    return FocusDetector.Detect(analysis);
            }).ContinueWith(task => Dispatcher.UIThread.Post(() =>
            {
                if(request != this.motifFocusRequest || task.IsFaulted)
                    return;

                this.motifFocus = task.Result;
                // A dragged crop keeps its position, only a crop still following the focus moves
                // to the new result.
                if(this.cropFollowsFocus)
                    this.UpdateCrop();
            }));
        }

        /// <summary>
        /// Crop offset relative to the crop centered in the working image for detected focus region, relative to working image center.
        /// </summary>
        private SKPointI FocusCropOffset()
        {
            if(this.motifFocus == null || !this.SmartCropEnabled || this.workingBitmap == null || this.previewHelper == null)
                return default;

            SKPointI adjusted = default;
            // Calculated with a zero offset to get the size of the centered crop, which the smart
            // crop rules need as target ratio.
            SKRectI crop = this.previewHelper.CalculateCrop(default, ref adjusted);
            if(crop.Width <= 0 || crop.Height <= 0)
                return default;

            int imageWidth = this.workingBitmap.Width;
            int imageHeight = this.workingBitmap.Height;

            (double cx, double cy) = SmartCropRules.ComputeRelCenter((double)imageWidth / imageHeight,
                (double)crop.Width / crop.Height, this.motifFocus, 1.0 / this.cropScale);

            // Converts the relative center to a pixel offset from the image center, for example cx
            // 0.6 on a 2000 pixel wide image gives 200.
            return new SKPointI((int)Math.Round((cx - 0.5) * imageWidth), (int)Math.Round((cy - 0.5) * imageHeight));
        }

        /// <summary>
        /// Orientation of the working image, null for square or missing working images.
        /// </summary>
        private FormatOrientation? ImageOrientation()
        {
            if(this.workingBitmap is not { } image || image.Width == image.Height)
                return null;

            return image.Width > image.Height ? FormatOrientation.Landscape : FormatOrientation.Portrait;
        }

        private void UpdateCrop()
        {
            this.OnPropertyChanged(nameof(this.IsLandscape));

            if(this.workingBitmap == null || this.SelectedPrintSize == null)
            {
                this.CropRegion = default;
                return;
            }

            try
            {
                // The helper is reused until the print size or working bitmap changes, both of
                // which set it to null.
                this.previewHelper ??= new PreviewImageHelper(this.workingBitmap, this.SelectedPrintSize);
                this.previewHelper.PrintSize = this.SelectedPrintSize;
                this.previewHelper.CropScale = this.cropScale;
                this.previewHelper.FlipCropOrientation = this.NeedsFlippedCrop();

                // Offset recalculated from the detected focus for format and image changes, the user offset for crop drags
                if(this.cropFollowsFocus)
                    this.cropOffset = this.FocusCropOffset();

                SKPointI adjusted = default;
                SKRectI crop = this.previewHelper.CalculateCrop(this.cropOffset, ref adjusted);
                // The helper returns the offset clamped to the image bounds, storing it back keeps
                // later drags starting from the reachable position.
                this.cropOffset = adjusted;
                this.CropRegion = new Rect(crop.Left, crop.Top, crop.Width, crop.Height);
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// True if panoramic images require cropping towards another orientation than the format orientation.
        /// </summary>
        private bool NeedsFlippedCrop()
        {
            if(this.workingBitmap == null || this.SelectedPrintSize == null || this.formatOrientation == FormatOrientation.Square)
                return false;

            double imageRatio = (double)this.workingBitmap.Width / this.workingBitmap.Height;
            double sizeRatio = this.SelectedPrintSize.AspectRatio;

            // A format ratio pointing the other way than the image is inverted, so the comparison
            // below uses the ratio oriented like the image.
            if(imageRatio < 1 && sizeRatio > 1 || imageRatio > 1 && sizeRatio < 1)
                sizeRatio = 1.0 / sizeRatio;

            bool imagePanorama = sizeRatio > 1;
            bool wantedPanorama = this.IsCustomFormat
                ? this.SelectedPrintSize.Width > this.SelectedPrintSize.Height
                : this.formatOrientation == FormatOrientation.Landscape;
            // A flipped crop is needed when the oriented ratio and the wanted orientation
            // disagree.
            return imagePanorama != wantedPanorama;
        }

        /// <summary>
        /// Recalculates the preview image with current color effect on a worker thread.
        /// </summary>
        private void ApplyEffectToPreviewAsync()
        {
            SKBitmap? source = this.previewBase;
            if(source == null)
                return;

            // Only the result of the latest effect request is shown, switching effects quickly
            // discards earlier results.
            int request = ++this.previewEffectRequest;
            ColorEffects effect = this.ColorEffect;
            this.IsPreviewBusy = true;

            Task.Run(() => CreatePreviewBitmap(source, effect)).ContinueWith(task =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if(request != this.previewEffectRequest)
                        return;

                    this.IsPreviewBusy = false;
                    if(!task.IsFaulted)
                        this.PreviewImage = task.Result;
                });
            });
        }

        /// <summary>
        /// Images up to 1600 pixels on the longer side are copied unchanged, larger ones are scaled
        /// down to it, so effect switching works on a bounded size.
        /// </summary>
        private static SKBitmap ScaleForPreview(SKBitmap source)
            => Math.Max(source.Width, source.Height) <= PreviewMaxSide
                ? source.Copy()
                : source.Resize(PreviewMaxSide, BitmapExtension.SideType.FitMax);

        private static Bitmap? CreatePreviewBitmap(SKBitmap source, ColorEffects effect)
        {
            try
            {
                SKBitmap bitmap = source.ApplyColorEffect(effect);
                using SKImage image = SKImage.FromBitmap(bitmap);
                using SKData data = image.Encode(SKEncodedImageFormat.Png, 90);
                // The effect may return the source itself, which still belongs to the preview
                // cache and must not be disposed here.
                if(!ReferenceEquals(bitmap, source))
                    bitmap.Dispose();

                using MemoryStream stream = new MemoryStream();
                data.SaveTo(stream);
                // The stream is rewound because SaveTo leaves it at the end, and the bitmap would
                // otherwise read no data.
                stream.Position = 0;
                return new Bitmap(stream);
            }
            catch(Exception)
            {
                return null;
            }
        }

        #endregion

        #endregion

        #region Localization

        /// <summary>
        /// Localization culture of the current user locale setting.
        /// </summary>
        private CultureInfo Culture
        {
            get
            {
                string language = LocalizationService.Instance.ActiveLanguage;
                try
                {
                    // Maps the language code "gr" to the culture name "el", unknown names fall
                    // back to the invariant culture.
                    return CultureInfo.GetCultureInfo(language == "gr" ? "el" : language);
                }
                catch(CultureNotFoundException)
                {
                    return CultureInfo.InvariantCulture;
                }
            }
        }

        /// <summary>
        /// Localized count with culture specific number formatting.
        /// </summary>
        private string FormatCount(int count, string keyOne, string keyMany)
            => string.Format(this.Culture, this.Loc[count == 1 ? keyOne : keyMany], count.ToString("N0", this.Culture));

        private void OnLanguageChanged()
        {
            foreach(SourceFolderItem item in SourceFolders.Where(f => f.ImageCount != null))
                item.CountText = this.FormatCount(item.ImageCount!.Value, "labelImageCount1", "labelImageCountN");

            // Option objects are rebuilt, the selected print size is kept
            PrintSizeOption? selected = this.SelectedPrintSizeOption;
            this.RebuildPrintSizeOptions();
            // Options are new objects after the rebuild, so the selection is looked up again by
            // print size or by the custom flag.
            this.SetOptionSilently(selected?.IsCustom == true
                ? this.PrintSizeOptions.FirstOrDefault(o => o.IsCustom)
                : this.PrintSizeOptions.FirstOrDefault(o => o.PrintSize != null && o.PrintSize == selected?.PrintSize));

            this.OnPropertyChanged(nameof(this.InputFileName));
            this.OnPropertyChanged(nameof(this.InputImageInfo));
            this.OnPropertyChanged(nameof(this.ChooseInputText));
            this.OnPropertyChanged(nameof(this.PrintSizeLabel));
            this.RaiseSourceChanged();
        }

        #endregion
    }
}
