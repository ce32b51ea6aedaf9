/*
 * Shows a modal message box with localized buttons over the main window and returns the result of
 * the button pressed. Every call is first brought onto the UI thread, where the window is built
 * and Show waits in a nested dispatcher frame until the dialog task completes. The shorter Show
 * overloads pass an empty caption, the OK button set and no icon. If no window can be shown, or
 * the box is closed without a button, the result is the default for the button set from
 * DefaultFor.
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

namespace lorrira.Mosaic.UI.AvaloniaApp.TabManagement;

/// <summary>
///     <see cref="IMessageBox"/> for Avalonia. Shown modally against the app's main window. Button captions, titles and
///     messages come through the standard <see cref="LocalizationService"/> from the UI's own translation file.
/// </summary>
public sealed class AvaloniaMessageBox : IMessageBox
{
    /// <summary>Resolves the app's main window. Set once from <c>TabLayoutControl</c> after the window exists.</summary>
    public Func<Window>? OwnerProvider { get; set; }

    public IndependentDialogResult Show(string text)
    {
        return Show(text, string.Empty, IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.None);
    }

    public IndependentDialogResult Show(string text, string caption)
    {
        return Show(text, caption, IndependentMessageBoxButtons.OK, IndependentMessageBoxIcon.None);
    }

    public IndependentDialogResult Show(string text, string caption, IndependentMessageBoxButtons buttons)
    {
        return Show(text, caption, buttons, IndependentMessageBoxIcon.None);
    }

    public IndependentDialogResult Show(string text, string caption, IndependentMessageBoxButtons buttons, IndependentMessageBoxIcon icon)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // A call from another thread re-enters Show on the UI thread and blocks the caller
            // until the user answers.
            return Dispatcher.UIThread.InvokeAsync(() => Show(text, caption, buttons, icon))
                .GetAwaiter()
                .GetResult();
        }

        Window? owner = OwnerProvider?.Invoke();
        if (owner is null)
        {
            // Without an owner nothing is shown and the button set's default is returned, for
            // example No for YesNo.
            return DefaultFor(buttons);
        }

        // ShowDialog returns a Task. If we're on the UI thread, push a nested dispatcher frame so input keeps flowing
        // on the owner window while ours is open; off the UI thread, just block.
        Task<IndependentDialogResult> showTask = ShowDialogAsync(text, caption, buttons, owner);
        // After the marshaling above this is always true here. The frame runs until the dialog
        // closes, so GetResult below returns a finished result.
        if (Dispatcher.UIThread.CheckAccess())
        {
            var frame = new DispatcherFrame();
            showTask.GetAwaiter().OnCompleted(() => frame.Continue = false);
            Dispatcher.UIThread.PushFrame(frame);
        }

        return showTask.GetAwaiter().GetResult();
    }

    private static async Task<IndependentDialogResult> ShowDialogAsync(
        string text,
        string caption,
        IndependentMessageBoxButtons buttons,
        Window owner)
    {
        // Starting from the default means that closing the window by its frame rather than a
        // button returns, for example, Cancel for OKCancel.
        IndependentDialogResult result = DefaultFor(buttons);

        var dialog = new Window
        {
            Title = string.IsNullOrEmpty(caption) ? " " : caption,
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

        foreach ((string label, IndependentDialogResult dlgResult) in ButtonsFor(buttons))
        {
            var button = new Button
            {
                Content = label,
                MinWidth = 80,
            };
            // Each handler captures its own pair's result. A click stores it and closes the
            // window, which completes ShowDialog.
            button.Click += (_, _) =>
            {
                result = dlgResult;
                dialog.Close();
            };
            buttonRow.Children.Add(button);
        }

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 20,
            Children =
            {
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                buttonRow,
            },
        };

        await dialog.ShowDialog(owner);
        return result;
    }

    private static (string, IndependentDialogResult)[] ButtonsFor(IndependentMessageBoxButtons buttons)
    {
        string okText = SafeLoc("btnOK", "OK");
        string cancelText = SafeLoc("btnCancel", "Abbrechen");
        string yesText = SafeLoc("btnYes", "Ja");
        string noText = SafeLoc("btnNo", "Nein");

        // The tuple order is the left-to-right button order. Captions are looked up again on every
        // call.
        return buttons switch
        {
            IndependentMessageBoxButtons.OK => new[] { (okText, IndependentDialogResult.OK) },
            IndependentMessageBoxButtons.OKCancel => new[] { (okText, IndependentDialogResult.OK), (cancelText, IndependentDialogResult.Cancel) },
            IndependentMessageBoxButtons.YesNo => new[] { (yesText, IndependentDialogResult.Yes), (noText, IndependentDialogResult.No) },
            IndependentMessageBoxButtons.YesNoCancel => new[] { (yesText, IndependentDialogResult.Yes), (noText, IndependentDialogResult.No), (cancelText, IndependentDialogResult.Cancel) },
            _ => new[] { (okText, IndependentDialogResult.OK) },
        };
    }

    private static string SafeLoc(string key, string fallback)
    {
        try
        {
            string value = LocalizationService.Instance.GetString("Avalonia.MessageBox", key);
            // An empty or failing lookup in the Avalonia.MessageBox section yields the built-in
            // caption; found text is trimmed.
            return string.IsNullOrEmpty(value) ? fallback : value.Trim();
        }
        catch
        {
            return fallback;
        }
    }

    private static IndependentDialogResult DefaultFor(IndependentMessageBoxButtons buttons)
    {
        // This is the result when no button is pressed: No for YesNo, Cancel wherever a Cancel
        // button exists, and OK for a lone OK.
        return buttons switch
        {
            IndependentMessageBoxButtons.OK => IndependentDialogResult.OK,
            IndependentMessageBoxButtons.OKCancel => IndependentDialogResult.Cancel,
            IndependentMessageBoxButtons.YesNo => IndependentDialogResult.No,
            IndependentMessageBoxButtons.YesNoCancel => IndependentDialogResult.Cancel,
            _ => IndependentDialogResult.None,
        };
    }
}
