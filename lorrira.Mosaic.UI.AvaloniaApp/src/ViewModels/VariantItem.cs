using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using lorrira.Mosaic.UI.Rapid;

namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

/// <summary>Preview of one result variant with its notice.</summary>
public sealed class VariantItem : ObservableObject
{
  /// <summary>Decode width of the thumbnail.</summary>
  public const int ThumbnailWidth = 360;

  private string name;
  private Bitmap thumbnail;
  private bool hasSkippedPictures;
  private string noticeText = string.Empty;

  public VariantItem(MosaicType type, string name)
  {
    Type = type;
    this.name = name;
  }

  public MosaicType Type { get; }

  public bool HasSkippedPictures { get => hasSkippedPictures; set => SetProperty(ref hasSkippedPictures, value); }
  public string NoticeText { get => noticeText; set => SetProperty(ref noticeText, value); }

  public string Name { get => name; set => SetProperty(ref name, value); }

  /// <summary>The decoded thumbnail — the outgoing one is disposed when replaced.</summary>
  public Bitmap Thumbnail
  {
    get => thumbnail;
    set
    {
      var previous = thumbnail;
      // The old bitmap is disposed only when the value actually changed. Assigning the same
      // instance again keeps it alive. The caller gives up ownership of a replaced bitmap.
      if (SetProperty(ref thumbnail, value) && previous != null) previous.Dispose();
    }
  }
}
