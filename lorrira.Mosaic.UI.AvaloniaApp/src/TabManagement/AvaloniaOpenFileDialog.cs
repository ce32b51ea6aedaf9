/*
 * Lets the user pick a single file with the platform file picker of the owner window's storage
 * provider and stores its path in FileName. ShowDialog starts the asynchronous pick, runs a nested
 * dispatcher frame on the UI thread until it finishes, and then returns OK or Cancel. FileName
 * changes only when a file was picked. ParseFilter turns the Filter string of description and
 * pattern pairs into the picker's file types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

using lorrira.Utils.UI;

namespace lorrira.Mosaic.UI.AvaloniaApp.TabManagement;

/// <summary>
///     <see cref="IOpenFileDialog"/> for Avalonia. Picks via <see cref="TopLevel.StorageProvider"/> and returns the chosen
///     <see cref="FileName"/>. <see cref="Filter"/> is the classic WinForms format (<c>Description|*.ext1;*.ext2|...</c>).
/// </summary>
public sealed class AvaloniaOpenFileDialog : IOpenFileDialog
{
    /// <summary>Resolves the app's main window. Set once from <c>TabLayoutControl</c>.</summary>
    public Func<Window>? OwnerProvider { get; set; }

    public string FileName { get; set; } = string.Empty;
    public string Filter { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;

    public IndependentDialogResult ShowDialog()
    {
        Window? owner = OwnerProvider?.Invoke();
        IStorageProvider? storage = owner?.StorageProvider;
        if (storage is null)
        {
            // With no owner window or no storage provider, the call returns Cancel without showing
            // anything.
            return IndependentDialogResult.Cancel;
        }

        Task<IndependentDialogResult> showTask = ShowDialogAsync(storage, Title, Filter, picked => FileName = picked);
        if (Dispatcher.UIThread.CheckAccess())
        {
            var frame = new DispatcherFrame();
            showTask.GetAwaiter().OnCompleted(() => frame.Continue = false);
            Dispatcher.UIThread.PushFrame(frame);
        }

        return showTask.GetAwaiter().GetResult();
    }

    private static async Task<IndependentDialogResult> ShowDialogAsync(
        IStorageProvider storage,
        string title,
        string filter,
        Action<string> onPicked)
    {
        var options = new FilePickerOpenOptions
        {
            Title = string.IsNullOrEmpty(title) ? null : title,
            AllowMultiple = false,
        };

        IReadOnlyList<FilePickerFileType>? types = ParseFilter(filter);
        if (types is not null)
        {
            options.FileTypeFilter = types;
        }

        IReadOnlyList<IStorageFile> picked = await storage.OpenFilePickerAsync(options);
        if (picked.Count == 0)
        {
            return IndependentDialogResult.Cancel;
        }

        // A file without a local path still yields OK, with FileName set to an empty string.
        string localPath = picked[0].TryGetLocalPath() ?? string.Empty;
        onPicked(localPath);
        return IndependentDialogResult.OK;
    }

    /// <summary>Parses a classic WinForms file-filter string into Avalonia's <see cref="FilePickerFileType"/> list.</summary>
    private static IReadOnlyList<FilePickerFileType>? ParseFilter(string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return null;
        }

        // For "Text|*.txt;*.log|All|*.*" the tokens are Text, *.txt;*.log, All and *.*, which give
        // two file types. A trailing unpaired token is skipped by the loop condition.
        string[] tokens = filter.Split('|');
        if (tokens.Length < 2)
        {
            return null;
        }

        var result = new List<FilePickerFileType>();
        for (int i = 0; i + 1 < tokens.Length; i += 2)
        {
            string description = tokens[i];
            string[] patterns = tokens[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries);
            if (patterns.Length == 0)
            {
                // A pair with no patterns, such as "Docs|", adds no file type.
                continue;
            }

            result.Add(new FilePickerFileType(description)
            {
                Patterns = patterns,
            });
        }

        // An empty list becomes null, so the caller sets no type filter on the picker.
        return result.Count == 0 ? null : result;
    }
}
