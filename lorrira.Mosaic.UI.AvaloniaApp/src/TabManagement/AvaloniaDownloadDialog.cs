/*
 * Shows a modal download-progress window over the main window and lets other code drive it while
 * it is open. The ProgressBarValue, ProgressBarStyle and CancelButtonEnabled setters store the
 * value at once and post the matching control update to the UI thread. A cancel press is passed on
 * as CancelClick. CloseDialog sets the result and closes the window. ShowDownloadDialog builds the
 * window, raises DialogLoad and DialogClosing around its lifetime, then drops its control
 * references and returns the stored result, which is Cancel unless CloseDialog set another.
 */
using System;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using lorrira.Utils.Localization;
using lorrira.Utils.UI;
using lorrira.Utils.Updates;

namespace lorrira.Mosaic.UI.AvaloniaApp.TabManagement;

/// <summary>
///     <see cref="IDownloadDialog"/> for Avalonia. Shown modally against the owner window.
/// </summary>
public sealed class AvaloniaDownloadDialog : IDownloadDialog
{
    private const string LocSection = "Utils.Update.DownloadDialog";

    /// <summary>
    /// These controls exist only while a dialog is shown. They are null before BuildDialog runs and
    /// are cleared again when ShowDownloadDialog returns, so a posted setter update finds nothing
    /// to change at those times.
    /// </summary>
    private Window? dialog;
    private ProgressBar? progressBar;
    private Button? cancelButton;

    /// <summary>
    /// Reset to Cancel at the start of every show; only CloseDialog stores a different value.
    /// </summary>
    private IndependentDialogResult result = IndependentDialogResult.Cancel;
    /// <summary>
    /// These backing values live on with no window open, so settings made before ShowDownloadDialog
    /// are applied when BuildDialog creates the controls.
    /// </summary>
    private bool cancelButtonEnabled = true;
    private IndependentProgressBarStyle progressStyle = IndependentProgressBarStyle.Continuous;
    private int progressValue;

    private DispatcherFrame? frame;

    /// <summary>Resolves the UI thread's top-level window. Set once from <c>TabLayoutControl</c>.</summary>
    public Func<Window>? OwnerProvider { get; set; }

    public event EventHandler? CancelClick;
    public event EventHandler? DialogClosing;
    public event EventHandler? DialogLoad;

    public bool CancelButtonEnabled
    {
        get => cancelButtonEnabled;
        set
        {
            cancelButtonEnabled = value;
            // The getter sees the new value at once, while the control changes later on the UI
            // thread; Post lets the setter be called from any thread.
            Dispatcher.UIThread.Post(() =>
            {
                if (cancelButton is not null)
                {
                    cancelButton.IsEnabled = value;
                }
            });
        }
    }

    public IndependentProgressBarStyle ProgressBarStyle
    {
        get => progressStyle;
        set
        {
            progressStyle = value;
            Dispatcher.UIThread.Post(() =>
            {
                if (progressBar is not null)
                {
                    // Marquee maps to an indeterminate bar; every other style shows the numeric
                    // value.
                    progressBar.IsIndeterminate = value == IndependentProgressBarStyle.Marquee;
                }
            });
        }
    }

    public int ProgressBarValue
    {
        get => progressValue;
        set
        {
            progressValue = value;
            Dispatcher.UIThread.Post(() =>
            {
                if (progressBar is not null)
                {
                    // The value is not clamped here; the bar built in BuildDialog has a range of 0
                    // to 100.
                    progressBar.Value = value;
                }
            });
        }
    }

    public IndependentDialogResult ShowDownloadDialog(IInvokeable owner)
    {
        Window? mainWindow = OwnerProvider?.Invoke();
        if (mainWindow is null)
        {
            // Without an owner window nothing is shown and the call reports Cancel.
            return IndependentDialogResult.Cancel;
        }

        result = IndependentDialogResult.Cancel;

        dialog = BuildDialog();

        // Fire DialogLoad once the dialog has actually been shown.
        dialog.Opened += (_, _) => DialogLoad?.Invoke(this, EventArgs.Empty);
        dialog.Closing += (_, _) => DialogClosing?.Invoke(this, EventArgs.Empty);

        // ShowDialog returns a Task. If we're on the UI thread, push a nested dispatcher frame so input keeps flowing on the
        // owner window while ours is open.
        Task showTask = dialog.ShowDialog(mainWindow);
        if (Dispatcher.UIThread.CheckAccess())
        {
            frame = new DispatcherFrame();
            // The nested frame runs until the ShowDialog task completes when the window closes,
            // and PushFrame returns then.
            showTask.GetAwaiter().OnCompleted(() => frame.Continue = false);
            Dispatcher.UIThread.PushFrame(frame);
        }

        // Once these are null, later posted setter updates and CloseDialog calls do nothing.
        dialog = null;
        progressBar = null;
        cancelButton = null;
        frame = null;
        return result;
    }

    public void CloseDialog(IndependentDialogResult dialogResult)
    {
        // The result is stored before the close is posted, so ShowDownloadDialog reads the new
        // value after the frame ends.
        result = dialogResult;
        Dispatcher.UIThread.Post(() => dialog?.Close());
    }

    public void DoEvents()
    {
        // Runs the queued dispatcher jobs, including posted progress and button updates, before
        // returning.
        Dispatcher.UIThread.RunJobs();
    }

    private Window BuildDialog()
    {
        string title = SafeLoc("dlgTitle", "Download");
        string message = SafeLoc("labelMain1", "Die Datei wird herunter geladen. Bitte warten Sie, bis der Download beendet wurde.");
        // Ampersands are removed from the caption, so "&Abbrechen" shows as "Abbrechen".
        string cancelText = SafeLoc("btnCancel", "Abbrechen").Replace("&", string.Empty);

        progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 20,
            Value = progressValue,
            IsIndeterminate = progressStyle == IndependentProgressBarStyle.Marquee,
        };

        cancelButton = new Button
        {
            Content = cancelText,
            MinWidth = 100,
            HorizontalAlignment = HorizontalAlignment.Right,
            IsEnabled = cancelButtonEnabled,
        };
        cancelButton.Click += (_, _) => CancelClick?.Invoke(this, EventArgs.Empty);

        var dlg = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        dlg.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                progressBar,
                cancelButton,
            },
        };

        return dlg;
    }

    private static string SafeLoc(string key, string fallback)
    {
        try
        {
            string value = LocalizationService.Instance.GetString(LocSection, key);
            // A missing or empty translation, or any exception from the lookup, falls back to the
            // built-in text; found text is trimmed.
            return string.IsNullOrEmpty(value) ? fallback : value.Trim();
        }
        catch
        {
            return fallback;
        }
    }
}
