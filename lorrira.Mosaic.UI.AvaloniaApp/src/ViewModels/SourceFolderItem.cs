/*
 * Holds one source folder for a list. ImageCount and CountText raise change notifications through
 * SetProperty. RemoveCommand passes this item to the callback given when it was built.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

public sealed class SourceFolderItem : ObservableObject
{
    private int? imageCount;
    private string countText = string.Empty;

    public SourceFolderItem(string path, Action<SourceFolderItem> remove)
    {
        Path = path;
        RemoveCommand = new RelayCommand(() => remove(this));
    }

    public string Path { get; }

    public string Name
    {
        get
        {
            // Trailing separators are trimmed so that "photos/" yields "photos". A root such as
            // "/" trims to empty, so the full Path is shown instead.
            string? name = System.IO.Path.GetFileName(Path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
            return string.IsNullOrEmpty(name) ? Path : name;
        }
    }

    /// <summary>
    /// Checked on every read and never cached, so no change notification fires when the folder
    /// appears or vanishes.
    /// </summary>
    public bool Exists => Directory.Exists(Path);

    public int? ImageCount
    {
        get => imageCount;
        set => SetProperty(ref imageCount, value);
    }

    public string CountText
    {
        get => countText;
        set => SetProperty(ref countText, value);
    }

    public System.Windows.Input.ICommand RemoveCommand { get; }
}
