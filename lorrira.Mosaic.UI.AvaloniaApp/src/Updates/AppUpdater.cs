using System.Reflection;
using lorrira.Mosaic.Defines;
using lorrira.Mosaic.Licensing;
using lorrira.Mosaic.UI.AvaloniaApp.Backend;
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.DependencyInjection;
using lorrira.Utils.Localization;
using lorrira.Utils.Logging;
using lorrira.Utils.UI;
using Velopack;
using Velopack.Locators;
using lorrira.Utils.Updates;

namespace lorrira.Mosaic.UI.AvaloniaApp.Updates;

/// <summary>
/// Checks for updates on demand and, when the app was installed through Velopack,
/// downloads and applies them.
/// </summary>
/// <remarks>
/// <see cref="CheckAsync"/> returns the check result plus an optional update. The same call
/// works with and without Velopack: <c>Info</c> is <see langword="null"/> whenever there is nothing
/// to install (no Velopack installation, or no newer version). <see cref="Install"/> then
/// either installs the update or falls back to the download page.
/// </remarks>
internal static class AppUpdater
{
    private const string LocSection = "Avalonia.UpdateDialog";

    private const string UpdateLocSection = "Utils.Update";

    // Fires when LastUpdateCheck changed.
    public static event EventHandler? LastCheckChanged;

    /// <summary>
    /// Created on first access of Manager and kept; ApplyPendingUpdateOnExit reads this field
    /// directly so that exit never constructs a manager.
    /// </summary>
    private static UpdateManager? manager;
    /// <summary>
    /// Set only after a background download finished, so exit applies only a complete download.
    /// </summary>
    private static UpdateInfo? pendingUpdate;
    /// <summary>
    /// Cached release record; CheckAsync reuses it instead of a second request and clears it when
    /// it holds no data.
    /// </summary>
    private static ReleaseResponse? latestRelease;

