/*
 * Backs the dialog shown after an error: it shows the report's id and title, lets the user copy
 * the id or save and view the report text, and gathers optional name, e-mail and description for
 * the injected send delegate. Each outcome goes to onResult, and CloseRequested asks the view to
 * close.
 */
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using lorrira.Mosaic.UI.AvaloniaApp.Diagnostics;
using lorrira.Mosaic.UI.AvaloniaApp.Updates;
using lorrira.Utils.Logging;

namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

/// Error report dialog: fixed "an error occurred" text up top, the report
/// view/export/copy actions, then the user's name/e-mail (pre-filled), a
/// description box, and finally the send buttons. Shows a "thank you" once
/// the report was sent and then closes.
public sealed class ErrorReportDialogViewModel : ViewModelBase
{
    private const string Subsystem = "ErrorReport";
    /// <summary>
    /// Pause between showing the thank-you state and raising CloseRequested after a successful
    /// send.
    /// </summary>
    private static readonly TimeSpan CloseAfterThanks = TimeSpan.FromSeconds(2);

    private readonly ErrorReport report;
    /// <summary>
    /// Receives trimmed name, e-mail and description; true means the report was delivered, while
    /// false or an exception counts as failure.
    /// </summary>
    private readonly Func<string?, string?, string?, Task<bool>> send;
    private readonly Action<ErrorReportResult> onResult;

    private string? name;
    private string? email;
    private string? description;
    private string? emailError;
    private bool isSending;
    private bool isSent;
    private bool hasSendFailed;

    /// "Avalonia.ErrorReport" texts.
    public LocalizationProvider Loc { get; } =
        new LocalizationProvider("Avalonia.ErrorReport");

    public ErrorReportDialogViewModel(ErrorReport report, string? name, string? email,
            Func<string?, string?, string?, Task<bool>> send, Action<ErrorReportResult> onResult)
    {
        this.report = report;
        this.name = name;
        this.email = email;
        this.send = send;
        this.onResult = onResult;
        // Declined is reported before the user does anything; Decline, a failed send and a
        // successful send each call onResult again with their own result.
        onResult(ErrorReportResult.Declined);
    }

    public Window? Host { get; set; }

    public event EventHandler? CloseRequested;

    public string WindowTitle => $"Rapid-Mosaic – {Loc["caption"].Trim()}";
    public string ErrorIdText => string.Format(Loc["lblErrorId"].Trim(), report.Id);

    /// "TypeName: message" - the exception type has to be readable so the
    /// user can pass a meaningful report on.
    public string ErrorTitle => string.IsNullOrWhiteSpace(report.ExceptionMessage)
        ? report.ExceptionType
        : $"{report.ExceptionType}: {report.ExceptionMessage}";

    public string? Name { get => name; set => SetProperty(ref name, value); }

    public string? Email
    {
        get => email;
        set
        {
            // Any real change of the address clears the previous validation message, so the error
            // does not linger while the user edits.
            if (SetProperty(ref email, value))
                EmailError = null;
        }
    }

    public string? Description { get => description; set => SetProperty(ref description, value); }

    public string? EmailError
    {
        get => emailError;
        private set
        {
            // HasEmailError is computed from this field, so the view is told about it together
            // with EmailError.
            if (SetProperty(ref emailError, value))
                OnPropertyChanged(nameof(HasEmailError));
        }
    }

    public bool HasEmailError => !string.IsNullOrEmpty(emailError);

    /// <summary>
    /// Each setter calls RaiseStateChanged only when SetProperty reports that the value actually
    /// changed.
    /// </summary>
    public bool IsSending { get => isSending; private set { if (SetProperty(ref isSending, value)) RaiseStateChanged(); } }
    public bool IsSent { get => isSent; private set { if (SetProperty(ref isSent, value)) RaiseStateChanged(); } }
    public bool HasSendFailed { get => hasSendFailed; private set { if (SetProperty(ref hasSendFailed, value)) RaiseStateChanged(); } }

    /// Hidden once the report was already delivered (thank-you screen).
    public bool ShowActions => !IsSent;

