using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Avalonia.Threading;
using lorrira.Mosaic.UI.AvaloniaApp.Diagnostics;
using lorrira.Mosaic.UI.AvaloniaApp.Progress;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.Localization;
using lorrira.Utils.Progress;

namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

public class ProgressViewModel : TabPage, ITabPageProgress
{
  public override string ObjectName { get; } = "Rapid.Pages.Progress";
  /// <summary>
  /// Minimum overall progress before the remaining‑time estimate switches from a
  /// "warming up" message to a concrete number.
  /// </summary>
  private const double MinFractionForEstimate = 0.03;
  /// <summary>
  /// Expected share of the total processing time spent in "Preprocessing" and "Rendering"
  /// steps. The remaining time is allocated proportionally to the fraction within these steps.
  /// </summary>
  private const double PreparePoints = 15, RenderPoints = 75;
  /// <summary>
  /// Smoothing factor for exponential smoothing of the remaining-time estimate shown in the UI.
  /// </summary>
  private const double EstimateSmoothing = 0.2;
  /// <summary>
  /// Maximum number of log characters retained in the displayed console output.
  /// </summary>
  private const int MaxDisplayedLogChars = 200000;
  private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(100);
  private static readonly TimeSpan MinElapsedForEstimate = TimeSpan.FromSeconds(5);
  /// <summary>
  /// Group 1 is the step kind, group 2 a single word naming the variant, and group 3 the rest,
  /// lazily matched so trailing dots are dropped. For example, "Rendering Classic: Noise=2.5..."
  /// gives "Rendering", "Classic" and "Noise=2.5".
  /// </summary>
  private static readonly Regex VariantMessage = new(@"^(Preprocessing|Rendering) (\w+): (.*?)\.*$", RegexOptions.Compiled);
  /// <summary>
  /// Splits at the first '=', so the value part may itself contain '='.
  /// </summary>
  private static readonly Regex ParamMessage = new(@"^(.*?)=(.*)$", RegexOptions.Compiled);

  private readonly DispatcherTimer refreshTimer;
  private readonly AvaloniaProgress progressManagerImpl = new();
  private readonly AvaloniaProgress progressManagerMainImpl = new();
  private readonly Stopwatch elapsed = new();
  private readonly StringBuilder fullLog = new();
  private readonly StringBuilder pendingLog = new();
  public LocalizationProvider Loc { get; } = new LocalizationProvider("Rapid.Pages.Progress");
  private readonly LocalizationProvider typeLoc = new LocalizationProvider("Rapid.Pages.Setup");
  private bool traceListenerAttached;
  /// <summary>Last smoothed estimate of the remaining processing time in seconds.</summary>
  private double? smoothedRemainingSeconds;
  /// <summary>Highest overall progress fraction returned so far.</summary>
  private double highestFraction;
  /// <summary>Matches the translated "Loading database ..." progress message.</summary>
  private Regex loadingDatabaseMessage;
  /// <summary>
  /// Number of progress points assigned to step 0 ("Preprocessing"/"Loading databases").
  /// </summary>
  private double collectionPoints = PreparePoints;
  // Raw state reported by the step and main progress managers
  private double mainValue, mainMaximum = 100;
  private string mainMessage = string.Empty;
  private bool mainIndeterminate;
  private double stepValue, stepMaximum = 100;
  private string stepMessage = string.Empty;
  private bool stepIndeterminate;

  public IProgressManager ProgressManager => progressManagerImpl;
  public IProgressManager ProgressManagerMain => progressManagerMainImpl;

  public event EventHandler CloseRequested;

