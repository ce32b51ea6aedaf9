using System;
using lorrira.Utils.Logging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace lorrira.Mosaic.UI.AvaloniaApp;

// Verknüpfung der Mosaik-Datei: Doppelklick auf ein .rap im Dateimanager startet
// die Rapid-Mosaic, und ihr Icon gehört dazu.
//
// Die Registrierung gilt nur für den aktuellen Benutzer.
internal static class FileAssociation
{
  private const string Extension = ".rap";
  private const string ProgId = "RapidMosaic.MosaicFile";
  private const string Description = "Rapid-Mosaic mosaic image";

  [DllImport("shell32.dll")]
  private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

  /// <summary>
  /// Example: a BaseDirectory of C:\App\current\ resolves to C:\App, so the launcher is
  /// C:\App\Rapid-Mosaic.exe.
  /// </summary>
  private static string LauncherPath
  {
    get
    {
      // Der Starter liegt im übergeordneten Ordner des App-Verzeichnisses.
      string bundleDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
      return Path.Combine(bundleDir, Program.AppName + ".exe");
    }
  }

  public static void Register()
  {
    if (!OperatingSystem.IsWindows())
      return;
    try
    {
      // Gibt es den Starter, zeigt die Verknüpfung auf ihn, sonst auf die
      // laufende Executable.
      string launcher = File.Exists(LauncherPath) ? LauncherPath : Environment.ProcessPath ?? LauncherPath;

      // Writing under HKCU\Software\Classes affects only this user and needs no elevation.
      using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
      {
        key.SetValue("", Description);
        using (var icon = key.CreateSubKey("DefaultIcon"))
          icon.SetValue("", $"\"{launcher}\",0");
        using (var command = key.CreateSubKey(@"shell\open\command"))
          command.SetValue("", $"\"{launcher}\" \"%1\"");
      }
      // The extension is linked only after the ProgID key is fully written. If an earlier step
      // throws, .rap is left untouched.
      using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Extension))
        key.SetValue("", ProgId);
      // The shell caches associations. Without this notification, icons and the open command may
      // not change until Explorer restarts.
      NotifyShell();
    }
    catch (Exception exception)
    {
      // Errors are only logged, so the install and update hooks still finish.
      Logger.Log(exception, LogType.LogError, nameof(FileAssociation), "Verknüpfung .rap nicht gesetzt");
    }
  }

  public static void Unregister()
  {
    if (!OperatingSystem.IsWindows())
      return;
    try
    {
      // "false" makes a missing key a no-op, so a repeated uninstall does not throw.
      Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ProgId, false);

      // Die Erweiterung nur freigeben, wenn sie noch auf diese Programmkennung
      // zeigt — eine andere Anwendung könnte sie inzwischen übernommen haben.
      using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + Extension, true);
      // A missing .rap key gives null here, so nothing is deleted. Only the default value is
      // removed; the key itself stays.
      if ((key?.GetValue("") as string) == ProgId)
        key.DeleteValue("", false);
      NotifyShell();
    }
    catch (Exception exception)
    {
      Logger.Log(exception, LogType.LogError, nameof(FileAssociation), "Verknüpfung .rap nicht entfernt");
    }
  }

  /// <summary>
  /// SHCNE_ASSOCCHANGED is sent with no items and flags 0.
  /// </summary>
  [SupportedOSPlatform("windows")]
  private static void NotifyShell() =>
    SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, IntPtr.Zero, IntPtr.Zero);
}
