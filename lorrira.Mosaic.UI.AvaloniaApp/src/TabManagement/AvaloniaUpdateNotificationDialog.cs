/*
 * Asks the user whether to install a newer version and returns Yes, Retry for remind-later, or
 * Cancel. The localized message names both the new and the current version. Calls from other
 * threads are marshaled onto the UI thread and block the caller. On the UI thread a nested
 * dispatcher frame waits for the dialog task. RemindButtonVisible is read at each call to decide
 * whether the middle button appears.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;

using lorrira.Utils.Localization;
using lorrira.Utils.UI;
using lorrira.Utils.Updates;

namespace lorrira.Mosaic.UI.AvaloniaApp.TabManagement;

/// <summary>
///     <see cref="IUpdateNotificationDialog"/> for Avalonia. Button captions come from the
///     <c>Utils.Update.NotificationDialog</c> section; the main label and dialog title come from
///     <c>Avalonia.UpdateDialog</c> in the UI's translation file.
/// </summary>
public sealed class AvaloniaUpdateNotificationDialog : IUpdateNotificationDialog
{
    private const string LocSection = "Utils.Update.NotificationDialog";
    private const string AvaloniaSection = "Avalonia.UpdateDialog";

    /// <summary>Resolves the app's main window. Set once from <c>TabLayoutControl</c>.</summary>
    public Func<Window>? OwnerProvider { get; set; }

    /// <summary>
    ///     Whether the "Remind later" button is visible.
    /// </summary>
    public bool RemindButtonVisible { get; set; }

    public IndependentDialogResult NotificateAboutNewVersion(IInvokeable owner, string newVersion, string currentVersion)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The window is built on the UI thread; the calling thread blocks for the answer.
            return Dispatcher.UIThread.InvokeAsync(() => NotificateAboutNewVersion(owner, newVersion, currentVersion))
                .GetAwaiter()
                .GetResult();
        }

        Window? mainWindow = OwnerProvider?.Invoke();
        if (mainWindow is null)
        {
            // Without an owner window nothing is shown and the caller gets Cancel.
            return IndependentDialogResult.Cancel;
        }

        Task<IndependentDialogResult> showTask = ShowAsync(mainWindow, newVersion, currentVersion, RemindButtonVisible);
        if (Dispatcher.UIThread.CheckAccess())
        {
            // Same nested-frame trick as AvaloniaMessageBox: keep the owner's input pumping while this dialog is open.
            var frame = new DispatcherFrame();
            showTask.GetAwaiter().OnCompleted(() => frame.Continue = false);
            Dispatcher.UIThread.PushFrame(frame);
        }

        return showTask.GetAwaiter().GetResult();
    }

    private static async Task<IndependentDialogResult> ShowAsync(Window owner, string newVersion, string currentVersion, bool remindVisible)
    {
        // Cancel is also the result when the window is closed without pressing a button.
        IndependentDialogResult result = IndependentDialogResult.Cancel;

        string yesText = SafeLoc(LocSection, "btnYes", "Ja");
        string cancelText = SafeLoc(LocSection, "btnCancel", "Abbrechen");
        string remindText = SafeLoc(LocSection, "btnRemind", "In 7 Tagen erinnern...");
        string dialogTitle = SafeLoc(AvaloniaSection, "dlgTitle", "Update verfügbar");
        // The template receives the new version as {0} and the current version as {1}, so "2.1"
        // and "2.0" fill the message in that order.
        string message = string.Format(
            SafeLoc(AvaloniaSection, "labelMain", "Eine neue Version ({0}) ist verfügbar. Aktuelle Version: {1}. Wollen Sie das Update jetzt installieren?"),
            newVersion,
            currentVersion);

        var dialog = new Window
        {
            Title = dialogTitle,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
        };

        // IsDefault lets Enter trigger Yes, and IsCancel on the cancel button lets Escape trigger
        // it. Ampersands are removed from all three captions.
        var yesButton = new Button
        {
            Content = yesText.Replace("&", string.Empty),
            MinWidth = 100,
            IsDefault = true,
        };
        yesButton.Click += (_, _) =>
        {
            result = IndependentDialogResult.Yes;
            dialog.Close();
        };
        buttonRow.Children.Add(yesButton);

        // The buttons are added in the order Yes, the optional remind button, then Cancel, and the
        // row is right-aligned.
        if (remindVisible)
        {
            var remindButton = new Button
            {
                Content = remindText.Replace("&", string.Empty),
                MinWidth = 160,
            };
            remindButton.Click += (_, _) =>
            {
                // The remind-later choice is reported as Retry.
                result = IndependentDialogResult.Retry;
                dialog.Close();
            };
            buttonRow.Children.Add(remindButton);
        }

        var cancelButton = new Button
        {
            Content = cancelText.Replace("&", string.Empty),
            MinWidth = 100,
            IsCancel = true,
        };
        cancelButton.Click += (_, _) =>
        {
            result = IndependentDialogResult.Cancel;
            dialog.Close();
        };
        buttonRow.Children.Add(cancelButton);

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 20,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14 },
                buttonRow,
            },
        };

        await dialog.ShowDialog(owner);
        return result;
    }

    private static string SafeLoc(string section, string key, string fallback)
    {
        try
        {
            string value = LocalizationService.Instance.GetString(section, key);
            // An empty or failing lookup falls back to the built-in text; found text is trimmed.
            return string.IsNullOrEmpty(value) ? fallback : value.Trim();
        }
        catch
        {
            return fallback;
        }
    }
}