    /// The buttons are disabled while sending - they must not be clicked twice.
    public bool IsIdle => !IsSending;

    /// <summary>
    /// Sending wins over an earlier failure: while a retry runs the label reads btnSending, and
    /// after it fails it reads btnRetry.
    /// </summary>
    public string SendText => Loc[IsSending ? "btnSending" : (HasSendFailed ? "btnRetry" : "btnSend")].Trim();

    /// <summary>
    /// A new command is created on every get; because the lambda is async, Execute returns before
    /// the send finishes.
    /// </summary>
    public ICommand SendCommand => new RelayCommand(async () => await SendAsync());

    public ICommand DeclineCommand => new RelayCommand(() =>
    {
        onResult(ErrorReportResult.Declined);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    });

    public ICommand CopyIdCommand => new RelayCommand(async () =>
    {
        try
        {
            // Without a host window there is no clipboard, and copying silently does nothing.
            var clipboard = Host?.Clipboard;
            if (clipboard != null)
                await clipboard.SetTextAsync(report.Id);
        }
        catch (Exception ex)
        {
            Logger.Log(ex, LogType.FileLog, Subsystem, "Could not copy error id.");
        }
    });

    public ICommand SaveFileCommand => new RelayCommand(async () =>
    {
        try
        {
            if (Host == null) return;
            var provider = Host.StorageProvider;
            var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = "rapid-mosaic-error-" + report.Id + ".txt",
                DefaultExtension = "txt"
            });
            // A null file means the picker was cancelled; nothing is written then.
            if (file != null)
            {
                await using var stream = await file.OpenWriteAsync();
                // The writer is disposed before the stream, which flushes the text into it first.
                await using var writer = new StreamWriter(stream);
                await writer.WriteAsync(report.Text);
            }
        }
        catch (Exception ex)
        {
            Logger.Log(ex, LogType.FileLog, Subsystem, "Could not save error report as file.");
        }
    });

    public ICommand ShowReportCommand => new RelayCommand(async () =>
    {
        try
        {
            if (Host == null) return;
            var view = new Window
            {
                Title = Loc["titleReport"].Trim(),
                Icon = Host.Icon,
                Width = 760,
                Height = 560,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new TextBox
                {
                    Text = report.Text,
                    IsReadOnly = true,
                    AcceptsReturn = true,
                    FontFamily = new FontFamily("monospace"),
                    FontSize = 11,
                    Margin = new Avalonia.Thickness(12)
                }
            };
            // Modal over Host, so the command completes only after the report window is closed.
            await view.ShowDialog(Host);
        }
        catch (Exception ex)
        {
            Logger.Log(ex, LogType.FileLog, Subsystem, "Could not show error report.");
        }
    });

    private async Task SendAsync()
    {
        // Ignores calls while a send runs or after success, whatever the button state.
        if (IsSending || IsSent)
            return;

        // Missing or whitespace-only addresses become null or empty and are sent without
        // validation.
        string? mail = Email?.Trim();
        if (!string.IsNullOrEmpty(mail) && !Regex.IsMatch(mail, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            EmailError = Loc["msgInvalidEmail"].Trim();
            return;
        }

        IsSending = true;
        HasSendFailed = false;
        bool sent = false;
        try
        {
            sent = await send(Name?.Trim(), mail, Description?.Trim());
        }
        catch (Exception ex)
        {
            // A throwing send is logged and then handled exactly like a false result.
            Logger.Log(ex, LogType.FileLog, Subsystem, "Could not send error report.");
        }
        // Reset before the outcome branches so the buttons come back for a retry.
        IsSending = false;

        if (!sent)
        {
            onResult(ErrorReportResult.SendFailed);
            HasSendFailed = true;
            return;
        }

        onResult(ErrorReportResult.Sent);
        IsSent = true;
        await Task.Delay(CloseAfterThanks);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// ShowActions, IsIdle and SendText have no backing fields and are computed from the flags, so
    /// they are raised here by name.
    /// </summary>
    private void RaiseStateChanged()
    {
        OnPropertyChanged(nameof(ShowActions));
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(SendText));
    }
}
