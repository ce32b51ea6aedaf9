/*
 * Entry point. Velopack's install, update and uninstall runs are handled first. Then app-wide
 * settings, crash handling, the upload endpoint and licence adoption are set up before the
 * Avalonia desktop loop starts. A pending update is applied after that loop ends.
 */
using System;
using Avalonia;
using Avalonia.Logging;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;
using Velopack;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Mosaic.Licensing;
using lorrira.Mosaic.UI.AvaloniaApp.Diagnostics;
using lorrira.Mosaic.UI.AvaloniaApp.Backend;
using lorrira.Mosaic.UI.AvaloniaApp.Updates;

namespace lorrira.Mosaic.UI.AvaloniaApp;

sealed class Program
{
  public const string AppName = "Rapid-Mosaic";

  [STAThread]
  public static void Main(string[] args)
  {
    // Velopack übernimmt Installation, Aktualisierung und Deinstallation;
    // auf Windows setzen bzw. entfernen die Haken die Dateiverknüpfung.
    VelopackApp build = VelopackApp.Build();
    if (OperatingSystem.IsWindows())
      build.OnAfterInstallFastCallback(_ => FileAssociation.Register())
        .OnAfterUpdateFastCallback(_ => FileAssociation.Register())
        .OnBeforeUninstallFastCallback(_ => FileAssociation.Unregister());
    // Run comes before all other setup so that Velopack's hook invocations are handled first,
    // including the Windows file-association callbacks registered above.
    build.Run();

    lorrira.Mosaic.Defines.MosaicDefines.AppName = AppName;
    PortableSettingsProvider.SetAppDataFolder(lorrira.Mosaic.Defines.MosaicDefines.AppDataFolder);
    ErrorReportFlow.InstallCrashHandler();
    ProgramConfig.UserAgentSuffix = DesktopApi.UserAgentSuffix;
    RapidUploadHelper.UploadUrl = $"{DesktopApi.Host}/api/v1/mosaic/desktop/uploads";
    LicenseManager.AdoptLegacyLicense();
    BuildAvaloniaApp()
      .StartWithClassicDesktopLifetime(args);

    // StartWithClassicDesktopLifetime blocks until the desktop lifetime ends, so this runs only
    // after the app has shut down.
    AppUpdater.ApplyPendingUpdateOnExit();
  }

  // Avalonias CLI-/Designer-Tooling sucht diese Methode und probiert das AppBuilder damit aus.
  public static AppBuilder BuildAvaloniaApp()
    => AppBuilder.Configure<App>()
      .UsePlatformDetect()
      .WithInterFont()
      .LogToTrace(LogEventLevel.Warning);
}
