using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SkiaSharp;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.Licensing;
using lorrira.Mosaic.Preprocessor;
using lorrira.Mosaic.UI.AvaloniaApp.Projects;
using lorrira.Mosaic.UI.AvaloniaApp.TabManagement;
using lorrira.Mosaic.UI.AvaloniaApp.Backend;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.DependencyInjection;
using lorrira.Utils.Graphics;
using lorrira.Utils.Logging;
using lorrira.Utils.UI;

namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

/// <summary>
/// Shows a <c>.rap</c> project: its variants, the solution (tile size) and rendering (blend) of the
/// selected variant, zoom, saving as a picture, buying the result and ordering a print.
/// </summary>
public class ViewerViewModel : TabPage, ITabPageView
{
  public override string ObjectName => "Rapid.Pages.Viewer";

  private const double ZoomStep = 1.25, MinZoom = 0.01, MaxZoom = 8;
  /// <summary>Wider pictures are shown scaled down to this width; the zoom still counts their real pixels.</summary>
  private const int MaxPreviewWidth = 8192;

  /// <summary>Fit and Fill follow the viewport size until the user zooms by hand.</summary>
  private enum ZoomMode { Manual, Fit, Fill }

  private readonly LocalizationProvider typeLoc = new LocalizationProvider("Rapid.Pages.Setup");
  private RapidMosaicData? data;
  private string? projectPath;
  private VariantItem? selectedVariant;
  private int solutionIndex, renderingIndex;
  private Bitmap? previewImage;
  private PixelSize imageSize;
  private double zoom = 1;
  private ZoomMode zoomMode = ZoomMode.Fit;
  private Size viewportSize;
  private int previewRequest;
  private bool isBusy;
  private string statusText = string.Empty;
  private bool isSkippedExpanded;
  private IReadOnlyList<SkippedPictureItem> skippedPictures = Array.Empty<SkippedPictureItem>();
  private PurchaseOfferData? offer;

  public ViewerViewModel()
  {
    DesktopApi.HasPrintProductsChanged += (_, _) => OnPropertyChanged(nameof(GenerateDetail));
    LicenseManager.LicenseChanged += (_, _) => OnPurchaseStateChanged();
  }

  /// <summary>Texts of the page; the view binds <c>Strings[key]</c>.</summary>
  public LocalizationProvider Strings { get; } = new LocalizationProvider("Rapid.Pages.Viewer");

  /// <summary>Shows the purchase dialog; true when the result may be saved afterwards.</summary>
  public Func<PurchaseDialogViewModel, Task<bool>>? PurchaseDialogProvider { get; set; }

  /// <summary>Raised when print orders need another country, chosen on the settings page.</summary>
  public event EventHandler? ChangeCountryRequested;

  /// <summary>Host window, set by the view, parent of the pickers.</summary>
  public Window? HostWindow { get; set; }

  private CultureInfo Culture => UiCulture.Current;

  #region Project

