using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using lorrira.Mosaic.Licensing;
using lorrira.Mosaic.UI.AvaloniaApp.TabManagement;
using lorrira.Mosaic.UI.AvaloniaApp.Backend;
using lorrira.Mosaic.UI.Rapid;

namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

/// <summary>Modal purchase dialog per product — switches into the waiting state while awaiting the browser result.</summary>
public sealed class PurchaseDialogViewModel : ViewModelBase
{
  private readonly PurchaseOfferData offer;
  private readonly string resultId;
  private readonly ProgramConfig config;
  private readonly Window owner;
  private CancellationTokenSource waiting;
  private string waitingProduct;
  private string errorText;
  private readonly TaskCompletionSource<bool> completion = new();

  public LocalizationProvider Loc { get; } = new("Avalonia.Purchase");

  /// <summary>Per-result dialog for the result that has been rendered.</summary>
  public PurchaseDialogViewModel(PurchaseOfferData offer, string resultId, string variantName, string printSize, ProgramConfig config, Window owner)
  {
    this.offer = offer;
    this.resultId = resultId;
    this.config = config;
    this.owner = owner;
    // Only the per-result dialog is a saving flow; the Pro constructor leaves this false.
    IsSaving = true;
    Title = Loc["title"];
    Subtitle = string.Format(Loc["subtitle"], string.Join(" · ", variantName, printSize));
  }

  /// <summary>Dialog for the Pro version — no result involved.</summary>
  public PurchaseDialogViewModel(PurchaseOfferData offer, ProgramConfig config, Window owner)
  {
    this.offer = offer;
    this.config = config;
    this.owner = owner;
    Title = Loc["titlePro"];
    Subtitle = Loc["subtitlePro"];
  }

  /// <summary>Awaits the purchase — true when a result may be saved (purchase or already unlocked).</summary>
  public Task<bool> Completion => completion.Task;
  public string Title { get; }
  public string Subtitle { get; }
  public bool IsSaving { get; }
  public bool WasPurchased { get; private set; }
  /// <summary>The result purchase only exists with a result and a result price.</summary>
  public bool ShowResultCard => resultId != null && !string.IsNullOrEmpty(offer.ResultPrice);
  public string ResultPrice => offer.ResultPrice;
  public string ProPrice => offer.ProPrice;
  public string BuyResultText => string.Format(Loc["btnBuyResult"], offer.ResultPrice);
  public string BuyProText => string.Format(Loc["btnBuyPro"], offer.ProPrice);
  /// <summary>"Worth from …" reference under the Pro purchase button — only on the result dialog.</summary>
  public string WorthFromText => offer.WorthFrom is { } worth ? string.Format(Loc["labelWorthFrom"], worth) : null;
  public bool ShowWorthFrom => ShowResultCard && WorthFromText != null;

  public bool IsWaiting => waitingProduct != null;
  /// <summary>Purchases can only be started while no browser flow waits.</summary>
  public bool CanBuy => !IsWaiting;
  public bool IsWaitingResult => waitingProduct == "RESULT";
  public bool IsWaitingPro => waitingProduct == "PRO";
  public string ErrorText { get => errorText; private set { SetProperty(ref errorText, value); OnPropertyChanged(nameof(HasError)); } }
  public bool HasError => !string.IsNullOrEmpty(ErrorText);

  public ICommand BuyResultCommand => new RelayCommand(async () => await BuyAsync("RESULT"));
  public ICommand BuyProCommand => new RelayCommand(async () => await BuyAsync("PRO"));
  public ICommand CancelWaitCommand => new RelayCommand(() => waiting?.Cancel());
  public ICommand CloseCommand => new RelayCommand(() => Finish(false));
  public ICommand ImportCommand => new RelayCommand(async () => await ImportAsync());

  /// <summary>Opens the browser page and waits for the result file — completes on success.</summary>
  private async Task BuyAsync(string product)
  {
    // The guard stops a second click from starting a parallel browser flow.
    if (IsWaiting) return;
    ErrorText = null;
    SetWaiting(product);
    // The token fires after PurchaseFlow.MaxWait, so waiting for the file ends even without user
    // action.
    using var cancel = new CancellationTokenSource(PurchaseFlow.MaxWait);
    try
    {
      // Published so that CancelWaitCommand and Finish can cancel this wait.
      waiting = cancel;
      // Only a result purchase sends the result id; a Pro purchase sends null.
      var created = await DesktopApi.CreatePurchaseAsync(product, product == "RESULT" ? resultId : null, config);
      if (created == null) { ErrorText = LicenseImport.Loc("msgPurchaseFailed"); return; }
      DesktopApi.OpenUrl(created.Url);
      // On cancel (abort) the file is deliberately not waited for any longer
      var file = await PurchaseFlow.WaitForFileAsync(created.Token, config, cancel.Token);
      if (file == null) { ErrorText = Loc["msgNotCompleted"]; return; }
      if (PurchaseFlow.Install(product, file)) { WasPurchased = true; Finish(true); return; }
      ErrorText = LicenseImport.Loc("msgPurchaseInstallFailed");
    }
    finally
    {
      // Cleared before the using block disposes the source, so later cancel calls do not reach a
      // disposed token source.
      waiting = null;
      SetWaiting(null);
    }
  }

  /// <summary>An imported key completes the dialog when it unlocks saving.</summary>
  private async Task ImportAsync()
  {
    var imported = owner != null && await LicenseImport.ImportAsync(owner);
    // In the standard version an import only completes the dialog when it unlocked this particular
    // result. Any other version completes it directly.
    if (imported && (!LicenseVerify.IsStandardVersion || (resultId != null && ResultUnlockManager.IsUnlocked(resultId))))
      Finish(true);
  }

  private void Finish(bool canSave)
  {
    // Closing during a browser wait also stops that wait.
    waiting?.Cancel();
    // TrySetResult ignores later calls, so only the first Finish decides the outcome.
    completion.TrySetResult(canSave);
  }

  private void SetWaiting(string product)
  {
    waitingProduct = product;
    OnPropertyChanged(nameof(IsWaiting));
    OnPropertyChanged(nameof(CanBuy));
    OnPropertyChanged(nameof(IsWaitingResult));
    OnPropertyChanged(nameof(IsWaitingPro));
  }
}
