/*
 * Opens files and reveals them in the platform's file manager. Each request runs on a thread-pool
 * task that is not awaited, so callers return at once and failures only reach the log at
 * Information level. Windows uses Explorer and shell execute and macOS uses open. Other systems
 * try the FileManager1 D-Bus call and fall back to xdg-open on the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using lorrira.Utils.Logging;

namespace lorrira.Mosaic.UI.AvaloniaApp;

public static class FileManager
{
  public static void ShowInFolder(string path)
  {
    _ = Task.Run(() =>
    {
      try
      {
        // GetDirectoryName gives null for a root path, and then the path itself is opened. A
        // missing file opens its folder instead of selecting the file.
        string directory = Path.GetDirectoryName(path) ?? path;
        bool exists = File.Exists(path);
        if (OperatingSystem.IsWindows())
          Start("explorer.exe", exists ? new[] { "/select," + path } : new[] { directory });
        else if (OperatingSystem.IsMacOS())
          Start("open", exists ? new[] { "-R", path } : new[] { directory });
        else if (!exists || !ShowItemLinux(path))
          Start("xdg-open", new[] { directory });
      }
      catch (Exception exception)
      {
        Logger.Log(exception, LogType.Information, nameof(FileManager), $"Ordner von '{path}' nicht zu öffnen.");
      }
    });
  }

  // Öffnet die Datei mit dem vom System dafür bestimmten Programm.
  // Fehlt die Datei, passiert nichts.
  public static void Open(string path)
  {
    _ = Task.Run(() =>
    {
      try
      {
        if (!File.Exists(path))
          return;
        if (OperatingSystem.IsWindows())
        {
          // Shell execute lets Windows pick the program registered for the file type.
          var info = new ProcessStartInfo(path) { UseShellExecute = true };
          using var process = Process.Start(info);
        }
        else
          Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", new[] { path });
      }
      catch (Exception exception)
      {
        Logger.Log(exception, LogType.Information, nameof(FileManager), $"'{path}' nicht zu öffnen.");
      }
    });
  }

  private static bool ShowItemLinux(string path)
  {
    try
    {
      var info = new ProcessStartInfo("dbus-send")
      {
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      };
      // The file is passed as a file URI with an empty startup id. A relative path makes the Uri
      // constructor throw, so the method returns false and the caller falls back to xdg-open.
      string[] arguments =
      {
        "--session",
        "--print-reply",
        "--dest=org.freedesktop.FileManager1",
        "--type=method_call",
        "/org/freedesktop/FileManager1",
        "org.freedesktop.FileManager1.ShowItems",
        "array:string:" + new Uri(path).AbsoluteUri,
        "string:",
      };
      foreach (string argument in arguments)
        info.ArgumentList.Add(argument);
      using var process = Process.Start(info);
      // Only exit code 0 within three seconds counts as success.
      return process != null && process.WaitForExit(3000) && process.ExitCode == 0;
    }
    catch (Exception)
    {
      return false;
    }
  }

  private static void Start(string fileName, IEnumerable<string> arguments)
  {
    // Each argument goes into ArgumentList without a shell, so paths with spaces or quotes arrive
    // intact. The started process is not waited for.
    var info = new ProcessStartInfo(fileName)
    {
      UseShellExecute = false,
    };
    foreach (string argument in arguments)
      info.ArgumentList.Add(argument);
    using var process = Process.Start(info);
  }
}
