using System;
using System.Threading;
using System.Threading.Tasks;
using lorrira.Mosaic.Licensing;
using lorrira.Mosaic.UI.AvaloniaApp.Backend;
using lorrira.Mosaic.UI.Rapid;

namespace lorrira.Mosaic.UI.AvaloniaApp.TabManagement;

/// <summary>
/// Online-Kauf: Pro und Ergebnis-Freischaltung werden nach der Bezahlung
/// direkt eingespielt.
/// </summary>
public static class PurchaseFlow
{
  /// <summary>Produkt „Rapid-Mosaic Professional".</summary>
  public const string ProductPro = "PRO";

  /// <summary>Produkt „Ergebnis-Freischaltung".</summary>
  public const string ProductResult = "RESULT";

  /// <summary>
  /// Spielt die gekaufte Datei ein: Ergebnis-Freischaltung oder Lizenz.
  /// </summary>
  public static bool Install(string product, string file)
  {
    // Any product other than the result unlock is treated as a licence.
    if (product == ProductResult)
      return ResultUnlockManager.Import(file) != null;
    // Here the file holds licence content, not a path; the failure reason is dropped.
    return LicenseManager.ImportContent(file, out _);
  }

  /// <summary>
  /// Prüfintervall des laufenden Kaufs.
  /// </summary>
  private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

  /// <summary>
  /// Höchste Wartezeit auf einen Kaufabschluss.
  /// </summary>
  public static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(30);

  /// <summary>
  /// Fragt den Kaufstatus ab, bis der Shop „PAID" samt Datei meldet.
  /// Abbruch über <paramref name="cancel"/>.
  /// </summary>
  public static async Task<string> WaitForFileAsync(string token,
    ProgramConfig config, CancellationToken cancel)
  {
    try
    {
      // There is no time limit here; callers must cancel, for example after MaxWait.
      while (!cancel.IsCancellationRequested)
      {
        // The delay comes first, so the first status request goes out one interval after the
        // start.
        await Task.Delay(PollInterval, cancel);
        var response = await DesktopApi.GetPurchaseStatusAsync(token, config);
        // Any other status or a paid status without a file keeps polling.
        if (response is { Status: "PAID", File: not null })
          return response.File;
      }
    }
    catch (OperationCanceledException) { }
    // Null means cancelled; a cancel during the delay lands here through the caught exception.
    return null;
  }
}