  private ProgressMode mode;
  /// <summary>Calculation (cancelable, shows step area) or upload (server request).</summary>
  public ProgressMode Mode
  {
    get => mode;
    set
    {
      if (SetProperty(ref mode, value))
      {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(CanCancel));
      }
    }
  }

  public string Title => HasError ? Loc["titleError"]
    : Mode == ProgressMode.Upload ? Loc["titleUploading"] : Loc["titleCalculating"];

  private string subtitle = string.Empty;
  public string Subtitle { get => subtitle; set => SetProperty(ref subtitle, value); }

  private double totalPercent;
  public double TotalPercent { get => totalPercent; private set => SetProperty(ref totalPercent, value); }

  private bool totalIndeterminate;
  public bool TotalIndeterminate { get => totalIndeterminate; private set => SetProperty(ref totalIndeterminate, value); }

  private string totalPercentText = string.Empty;
  public string TotalPercentText { get => totalPercentText; private set => SetProperty(ref totalPercentText, value); }

  private string stepOfText = string.Empty;
  public string StepOfText { get => stepOfText; private set => SetProperty(ref stepOfText, value); }

  private string timeText = string.Empty;
  public string TimeText { get => timeText; private set => SetProperty(ref timeText, value); }

  private string stepName = string.Empty;
  public string StepName { get => stepName; private set => SetProperty(ref stepName, value); }

  private double stepPercent;
  public double StepPercent { get => stepPercent; private set => SetProperty(ref stepPercent, value); }

  private bool stepIsIndeterminate;
  public bool StepIsIndeterminate { get => stepIsIndeterminate; private set => SetProperty(ref stepIsIndeterminate, value); }

  private string stepPercentText = string.Empty;
  public string StepPercentText { get => stepPercentText; private set => SetProperty(ref stepPercentText, value); }

  private string stepDetail = string.Empty;
  public string StepDetail { get => stepDetail; private set => SetProperty(ref stepDetail, value); }

  private string logText = string.Empty;
  /// <summary>Console output, limited to the most recent text.</summary>
  public string LogText { get => logText; private set => SetProperty(ref logText, value); }

  /// <summary>Complete console output of this progress task.</summary>
  public string FullLog => fullLog.ToString();

  private bool isLogExpanded;
  private bool logExpandedByUser;
  public bool IsLogExpanded
  {
    get => isLogExpanded;
    // Every assignment through this setter counts as a user choice. Code that forces the console
    // open must restore logExpandedByUser afterwards.
    set { if (SetProperty(ref isLogExpanded, value)) logExpandedByUser = value; }
  }

  private bool isConfirmingCancel;
  /// <summary>True while the cancel confirmation is shown.</summary>
  public bool IsConfirmingCancel
  {
    get => isConfirmingCancel;
    private set { if (SetProperty(ref isConfirmingCancel, value)) OnPropertyChanged(nameof(ShowCancelButton)); }
  }

  private bool isCanceling;
  public bool IsCanceling
  {
    get => isCanceling;
    private set { if (SetProperty(ref isCanceling, value)) { OnPropertyChanged(nameof(ShowCancelButton)); OnPropertyChanged(nameof(CanCancel)); } }
  }

  private bool hasError;
  public bool HasError
  {
    get => hasError;
    private set { if (SetProperty(ref hasError, value)) { OnPropertyChanged(nameof(IsRunning)); OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(ShowCancelButton)); } }
  }

  public bool IsRunning => !HasError;
  /// <summary>Per-step progress area — only during ongoing calculation.</summary>
  public bool ShowStepProgress => IsRunning && Mode == ProgressMode.Calculation;
  /// <summary>Cancel is only possible for a calculation and not while it is already canceling.</summary>
  public bool CanCancel => Mode == ProgressMode.Calculation && !IsCanceling;
  /// <summary>Hidden on error and while the cancel confirmation is shown.</summary>
  public bool ShowCancelButton => !HasError && !IsConfirmingCancel;
  /// <summary>True after the user canceled — the task was aborted, not completed normally.</summary>
  public bool IsCanceled => progressManagerImpl.IsCancelRequested;

  public ICommand RequestCancelCommand => new RelayCommand(RequestCancel);
  public ICommand ContinueCommand => new RelayCommand(() => IsConfirmingCancel = false);
  public ICommand CancelCommand => new RelayCommand(() =>
  {
    IsConfirmingCancel = false;
    IsCanceling = true;
    progressManagerImpl.RequestCancel();
  });
  public ICommand CloseCommand => new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty));

  public void HandleEscape()
  {
    if (HasError) CloseCommand.Execute(null);
    else if (IsConfirmingCancel) IsConfirmingCancel = false;
    else RequestCancel();
  }

  private void RequestCancel() { if (CanCancel) IsConfirmingCancel = true; }

  public ProgressViewModel()
  {
    // The progress callbacks only store raw values. The timer's Refresh turns them into display
    // properties every RefreshInterval, which caps how often bindings update.
    progressManagerImpl.ValueChanged = v => stepValue = v;
    progressManagerImpl.MaximumChanged = m => stepMaximum = m;
    progressManagerImpl.IsIndeterminateChanged = i => stepIndeterminate = i;
    progressManagerImpl.MessageChanged = s => stepMessage = s;

    progressManagerMainImpl.ValueChanged = v => mainValue = v;
    progressManagerMainImpl.MaximumChanged = m => mainMaximum = m;
    progressManagerMainImpl.IsIndeterminateChanged = i => mainIndeterminate = i;
    progressManagerMainImpl.MessageChanged = s => mainMessage = s;

    refreshTimer = new DispatcherTimer { Interval = RefreshInterval };
    refreshTimer.Tick += (_, _) => Refresh();
    AttachTraceListener();

    PageActivate += (_, _) => LoadConfiguration();
    PageDeactivate += (_, _) => refreshTimer.Stop();
    LocalizationService.Instance.ActiveLanguageChanged += (_, _) => OnPropertyChanged(nameof(Title));
  }

  public void LoadConfiguration()
  {
    progressManagerImpl.Reset();
    progressManagerMainImpl.Reset();
    mainValue = stepValue = 0;
    mainMaximum = stepMaximum = 100;
    mainIndeterminate = stepIndeterminate = false;
    mainMessage = stepMessage = string.Empty;
    smoothedRemainingSeconds = null;
    // Step 0 weighting must start again at its default, because WeightedFraction only ever raises
    // it.
    collectionPoints = PreparePoints;
    // Resetting here lets a new run start at 0 %. Otherwise the monotonic clamp would keep the
    // previous run's maximum.
    highestFraction = 0;
    // Cleared so the pattern is rebuilt from the then-active language on the next match.
    loadingDatabaseMessage = null;
    HasError = false;
    IsConfirmingCancel = false;
    IsCanceling = false;
    IsLogExpanded = ProgramConfig?.ProgressLogExpanded ?? false;
    LogText = string.Empty;
    fullLog.Clear();
    elapsed.Restart();
    Refresh();
    refreshTimer.Start();
  }

  public override void SetConfiguration()
  {
    if (ProgramConfig != null) ProgramConfig.ProgressLogExpanded = logExpandedByUser;
  }

  /// <summary>Replaces the progress with an error message and a close button; expands the console.</summary>
  public void ShowError(Exception error)
  {
    elapsed.Stop();
    HasError = true;
    IsConfirmingCancel = false;
    // Forcing the console open for the error must not be saved as the user's preference by
    // SetConfiguration.
    var keepUserPreference = logExpandedByUser;
    IsLogExpanded = true;
    logExpandedByUser = keepUserPreference;
    Refresh();
    ErrorReportFlow.ReportAsync(error, ProgramConfig);
  }

  private void Refresh()
  {
    FlushLog();
    var culture = Culture;
    var stepFraction = stepIndeterminate || stepMaximum <= 0
      ? (double?)null
      : Math.Clamp(stepValue / stepMaximum, 0, 1);
    // In upload mode the partly finished current step is added to the completed count. For
    // example, main 2 of 4 with the step half done gives (2 + 0.5) / 4 = 62.5 %.
    var fraction = mainIndeterminate || mainMaximum <= 0
      ? (double?)null
      : Mode == ProgressMode.Calculation
        ? WeightedFraction(stepFraction ?? 0)
        : Math.Clamp((mainValue + (stepFraction ?? 0)) / mainMaximum, 0, 1);

    TotalIndeterminate = fraction == null;
    TotalPercent = (fraction ?? 0) * 100;
    TotalPercentText = fraction == null ? "–" : string.Format(culture, "{0:0} %", TotalPercent);

    StepOfText = fraction == null ? string.Empty : Mode == ProgressMode.Upload
      ? string.Format(culture, Loc["labelUploadedOf"],
          (mainValue / 1_000_000).ToString("N1", culture), (mainMaximum / 1_000_000).ToString("N1", culture))
      : string.Format(culture, Loc["labelStepOf"], Math.Min((int)mainValue + 1, (int)mainMaximum), (int)mainMaximum);
    TimeText = BuildTimeText(fraction, culture);

    StepIsIndeterminate = stepFraction == null;
    StepPercent = (stepFraction ?? 0) * 100;
    StepPercentText = stepFraction == null ? string.Empty : string.Format(culture, "{0:0} %", StepPercent);
    (StepName, StepDetail) = DescribeStep(culture);
    OnPropertyChanged(nameof(ShowStepProgress));
  }

  /// <summary>
  /// Maps per-step progress (0-1) to a point-weighted overall fraction that never decreases.
  /// Step 0 counts <see cref="collectionPoints"/>, which grows to the number of collected
  /// images while they are counted (not while databases are loaded).
  /// </summary>
  private double WeightedFraction(double stepFraction)
  {
    // Step 0's weight grows only while the main position is still step 0 and images are being
    // counted with a known total. It uses Max, so the weight never shrinks. Database loading is
    // excluded because its maximum is not an image count.
    if (mainValue < 1 && !stepIndeterminate && stepValue > 0 && !IsLoadingDatabase())
      collectionPoints = Math.Max(collectionPoints, stepMaximum);
    var fraction = Math.Clamp(ComputeWeightedFraction(mainValue, mainMaximum, stepFraction, collectionPoints), 0, 1);
    // Raising collectionPoints enlarges the total and can lower the computed fraction. Returning
    // the highest value seen keeps the bar from moving backwards.
    highestFraction = Math.Max(highestFraction, fraction);
    return highestFraction;
  }

  /// <summary>True while the current step message is a "Loading database …" message.</summary>
  private bool IsLoadingDatabase()
  {
    // Built once per run from the translated template and cached until LoadConfiguration clears
    // it.
    loadingDatabaseMessage ??= LoadingMessagePattern(
      LocalizationService.Instance.GetString("Database", "loadingDatabase"));
    return loadingDatabaseMessage.IsMatch(stepMessage);
  }

  /// <summary>
  /// Regular expression matching a translated "Loading database …" message in the user's
  /// active language, with any value in place of its format placeholders.
  /// </summary>
  public static Regex LoadingMessagePattern(string template)
    => new("^" + Regex.Replace(Regex.Escape(template.Trim()), @"\\\{\d+}", ".*") + "$", RegexOptions.Singleline);

  /// <summary>
  /// Computes the point-weighted overall progress fraction for the given step position,
  /// where <paramref name="collectionPoints"/> is the points of step 0, odd steps count
  /// <see cref="PreparePoints"/> and the other steps <see cref="RenderPoints"/> each.
  /// </summary>
  public static double ComputeWeightedFraction(double stepIndex, double stepCount,
    double stepFraction, double collectionPoints)
  {
    // Step 0 = collection, odd steps = preparation of a variant, even steps = rendering
    double StepPoints(int index) => index == 0 ? collectionPoints : index % 2 == 1 ? PreparePoints : RenderPoints;
    // Worked example with 5 steps and collectionPoints 15: the weights are 15, 15, 75, 15, 75, for
    // a total of 195. Halfway through step 2 the completed weight is 15 + 15 + 37.5 = 67.5, which
    // is about 35 %.
    double completed = 0, total = 0;
    var current = (int)stepIndex;
    for (var s = 0; s < (int)stepCount; s++)
    {
      var points = StepPoints(s);
      total += points;
      completed += s < current ? points : (s == current ? points * stepFraction : 0);
    }
    // With a stepCount of zero or less, the loop adds nothing and the result is 0 instead of a
    // division by zero.
    return total > 0 ? completed / total : 0;
  }

  /// <summary>Elapsed time plus a smoothed estimate of the remaining processing time.</summary>
  private string BuildTimeText(double? fraction, CultureInfo culture)
  {
    var elapsedTime = elapsed.Elapsed;
    var text = string.Format(culture, Loc["labelElapsed"], $"{(int)elapsedTime.TotalMinutes}:{elapsedTime.Seconds:00}");
    if (HasError)
      return text;
    // Early estimates swing wildly, so no number is shown before 3 % progress and 5 seconds have
    // passed.
    if (fraction is not { } f || f < MinFractionForEstimate || elapsedTime < MinElapsedForEstimate)
      return text + " · " + Loc["labelEstimating"];

    // This is a linear extrapolation. For example, 60 s at 25 % gives 60 / 0.25 − 60 = 180 s
    // remaining. Max(0, …) guards against negative results from rounding near 100 %.
    var rawRemaining = Math.Max(0, elapsedTime.TotalSeconds / f - elapsedTime.TotalSeconds);
    // Exponential smoothing moves 20 % toward each new value. For example, from a last value of
    // 100 s and a new raw value of 200 s, the result is 120 s. The first estimate is taken
    // unchanged.
    smoothedRemainingSeconds = smoothedRemainingSeconds is { } last
      ? last + (rawRemaining - last) * EstimateSmoothing
      : rawRemaining;
    var minutes = smoothedRemainingSeconds.Value / 60;
    var remainingText = minutes < 1
      ? Loc["labelRemainingShort"]
      : string.Format(culture, Loc["labelRemaining"], Math.Ceiling(minutes));
    return text + " · " + remainingText;
  }

  /// <summary>Localizes the name and detail text of the current step from the progress messages.</summary>
  private (string Name, string Detail) DescribeStep(CultureInfo culture)
  {
    if (HasError) return (string.Empty, string.Empty);
    if (IsCanceling) return (Loc["stepCanceling"], string.Empty);

    if (Mode == ProgressMode.Upload)
      return (Loc["stepUpload"], mainMessage);

    var count = stepIndeterminate || stepMaximum <= 0 ? string.Empty
      : string.Format(culture, Loc["detailCount"], stepValue.ToString("N0", culture), stepMaximum.ToString("N0", culture));

    var match = VariantMessage.Match(mainMessage);
    if (match.Success)
    {
      var name = match.Groups[1].Value == "Rendering" ? Loc["stepRender"] : Loc["stepCompute"];
      // Falls back to the raw variant word when no translation exists for it.
      var variant = typeLoc["tabPage" + match.Groups[2].Value];
      if (string.IsNullOrEmpty(variant)) variant = match.Groups[2].Value;
      var detail = string.Join(" · ", new[] { variant, DescribeParam(match.Groups[3].Value, culture), count }
        .Where(s => !string.IsNullOrEmpty(s)));
      return (name, detail);
    }

    return stepIndeterminate
      ? (Loc["stepSearch"], Loc["detailSearching"])
      : (Loc["stepPrepare"], string.Format(culture, Loc["detailImages"],
          stepValue.ToString("N0", culture), stepMaximum.ToString("N0", culture)));
  }

  /// <summary>Formats a single render parameter such as "Noise=2.5" or "TileSize=96x150".</summary>
  private string DescribeParam(string param, CultureInfo culture)
  {
    var match = ParamMessage.Match(param);
    if (!match.Success) return param;
    var value = match.Groups[2].Value;
    // Commas are turned into dots so both decimal separators parse. Values such as "96x150" fail
    // to parse and are shown unchanged.
    if (double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
      value = number.ToString("0.##", culture);
    // Any parameter whose name does not start with "TileSize" is formatted with the noise label.
    return match.Groups[1].Value.StartsWith("TileSize", StringComparison.Ordinal)
      ? string.Format(culture, Loc["paramTileSize"], value)
      : string.Format(culture, Loc["paramNoise"], value);
  }

  private CultureInfo Culture => UiCulture.Current;

  private void AttachTraceListener()
  {
    // The guard keeps repeated calls from adding a second listener, which would duplicate every
    // log line.
    if (traceListenerAttached) return;
    Trace.Listeners.Add(new AvaloniaTraceListener(AppendLog));
    traceListenerAttached = true;
  }

  private void AppendLog(string text)
  {
    fullLog.Append(text);
    pendingLog.Append(text);
    // While the timer is stopped, for example after the page is deactivated, nothing else flushes
    // the pending text, so it is flushed here at once.
    if (!refreshTimer.IsEnabled) FlushLog();
  }

  private void FlushLog()
  {
    if (pendingLog.Length == 0) return;
    var text = logText + pendingLog;
    pendingLog.Clear();
    if (text.Length > MaxDisplayedLogChars)
    {
      // Trims at the first line break inside the kept window so the console never starts mid-line.
      // If that window has no line break, it cuts at exactly MaxDisplayedLogChars characters from
      // the end.
      var cut = text.IndexOf('\n', text.Length - MaxDisplayedLogChars);
      text = text[(cut >= 0 ? cut + 1 : text.Length - MaxDisplayedLogChars)..];
    }
    LogText = text;
  }
}
