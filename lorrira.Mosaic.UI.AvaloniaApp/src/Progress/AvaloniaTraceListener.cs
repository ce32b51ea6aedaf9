/*
 * Forwards trace output to a caller-supplied text callback, posting each append onto the Avalonia
 * UI thread so trace writes from any thread reach the display only there.
 */
using System;
using System.Diagnostics;
using Avalonia.Threading;

namespace lorrira.Mosaic.UI.AvaloniaApp.Progress;

/// <summary>
/// Trace-Listener, der jeden Eintrag auf dem UI-Thread an die Anzeige anhängt.
/// </summary>
public sealed class AvaloniaTraceListener : TraceListener
{
  private readonly Action<string> append;

  public AvaloniaTraceListener(Action<string> append)
  {
    this.append = append;
  }

  public override void Write(string message)
  {
    // Empty or null text is dropped here, whereas WriteLine still posts a bare line break.
    if (string.IsNullOrEmpty(message)) return;
    Dispatcher.UIThread.Post(() => this.append(message));
  }

  public override void WriteLine(string message)
  {
    // A null message becomes an empty line.
    var full = (message ?? string.Empty) + Environment.NewLine;
    Dispatcher.UIThread.Post(() => this.append(full));
  }
}