  /// <summary>Lets the user pick a project file; null when cancelled.</summary>
  public async Task<string?> PickProjectFileAsync()
  {
    var host = HostWindow;
    if (host == null)
      return null;
    IStorageProvider storage = host.StorageProvider;
    IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
    {
      Title = Strings["dlgOpenProjectTitle"],
      AllowMultiple = false,
      SuggestedStartLocation = await TryGetFolderAsync(storage, ProjectFiles.StartFolder(ProgramConfig)),
      FileTypeFilter = new[] { new FilePickerFileType(Strings["dlgProjectFileType"]) { Patterns = new[] { "*" + ProjectFiles.Extension } } }
    });
    string? path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
    if (!string.IsNullOrEmpty(path))
      ProjectFiles.RememberFolder(ProgramConfig, path);
    return path;
  }

  /// <summary>
  /// Opens a project and shows its first variant. Throws when the file is no project; the page then
  /// keeps what it showed before.
  /// </summary>
  public void OpenFile(string fileName)
  {
    RapidMosaicData opened = RapidMosaicData.Open(fileName)
      ?? throw new InvalidDataException(string.Format(Culture, Strings["msgNoProject"], fileName));

    data = opened;
    projectPath = fileName;
    offer = null;
    foreach (var variant in Variants)
      variant.Thumbnail = null!;
    Variants.Clear();
    // Types whose calculation was cancelled before any rendering have nothing to show.
    foreach (var type in data.MosaicTypes.Where(t => t.Solutions.Any(s => s.Renderings.Count > 0)))
    {
      bool skipped = type.Solutions.Any(s => s.MosaicInfo.SkippedPictures.Count > 0);
      Variants.Add(new VariantItem(type, typeLoc["tabPage" + type.PreprocessorType])
      {
        HasSkippedPictures = skipped,
        NoticeText = skipped ? Strings["VariantNotice"] : string.Empty
      });
    }
    SelectedVariant = Variants.FirstOrDefault();
    OnPropertyChanged(nameof(PrintSizeText));
    OnPropertyChanged(nameof(GenerateDetail));
    OnPropertyChanged(nameof(HasGenerateDetail));
    _ = LoadThumbnailsAsync(data);
    _ = RefreshOfferAsync();
  }

  /// <summary>Empty-state button: pick a project and open it.</summary>
  public ICommand OpenProjectCommand => new RelayCommand(async () =>
  {
    string? path = await PickProjectFileAsync();
    if (string.IsNullOrEmpty(path))
      return;
    try
    {
      OpenFile(path);
    }
    catch (Exception ex)
    {
      ShowOpenError(path, ex);
    }
  });

  /// <summary>Tells the user that a file could not be opened as a project.</summary>
  public void ShowOpenError(string fileName, Exception error)
  {
    Logger.Log(error, LogType.Error, ObjectName, "Project could not be opened: {0}", fileName);
    DependencyResolver.Instance.Resolve<IMessageBox>()?.Show(
      string.Format(Culture, Strings["msgOpenFailed"], fileName, error.Message),
      Strings["msgOpenFailedTitle"], IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Error);
  }

  private async Task LoadThumbnailsAsync(RapidMosaicData source)
  {
    foreach (var variant in Variants.ToList())
    {
      byte[] bytes = variant.Type.Solutions.First(s => s.Renderings.Count > 0).Renderings[0].BitmapData;
      try
      {
        var thumbnail = await Task.Run(() => Bitmap.DecodeToWidth(new MemoryStream(bytes), VariantItem.ThumbnailWidth));
        // Another project opened meanwhile: its variants get their own thumbnails.
        if (source != data)
        {
          thumbnail.Dispose();
          return;
        }
        variant.Thumbnail = thumbnail;
      }
      catch (Exception ex)
      {
        Logger.Log(ex, LogType.Error, ObjectName, "Thumbnail of {0} not readable.", variant.Type);
      }
    }
  }

  #endregion

  #region Variants and sliders

  public ObservableCollection<VariantItem> Variants { get; } = new ObservableCollection<VariantItem>();

  public VariantItem? SelectedVariant
  {
    get => selectedVariant;
    set
    {
      if (SetProperty(ref selectedVariant, value))
        OnSelectionChanged();
    }
  }

  /// <summary>Name of the shown variant.</summary>
  public string VariantName => SelectedVariant?.Name ?? string.Empty;

  /// <summary>Print size of the project, oriented like the picture.</summary>
  public string PrintSizeText
  {
    get
    {
      var size = data?.PrintSize;
      if (size == null)
        return string.Empty;
      float small = Math.Min(size.Width, size.Height), large = Math.Max(size.Width, size.Height);
      bool landscape = imageSize.Width > imageSize.Height;
      return string.Format(Culture, "{0:0.##} × {1:0.##} {2}", landscape ? large : small, landscape ? small : large, size.UnitAbbreviation);
    }
  }

  private List<MosaicSolution> Solutions => SelectedVariant?.Type.Solutions ?? new List<MosaicSolution>();
  private MosaicSolution? CurrentSolution => Solutions.ElementAtOrDefault(solutionIndex);
  private MosaicRendering? CurrentRendering => CurrentSolution?.Renderings.ElementAtOrDefault(renderingIndex);

  /// <summary>Index of the shown solution of the variant.</summary>
  public double TileSize
  {
    get => solutionIndex;
    set
    {
      int index = (int)Math.Round(value);
      if (index == solutionIndex)
        return;
      solutionIndex = index;
      OnSelectionChanged();
    }
  }

  public double TileSizeMinimum => 0;
  public double TileSizeMaximum => Math.Max(0, Solutions.Count - 1);
  public bool CanChangeTileSize => Solutions.Count > 1;
  /// <summary>The Detail variant varies the noise, the others the tile size.</summary>
  private bool IsTileSizeParam => CurrentSolution?.Param.Name.StartsWith("TileSize", StringComparison.Ordinal) ?? true;
  public string TileSizeLabel => IsTileSizeParam ? Strings["TileSize"] : Strings["Noise"];
  public string TileSizeText => ParamText(CurrentSolution);
  public string TileSizeMinimumText => ParamText(Solutions.FirstOrDefault());
  public string TileSizeMaximumText => ParamText(Solutions.LastOrDefault());

  /// <summary>Index of the shown rendering (blend of the motif) of the solution.</summary>
  public double Reuse
  {
    get => renderingIndex;
    set
    {
      int index = (int)Math.Round(value);
      if (index == renderingIndex)
        return;
      renderingIndex = index;
      OnSelectionChanged();
    }
  }

  public double ReuseMinimum => 0;
  public double ReuseMaximum => Math.Max(0, (CurrentSolution?.Renderings.Count ?? 0) - 1);
  public bool CanChangeReuse => (CurrentSolution?.Renderings.Count ?? 0) > 1;
  public string ReuseText => CurrentRendering == null ? string.Empty : string.Format(Culture, Strings["ReuseValue"], CurrentRendering.BlendValue);

  /// <summary>The stored value, "2.5" or "2,5" as the culture writes it, with the tile-size unit.</summary>
  private string ParamText(MosaicSolution? solution)
  {
    if (solution == null)
      return string.Empty;
    string value = solution.Param.Value ?? string.Empty;
    if (double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
      value = number.ToString("0.##", Culture);
    return solution.Param.Name.StartsWith("TileSize", StringComparison.Ordinal)
      ? string.Format(Culture, Strings["TileSizeValue"], value)
      : value;
  }

  /// <summary>
  /// After a change of variant or slider: keeps both indices inside the variant, then updates the
  /// sliders, the skipped pictures and the picture. Maximum before value, so a slider never clips
  /// the new value to the old range.
  /// </summary>
  private void OnSelectionChanged()
  {
    solutionIndex = Math.Clamp(solutionIndex, 0, Math.Max(0, Solutions.Count - 1));
    renderingIndex = Math.Clamp(renderingIndex, 0, Math.Max(0, (CurrentSolution?.Renderings.Count ?? 0) - 1));
    foreach (var name in new[]
    {
      nameof(TileSizeMaximum), nameof(CanChangeTileSize), nameof(TileSize), nameof(TileSizeLabel),
      nameof(TileSizeText), nameof(TileSizeMinimumText), nameof(TileSizeMaximumText),
      nameof(ReuseMaximum), nameof(CanChangeReuse), nameof(Reuse), nameof(ReuseText),
      nameof(VariantName), nameof(ImageLabelTitle)
    })
      OnPropertyChanged(name);
    UpdateSkippedPictures();
    OnPurchaseStateChanged();
    _ = ShowRenderingAsync();
  }

  #endregion

  #region Skipped pictures

  public IReadOnlyList<SkippedPictureItem> SkippedPictures
  {
    get => skippedPictures;
    private set
    {
      SetProperty(ref skippedPictures, value);
      OnPropertyChanged(nameof(HasSkippedPictures));
      OnPropertyChanged(nameof(SkippedTitle));
    }
  }

  public bool HasSkippedPictures => SkippedPictures.Count > 0;
  public bool IsSkippedExpanded { get => isSkippedExpanded; set => SetProperty(ref isSkippedExpanded, value); }
  public string SkippedTitle => string.Format(Culture, Strings[SkippedPictures.Count == 1 ? "SkippedTitle1" : "SkippedTitle"], SkippedPictures.Count);
  public string SkippedText => Strings["SkippedText"];

  /// <summary>Copies the list, one picture a line: path, tab, reason.</summary>
  public ICommand CopySkippedCommand => new RelayCommand(async () =>
  {
    try
    {
      var clipboard = HostWindow?.Clipboard;
      if (clipboard != null)
        await clipboard.SetTextAsync(string.Join(Environment.NewLine, SkippedPictures.Select(p => p.Path + "\t" + p.Reason)));
    }
    catch (Exception ex)
    {
      Logger.Log(ex, LogType.Error, ObjectName, "Could not copy the skipped pictures.");
    }
  });

  /// <summary>Pictures the whole project could not read, then those the shown solution left out.</summary>
  private void UpdateSkippedPictures()
  {
    var pictures = (data?.ReadErrors ?? Enumerable.Empty<SkippedPicture>())
      .Concat(CurrentSolution?.MosaicInfo.SkippedPictures ?? Enumerable.Empty<SkippedPicture>());
    SkippedPictures = pictures.Select(p => new SkippedPictureItem(p, Strings["Reason" + p.Reason])).ToList();
  }

  #endregion

  #region Picture and zoom

  public Bitmap? PreviewImage
  {
    get => previewImage;
    private set
    {
      var previous = previewImage;
      if (!SetProperty(ref previewImage, value))
        return;
      previous?.Dispose();
      OnPropertyChanged(nameof(HasImage));
      OnPropertyChanged(nameof(ShowGenerate));
      OnPropertyChanged(nameof(ImageLabelDetail));
      OnPropertyChanged(nameof(PrintSizeText));
      OnPropertyChanged(nameof(GenerateDetail));
      OnPropertyChanged(nameof(HasGenerateDetail));
      OnPurchaseStateChanged();
    }
  }

  public bool HasImage => PreviewImage != null;
  public string ImageLabelTitle => VariantName;
  public string ImageLabelDetail => HasImage ? string.Format(Culture, "{0} × {1} px", imageSize.Width, imageSize.Height) : string.Empty;

  /// <summary>Shown size: the picture's pixels times the zoom.</summary>
  public double DisplayWidth => imageSize.Width * zoom;
  public double DisplayHeight => imageSize.Height * zoom;
  public string ZoomText => string.Format(Culture, "{0:0} %", zoom * 100);

  /// <summary>Room for the picture, set by the view; Fit and Fill are measured against it.</summary>
  public Size ViewportSize
  {
    get => viewportSize;
    set
    {
      viewportSize = value;
      if (zoomMode != ZoomMode.Manual)
        SetZoom(zoomMode);
    }
  }

  public ICommand ZoomInCommand => new RelayCommand(() => SetZoom(ZoomMode.Manual, zoom * ZoomStep));
  public ICommand ZoomOutCommand => new RelayCommand(() => SetZoom(ZoomMode.Manual, zoom / ZoomStep));
  public ICommand FitCommand => new RelayCommand(() => SetZoom(ZoomMode.Fit));
  public ICommand ActualSizeCommand => new RelayCommand(() => SetZoom(ZoomMode.Manual, 1));
  public ICommand FillCommand => new RelayCommand(() => SetZoom(ZoomMode.Fill));

  private void SetZoom(ZoomMode mode, double manualZoom = 1)
  {
    zoomMode = mode;
    double value = manualZoom;
    if (mode != ZoomMode.Manual)
    {
      if (imageSize.Width <= 0 || imageSize.Height <= 0 || viewportSize.Width <= 0 || viewportSize.Height <= 0)
        value = 1;
      else
      {
        double x = viewportSize.Width / imageSize.Width, y = viewportSize.Height / imageSize.Height;
        value = mode == ZoomMode.Fill ? Math.Max(x, y) : Math.Min(x, y);
      }
    }
    zoom = Math.Clamp(value, MinZoom, MaxZoom);
    OnPropertyChanged(nameof(DisplayWidth));
    OnPropertyChanged(nameof(DisplayHeight));
    OnPropertyChanged(nameof(ZoomText));
  }

  /// <summary>Decodes the selected rendering in the background; an older request that ends later is dropped.</summary>
  private async Task ShowRenderingAsync()
  {
    int request = ++previewRequest;
    byte[]? bytes = CurrentRendering?.BitmapData;
    if (bytes == null)
    {
      imageSize = default;
      PreviewImage = null;
      return;
    }
    SetBusy(true, Strings["StatusLoading"]);
    try
    {
      var (bitmap, size) = await Task.Run(() => DecodePreview(bytes));
      if (request != previewRequest)
      {
        bitmap.Dispose();
        return;
      }
      imageSize = size;
      PreviewImage = bitmap;
      SetZoom(zoomMode, zoom);
    }
    catch (Exception ex)
    {
      Logger.Log(ex, LogType.Error, ObjectName, "Picture not readable.");
    }
    finally
    {
      if (request == previewRequest)
        SetBusy(false, string.Empty);
    }
  }

  private static (Bitmap, PixelSize) DecodePreview(byte[] bytes)
  {
    SKImageInfo info;
    using (var codec = SKCodec.Create(new MemoryStream(bytes)))
      info = codec.Info;
    using var stream = new MemoryStream(bytes);
    var bitmap = info.Width > MaxPreviewWidth ? Bitmap.DecodeToWidth(stream, MaxPreviewWidth) : new Bitmap(stream);
    return (bitmap, new PixelSize(info.Width, info.Height));
  }

  #endregion

  #region Busy state

  public bool IsBusy { get => isBusy; private set => SetProperty(ref isBusy, value); }
  public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }
  /// <summary>Decoding and saving report no steps, so the bar only runs.</summary>
  public double ProgressValue => 0;
  public double ProgressMaximum => 1;
  public bool IsProgressIndeterminate => true;

  private void SetBusy(bool busy, string status)
  {
    StatusText = status;
    IsBusy = busy;
  }

  #endregion

  #region Save, buy, order

  /// <summary>Print orders: shown once a picture is there.</summary>
  public bool ShowGenerate => HasImage;
  public string GenerateDetail => !HasImage ? string.Empty
    : DesktopApi.HasPrintProducts ? PrintSizeText : Strings["GenerateUnavailable"];
  public bool HasGenerateDetail => !string.IsNullOrEmpty(GenerateDetail);

  /// <summary>
  /// Orders a print of the shown rendering. TabManager asks first, then shows the upload and opens
  /// the order page. Without print products for the country the settings are offered instead.
  /// </summary>
  public ICommand GenerateCommand => new RelayCommand(() =>
  {
    if (CurrentSolution == null || data == null)
      return;
    if (!DesktopApi.HasPrintProducts)
    {
      if (DependencyResolver.Instance.Resolve<IMessageBox>()?.Show(Strings["msgNoPrintProducts"], Strings["msgNoPrintProductsTitle"],
            IndependentMessageBoxButtons.YesNo, IndependentMessageBoxIcon.Question) == IndependentDialogResult.Yes)
        ChangeCountryRequested?.Invoke(this, EventArgs.Empty);
      return;
    }
    TabManager?.StartUploadFile(CurrentSolution, SelectedVariant!.Type, data, renderingIndex);
  });

  /// <summary>True when this result is saved without the DEMO mark.</summary>
  private bool IsResultUnlocked => !LicenseVerify.IsStandardVersion
    || (SelectedVariant != null && ResultUnlockManager.IsUnlocked(SelectedVariant.Type.ComputeResultId()));

  /// <summary>The shop sells this result, and it is not unlocked yet.</summary>
  public bool IsGenerated => HasImage && offer is { Enabled: true, Available: true } && !string.IsNullOrEmpty(offer.ResultPrice)
    && !IsResultUnlocked;
  public bool ShowPrice => IsGenerated;
  public string PriceText => offer?.ResultPrice ?? string.Empty;
  public string PurchaseNote => Strings["PurchaseNote"];

  private void OnPurchaseStateChanged()
  {
    OnPropertyChanged(nameof(IsGenerated));
    OnPropertyChanged(nameof(ShowPrice));
    OnPropertyChanged(nameof(PriceText));
  }

  private async Task RefreshOfferAsync()
  {
    offer = LicenseVerify.IsStandardVersion ? await LicenseImport.GetOfferQuicklyAsync(ProgramConfig) : null;
    OnPurchaseStateChanged();
  }

  public ICommand SaveCommand => new RelayCommand(async () => await SaveAsync());

  /// <summary>Buys this result; once it may be saved, the save dialog follows.</summary>
  public ICommand PurchaseCommand => new RelayCommand(async () =>
  {
    if (SelectedVariant == null || PurchaseDialogProvider == null || !IsGenerated)
      return;
    var dialog = new PurchaseDialogViewModel(offer!, SelectedVariant.Type.ComputeResultId(), VariantName, PrintSizeText, ProgramConfig, HostWindow!);
    if (await PurchaseDialogProvider(dialog))
    {
      OnPurchaseStateChanged();
      await SaveAsync();
    }
  });

  private async Task SaveAsync()
  {
    var host = HostWindow;
    if (CurrentRendering == null || host == null)
      return;
    IStorageProvider storage = host.StorageProvider;
    IStorageFile? file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
    {
      Title = Strings["dlgSaveTitle"],
      SuggestedFileName = Path.GetFileNameWithoutExtension(projectPath) + " " + VariantName + ".jpg",
      DefaultExtension = "jpg",
      SuggestedStartLocation = await TryGetFolderAsync(storage, Path.GetDirectoryName(projectPath)),
      FileTypeChoices = new[] { new FilePickerFileType(Strings["dlgJpegFileType"]) { Patterns = new[] { "*.jpg", "*.jpeg" } } }
    });
    string? path = file?.TryGetLocalPath();
    if (string.IsNullOrEmpty(path))
      return;
    SetBusy(true, Strings["StatusSaving"]);
    try
    {
      await Task.Run(() => SaveResult(path));
    }
    catch (Exception ex)
    {
      Logger.Log(ex, LogType.Error, ObjectName, "Picture not saved: {0}", path);
      DependencyResolver.Instance.Resolve<IMessageBox>()?.Show(string.Format(Culture, Strings["msgSaveFailed"], path, ex.Message),
        Strings["msgSaveFailedTitle"], IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Error);
    }
    finally
    {
      SetBusy(false, string.Empty);
    }
  }

  /// <summary>
  /// Writes the shown rendering as JPEG. The Standard edition marks it with DEMO unless this result
  /// was bought.
  /// </summary>
  public void SaveResult(string fileName)
  {
    var rendering = CurrentRendering ?? throw new InvalidOperationException("No picture is shown.");
    if (IsResultUnlocked)
    {
      File.WriteAllBytes(fileName, rendering.BitmapData);
      return;
    }
    using SKBitmap bitmap = SKBitmap.Decode(rendering.BitmapData);
    LicenseVerify.BrandResultPicture(bitmap);
    bitmap.SaveJpg(fileName, MosaicDefines.JpgQuality);
  }

  #endregion

  private static async Task<IStorageFolder?> TryGetFolderAsync(IStorageProvider storage, string? path)
  {
    try
    {
      return string.IsNullOrEmpty(path) ? null : await storage.TryGetFolderFromPathAsync(path);
    }
    catch
    {
      // A folder that can no longer be reached leaves the picker at its own start.
      return null;
    }
  }
}