    /// <summary>Update feed url, taken from the assembly metadata at build time.</summary>
    private static string? FeedUrl => typeof(AppUpdater).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "UpdateUrl")?.Value;

    private static UpdateManager? Manager
    {
        // A dev build carries no feed url; the manager is created lazily.
        get
        {
            if (manager == null && !string.IsNullOrEmpty(FeedUrl))
                manager = new UpdateManager(FeedUrl);
            // Returns null for a dev build and for a manager that is not a Velopack installation,
            // so every caller treats both the same.
            return manager?.IsInstalled == true ? manager : null;
        }
    }

    /// <summary>Whether there is an installation that the update mechanism manages.</summary>
    public static bool IsVelopackInstalled => Manager != null;

    /// <summary>
    /// Fetches the newest release record. Where no updater works (mac), offers the download
    /// page when a newer version exists.
    /// </summary>
    public static async Task CheckLatestReleaseAsync(ProgramConfig config)
    {
        ReleaseResponse? release = await DesktopApi.GetLatestReleaseAsync(config);
        if (release?.Data != null)
        {
            latestRelease = release;
            // Velopack installs stamp the check in their own paths, so only non-Velopack checks
            // are stamped here, and only on a usable response.
            if (!IsVelopackInstalled && config.CheckForUpdates)
                MarkChecked(config);
        }
        // Velopack installs are handled by the updater; mac has no working updater, so
        // the newer download is offered instead.
        if (IsVelopackInstalled || !config.CheckForUpdates || !DesktopApi.Package.StartsWith("mac", StringComparison.Ordinal)
            || NewerVersion(release) is not { } available)
            return;
        if (DependencyResolver.Instance.Resolve<IMessageBox>().Show(string.Format(Loc(LocSection, "msgNewVersionAvailable"), available),
            Loc(LocSection, "msgNewVersionAvailableCaption"), IndependentMessageBoxButtons.YesNo, IndependentMessageBoxIcon.Information) == IndependentDialogResult.Yes)
            DesktopApi.OpenLink("download", config);
    }

    /// <summary>
    /// Quiet check right after startup; a found update is downloaded but applied only
    /// when the app exits. Failures are logged and otherwise ignored - the app starts either way.
    /// </summary>
    public static async Task CheckInBackgroundAsync(ProgramConfig config)
    {
        try
        {
            // Nothing to do without a Velopack installation; the check is not stamped then.
            if (Manager is not { } mgr)
                return;
            UpdateInfo? info = await mgr.CheckForUpdatesAsync();
            // Stamped before the null test so "no update" also counts as a completed check.
            MarkChecked(config);
            if (info == null)
                return;
            await mgr.DownloadUpdatesAsync(info);
            // Recorded only after the download succeeded; an exception leaves it null and exit
            // skips applying.
            pendingUpdate = info;
            Logger.Log(LogType.Information, "Update", $"Version {DisplayVersion(info)} heruntergeladen, wird beim Beenden installiert");
        }
        catch (Exception e)
        {
            Logger.Log(e, LogType.Error, "Update", "Update-Prüfung beim Start fehlgeschlagen");
        }
    }

    /// <summary>Applies a finished background download silently. Called on exit.</summary>
    public static void ApplyPendingUpdateOnExit()
    {
        // Uses the field, not Manager, so no manager is created during shutdown.
        if (pendingUpdate == null || manager == null)
            return;
        try
        {
            // Silent and without restart because this runs as the app closes.
            manager.WaitExitThenApplyUpdates(pendingUpdate.TargetFullRelease, silent: true, restart: false);
        }
        catch (Exception e)
        {
            Logger.Log(e, LogType.Error, "Update", "Update konnte beim Beenden nicht installiert werden");
        }
    }

    /// <summary>
    /// The check result. <see cref="UpdateCheckResult.Info"/> is the Velopack update -
    /// it only exists for a Velopack installation and a newer release, so <see cref="Install"/>
    /// falls back to the download page when it is missing.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(ProgramConfig config)
    {
        // With Velopack, exceptions from the check propagate to the caller instead of being
        // treated as no update.
        if (Manager is { } mgr)
        {
            UpdateInfo? info = await mgr.CheckForUpdatesAsync();
            MarkChecked(config);
            return new UpdateCheckResult(info == null ? null : DisplayVersion(info), info);
        }
        // No Velopack installation: the release record is the only source, so a
        // failed request throws - it must not be mistaken for "up to date" (and stamped as checked).
        latestRelease ??= await DesktopApi.GetLatestReleaseAsync(config);
        // A failed or empty response must not be stamped as checked, so it throws and clears the
        // cache to retry next time.
        if (latestRelease?.Data == null)
        {
            latestRelease = null;
            throw new InvalidOperationException("releases/latest not reachable");
        }
        MarkChecked(config);
        return new UpdateCheckResult(NewerVersion(latestRelease)?.ToString(), null);
    }

    /// <summary>
    /// Null when either version fails to parse or the release is not newer, so an unparsable
    /// version never offers an update.
    /// </summary>
    private static Version? NewerVersion(ReleaseResponse? release) => Version.TryParse(release?.Data?.Version, out Version? latest)
                                                                      && Version.TryParse(MosaicDefines.GetActualAssemblyVersion(), out Version? current)
                                                                      && latest > current ? latest : null;

    /// <summary>Splits the Velopack patch number into the last two version groups.</summary>
    private static string DisplayVersion(UpdateInfo info)
    {
        SemanticVersion v = info.TargetFullRelease.Version;
        // The patch number carries two groups: patch 1203 in 4.5.1203 shows as 4.5.12.3.
        return $"{v.Major}.{v.Minor}.{v.Patch / 100}.{v.Patch % 100}";
    }

    /// <summary>Shows the download dialog and applies the update. Falls back to the download page when there is no update to install.</summary>
    public static void Install(UpdateCheckResult result, ProgramConfig config)
    {
        if (result.Info != null && Manager is { } mgr)
        {
            // Restart only after the dialog completed; cancel or a failed download leaves the
            // running version as it is.
            if (Download(mgr, result.Info))
                mgr.ApplyUpdatesAndRestart(result.Info.TargetFullRelease);
        }
        else
            DesktopApi.OpenLink("download", config);
    }

    private static void MarkChecked(ProgramConfig config)
    {
        // Saved right away so the timestamp survives an exit, then listeners refresh their
        // display.
        config.LastUpdateCheck = DateTime.Now;
        config.Save();
        LastCheckChanged?.Invoke(null, EventArgs.Empty);
    }

    // True when the dialog completed; false when the user cancelled or the download failed.
    private static bool Download(UpdateManager mgr, UpdateInfo info)
    {
        using CancellationTokenSource cancel = new();
        IDownloadDialog dialog = DependencyResolver.Instance.Resolve<IDownloadDialog>();
        Exception? error = null;
        dialog.ProgressBarValue = 0;

        void OnCancelClick(object? sender, EventArgs e) => cancel.Cancel();

        // async void as an event handler: every exception is caught inside so none escapes to the
        // UI thread.
        async void OnDialogLoad(object? sender, EventArgs e)
        {
            try
            {
                // Progress callbacks can arrive off the UI thread; the dialog's ProgressBarValue
                // setter receives them as given.
                await mgr.DownloadUpdatesAsync(info, p => dialog.ProgressBarValue = p, cancel.Token);
                dialog.CloseDialog(IndependentDialogResult.OK);
            }
            catch (Exception ex)
            {
                error = ex;
                // A failed download closes the dialog as Cancel, so the method returns false for
                // both failure and cancel.
                dialog.CloseDialog(IndependentDialogResult.Cancel);
            }
        }

        dialog.CancelClick += OnCancelClick;
        dialog.DialogLoad += OnDialogLoad;
        IndependentDialogResult result;
        try
        {
            result = dialog.ShowDownloadDialog(null);
        }
        finally
        {
            // Unsubscribed in finally because the dialog instance may be resolved again and would
            // otherwise run old handlers.
            dialog.CancelClick -= OnCancelClick;
            dialog.DialogLoad -= OnDialogLoad;
        }
        // Errors caused by the user's cancel are not reported as failures.
        if (error != null && !cancel.IsCancellationRequested)
        {
            Logger.Log(error, LogType.Error, "Update", "Download des Updates fehlgeschlagen");
            DependencyResolver.Instance.Resolve<IMessageBox>().Show(string.Format(Loc(UpdateLocSection, "dlgDownloadErrorText"), error.Message),
                Loc(UpdateLocSection, "dlgDownloadErrorCaption"), IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.Error);
        }
        return result == IndependentDialogResult.OK;
    }

    private static string Loc(string section, string key)
    {
        // Trimmed because localized strings may carry surrounding whitespace.
        return LocalizationService.Instance.GetString(section, key).Trim();
    }
}

/// <summary>
/// AvailableVersion is null when up to date; Info is set only for an installable Velopack update.
/// </summary>
internal sealed record UpdateCheckResult(string? AvailableVersion, UpdateInfo? Info);
