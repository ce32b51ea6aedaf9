/*
 * Runs the desktop startup: it points the log file at the cache folder, picks the UI language from
 * the system culture on a first run, then shows the main window bound to a new view model and
 * installs the UI error handler. Other lifetimes skip all of this and only reach the base call.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using lorrira.Mosaic;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.UI.AvaloniaApp.Diagnostics;
using lorrira.Mosaic.UI.AvaloniaApp.ViewModels;
using lorrira.Mosaic.UI.AvaloniaApp.Views;
using System;
using System.IO;
using System.Globalization;

namespace lorrira.Mosaic.UI.AvaloniaApp;

public class App : Application
{
  public override void Initialize()
  {
    AvaloniaXamlLoader.Load(this);
  }

  public override void OnFrameworkInitializationCompleted()
  {
    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
    {
      ConfigureLogger();
      ConfigureDefaultLanguage();
      var viewModel = new MainWindowViewModel();
      desktop.MainWindow = new MainWindow
      {
        DataContext = viewModel,
      };
      ErrorReportFlow.InstallUiHandler();
    }

    base.OnFrameworkInitializationCompleted();
  }

  // Übernimmt beim ersten Start die Systemsprache, sofern die App sie führt.
  private static void ConfigureDefaultLanguage()
  {
    try
    {
      // Eine vorhandene Einstellungsdatei hat bereits eine Sprache festgelegt;
      // sie wird nicht überschrieben.
      if (PortableSettingsProvider.FileNameExists)
        return;

      // For example de-DE gives "de", el-GR gives "gr", zh-HK gives "zh-TW" and zh-CN stays "zh".
      string language = AppLanguage(CultureInfo.CurrentUICulture);
      var languages = LocalizationService.Instance.GetLanguages();
      // Only a tag found among the translations is adopted; otherwise the service keeps the
      // language it already has. Any exception is swallowed so that startup goes on.
      if (Array.IndexOf(languages, language) >= 0)
        LocalizationService.Instance.ActiveLanguage = language;
    }
    catch (Exception)
    {
    }
  }

  // Systemkultur auf die Sprachkennzeichen der Übersetzungen.
  private static string AppLanguage(CultureInfo culture) => culture.TwoLetterISOLanguageName switch
    {
    "el" => "gr",

    // Traditionelles Chinesisch (zh-TW, zh-HK, zh-MO, zh-Hant) erhält "zh-TW";
    // alles übrige Chinesisch bleibt bei "zh".
    "zh" when culture.Name is "zh-TW" or "zh-HK" or "zh-MO" ||
             culture.Name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) => "zh-TW",

    _ => culture.TwoLetterISOLanguageName
    };

  private static void ConfigureLogger()
  {
    try
    {
      // The folder is created if it is missing before the log path is set; if either step throws,
      // LogFileName stays unchanged and startup continues.
      string dir = MosaicDefines.CacheFolder;
      if (!Directory.Exists(dir))
        Directory.CreateDirectory(dir);
      Logger.LogFileName = Path.Combine(dir, "debug.log");
    }
    catch
    {
    }
  }
}
