using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using lorrira.Mosaic.Licensing;
using lorrira.Mosaic.UI.AvaloniaApp.Backend;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.DependencyInjection;
using lorrira.Utils.Localization;
using lorrira.Utils.UI;

namespace lorrira.Mosaic.UI.AvaloniaApp.TabManagement;

/// <summary>
/// Reimport einer <c>.lic</c>-Datei ohne Neuinstallation.
/// </summary>
public static class LicenseImport
{
  public const string LocSection = "Avalonia.License";

  // -------------------------------------------------------------------------
  // Reimport
  // -------------------------------------------------------------------------

  /// <summary>
  /// Lässt eine Lizenzdatei wählen und importiert sie.
  /// Ergebnis: ob der Import gelang.
  /// </summary>
  public static async Task<bool> ImportAsync(Window owner)
  {
    var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
    {
      Title = Loc("dlgOpenTitle"),
      AllowMultiple = false,
      FileTypeFilter =
      [
        new FilePickerFileType(Loc("dlgFileType")) { Patterns = ["*.lic"] }
      ]
    });

    // A cancelled picker and a pick without a local path both end here with false, before any
    // message box is shown.
    var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
    if (string.IsNullOrEmpty(path)) return false;

    var msg = DependencyResolver.Instance.Resolve<IMessageBox>();
    string content;
    try
    {
      // The whole file is read as text once so its content can decide which manager gets it.
      content = File.ReadAllText(path);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      // Only read errors are caught here; the exception text fills the placeholder of the failure
      // message.
      msg.Show(string.Format(Loc("msgImportFailed"), ex.Message),
        Loc("msgImportFailedCaption"), IndependentMessageBoxButtons.OK,
        IndependentMessageBoxIcon.Error);
      return false;
    }

    // Freischaltdateien für Ergebnisse gehen an den eigenen Manager, nicht an die Lizenz.
    if (ResultUnlockManager.IsUnlockContent(content))
    {
      // A null result from the unlock manager counts as failure; the message then gets an empty
      // reason.
      if (ResultUnlockManager.Import(content) == null)
      {
        msg.Show(string.Format(Loc("msgImportFailed"), string.Empty),
          Loc("msgImportFailedCaption"), IndependentMessageBoxButtons.OK,
          IndependentMessageBoxIcon.Error);
        return false;
      }
      msg.Show(Loc("msgResultImported"), Loc("msgImportedCaption"),
        IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Information);
      return true;
    }

    // The licence path goes to the licence manager by file path, not by the content already read.
    if (!LicenseManager.Import(path, out var reason))
    {
      msg.Show(string.Format(Loc("msgImportFailed"), reason),
        Loc("msgImportFailedCaption"), IndependentMessageBoxButtons.OK,
        IndependentMessageBoxIcon.Error);
      return false;
    }

