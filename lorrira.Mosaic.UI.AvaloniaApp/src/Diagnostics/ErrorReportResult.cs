namespace lorrira.Mosaic.UI.AvaloniaApp.Diagnostics;

/// <summary>Outcome of the error report dialog.</summary>
public enum ErrorReportResult
{
    /// <summary>Closed without sending.</summary>
    Declined,
    /// <summary>Sending was tried and failed.</summary>
    SendFailed,
    /// <summary>The backend accepted the report.</summary>
    Sent
}
