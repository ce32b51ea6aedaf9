using System;
using Avalonia.Threading;
using lorrira.Utils.CommandLine;

namespace lorrira.Mosaic.UI.AvaloniaApp.Progress;

/// <summary>
/// Avalonia-Fortschrittsanzeige auf Basis von <see cref="ConsoleProgress"/>.
/// Alle Änderungen gehen als Rückrufe über den UI-Thread an die Ansicht;
/// <see cref="RequestCancel"/> merkt den Abbruch vor und beendet den Lauf.
/// </summary>
public sealed class AvaloniaProgress : ConsoleProgress
{
  private bool cancelRequested;

  /// <summary>Aktuelle Position (0 beim Start und Zurücksetzen).</summary>
  public Action<double> ValueChanged { get; set; }

  /// <summary>Maximum: count, wenn count &gt; 0, sonst 100.</summary>
  public Action<double> MaximumChanged { get; set; }

  /// <summary>true, wenn count &lt;= 0 — für die unbestimmte Fortschrittsanzeige.</summary>
  public Action<bool> IsIndeterminateChanged { get; set; }

  /// <summary>Meldungstext zur Anzeige.</summary>
  public Action<string> MessageChanged { get; set; }

  /// <summary>Zeitangabe zur Anzeige.</summary>
  public Action<string> TimeLabelChanged { get; set; }

  /// <inheritdoc/>
  protected override int UpdateInterval => 100;

  /// <summary>true sobald <see cref="RequestCancel"/> aufgerufen wurde</summary>
  public bool IsCancelRequested => cancelRequested;


  /// <summary>
  /// Fordert einen Abbruch an — merkt ihn vor und beendet den Lauf.
  /// </summary>
  public void RequestCancel()
  {
    // The flag is set before Terminate so a later InitStart still sees the cancel.
    cancelRequested = true;
    Terminate();
  }

  /// <summary>Setzt den Abbruchwunsch zurück und beendet den Lauf.</summary>
  public void Reset()
  {
    cancelRequested = false;
    End();
  }

  /// <inheritdoc/>
  public override void Display(string message)
  {
    base.Display(message);
    if (!string.IsNullOrEmpty(message))
      Post(() => MessageChanged?.Invoke(message));
  }

  /// <inheritdoc/>
  public override void InitStart(string message, long count)
  {
    base.InitStart(message, count);
    // A cancel requested before this run started terminates the new run immediately.
    if (cancelRequested) IsTerminated = true;

    bool indeterminate = count <= 0;
    // With no known count the bar runs 0..100 in indeterminate mode, e.g. count 0 gives maximum
    // 100.
    double max = indeterminate ? 100 : count;
    Post(() =>
    {
      MaximumChanged?.Invoke(max);
      ValueChanged?.Invoke(0);
      IsIndeterminateChanged?.Invoke(indeterminate);
      if (!string.IsNullOrEmpty(message))
        MessageChanged?.Invoke(message);
      TimeLabelChanged?.Invoke(string.Empty);
    });
  }

  /// <inheritdoc/>
  public override void End(string message)
  {
    base.End(message);
    PostReset();
  }

  /// <inheritdoc/>
  public override void Terminate()
  {
    base.Terminate();
    PostReset();
  }

  /// <summary>Fortschritt auf den UI-Thread geben</summary>
  protected override void UpdateProgress(string timeLabel, string message)
  {
    // Position and count are copied now because the posted lambda runs later while the fields keep
    // changing.
    long pos = position;
    long total = count;

    Post(() =>
    {
      // In indeterminate mode the value is not moved.
      if (total > 0) ValueChanged?.Invoke(pos);
      if (!string.IsNullOrEmpty(timeLabel)) TimeLabelChanged?.Invoke(timeLabel);
      if (!string.IsNullOrEmpty(message)) MessageChanged?.Invoke(message);
    });
  }

  private void PostReset()
  {
    Post(() =>
    {
      // The reset leaves the bar determinate at 0 of 100 with empty texts.
      IsIndeterminateChanged?.Invoke(false);
      ValueChanged?.Invoke(0);
      MaximumChanged?.Invoke(100);
      TimeLabelChanged?.Invoke(string.Empty);
      MessageChanged?.Invoke(string.Empty);
    });
  }

  private static void Post(Action action) =>
    Dispatcher.UIThread.Post(action);
}