    // Current may be null after import, in which case the placeholder is filled with an empty
    // name.
    msg.Show(string.Format(Loc("msgImported"), LicenseManager.Current?.Name),
      Loc("msgImportedCaption"), IndependentMessageBoxButtons.OK,
      IndependentMessageBoxIcon.Information);
    return true;
  }

  // -------------------------------------------------------------------------
  // Pro einbinden
  // -------------------------------------------------------------------------

  /// <summary>Öffnet die Pro-Kaufseite.</summary>
  public static void OpenBuyPage(ProgramConfig config)
  {
    DesktopApi.OpenLink("professional", config);
  }

  /// <summary>
  /// Online kaufen: fragt den Shopstatus ab und öffnet die Kaufseite,
  /// sofern Pro nicht gerade nicht verfügbar ist.
  /// </summary>
  public static async Task BuyInShopAsync(ProgramConfig config)
  {
    // A null status from a timeout does not match the pattern, so the buy page still opens when
    // the shop is slow.
    var status = await GetOfferQuicklyAsync(config);
    // Only an enabled offer that reports itself unavailable blocks the purchase.
    if (status is { Enabled: true, Available: false })
    {
      DependencyResolver.Instance.Resolve<IMessageBox>().Show(
        Loc("msgPurchaseNotAvailable"), Loc("msgPurchaseFailedCaption"),
        IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Information);
      return;
    }
    OpenBuyPage(config);
  }

  /// <summary>
  /// Zeit, die auf den Shopstatus höchstens gewartet wird.
  /// </summary>
  private static readonly TimeSpan OfferTimeout = TimeSpan.FromSeconds(3);

  /// <summary>
  /// Zeigt das Pro-Angebot und führt die gewählte Aktion aus.
  /// </summary>
  public static async Task OfferProfessionalAsync(Window owner, string text,
    string caption, ProgramConfig config)
  {
    // Cancel is the default because closing the window by its frame never invokes the callback.
    ProfessionalAction action = ProfessionalAction.Cancel;
    var dialog = CreateOfferProfessionalDialog(text, caption,
      offered => action = offered);
    await dialog.ShowDialog(owner);

    // The follow-up action runs only after the dialog has closed, so a second window never opens
    // over it.
    if (action == ProfessionalAction.Import)
      await ImportAsync(owner);
    else if (action == ProfessionalAction.Buy)
      await BuyInShopAsync(config);
  }

  /// <summary>
  /// Shopstatus mit Zeitlimit: antwortet der Shop nicht rechtzeitig,
  /// ist das Ergebnis <c>null</c>.
  /// </summary>
  public static async Task<PurchaseOfferData> GetOfferQuicklyAsync(ProgramConfig config)
  {
    var offer = DesktopApi.GetPurchaseOfferAsync(config);
    // After three seconds null is returned; the request itself is not cancelled and keeps running
    // in the background.
    return await Task.WhenAny(offer, Task.Delay(OfferTimeout)) == offer
      ? await offer
      : null;
  }

  /// <summary>
  /// Baut den Angebotsdialog. Die gewählte Aktion kommt per Rückruf zurück;
  /// geschlossen wird hier selbst. Ohne <paramref name="canBuyPro"/> ist die
  /// Kaufen-Schaltfläche ausgeblendet.
  /// </summary>
  public static Window CreateOfferProfessionalDialog(string text,
    string caption, Action<ProfessionalAction> onAction,
    bool canBuyPro = true)
  {
    var dialog = new Window
    {
      Title = caption,
      Width = 520,
      SizeToContent = SizeToContent.Height,
      CanResize = false,
      ShowInTaskbar = false,
      WindowStartupLocation = WindowStartupLocation.CenterOwner
    };
    var buy = new Button
    {
      Content = Loc("btnBuy"),
      IsDefault = canBuyPro,
      IsVisible = canBuyPro
    };
    buy.Click += (_, _) =>
    {
      onAction(ProfessionalAction.Buy);
      // The callback runs before Close so the awaiting caller sees the chosen action once
      // ShowDialog returns.
      dialog.Close();
    };
    var import = new Button { Content = Loc("btnImport") };
    import.Click += (_, _) =>
    {
      onAction(ProfessionalAction.Import);
      dialog.Close();
    };
    var cancel = new Button { Content = CancelText, IsCancel = true };
    cancel.Click += (_, _) => dialog.Close();

    // Wird es eng, brechen die Schaltflächen in eine weitere Zeile um.
    var buttons = new WrapPanel
    {
      ItemSpacing = 10,
      LineSpacing = 10,
      HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
      Children = { buy, import, cancel }
    };

    dialog.Content = new StackPanel
    {
      Margin = new Thickness(20),
      Spacing = 20,
      Children =
      {
        new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
        buttons
      }
    };
    return dialog;
  }
  /// <summary>
  /// The key itself is the fallback, so a missing text shows its key instead of an empty label.
  /// </summary>
  public static string Loc(string key) => SafeLoc(LocSection, key, key);

  /// <summary>
  /// Abbrechen-Text aus dem Abschnitt <c>Avalonia.MessageBox</c>.
  /// </summary>
  public static string CancelText =>
    SafeLoc("Avalonia.MessageBox", "btnCancel", "Abbrechen");

  private static string SafeLoc(string section, string key, string fallback)
  {
    try
    {
      var value = LocalizationService.Instance.GetString(section, key);
      // Empty or missing translations fall back; found values are trimmed of surrounding
      // whitespace.
      return string.IsNullOrEmpty(value) ? fallback : value.Trim();
    }
    catch
    {
      // Any failure of the localization service, including an uninitialized one, yields the
      // fallback.
      return fallback;
    }
  }
}
