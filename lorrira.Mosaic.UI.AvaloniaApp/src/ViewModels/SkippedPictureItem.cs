using lorrira.Mosaic.Preprocessor;

namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

/// <summary>Row of the skipped-pictures list: the picture's name and why it was left out.</summary>
public sealed class SkippedPictureItem
{
  public SkippedPictureItem(SkippedPicture picture, string reason)
  {
    Picture = picture;
    Reason = reason;
  }

  public SkippedPicture Picture { get; }

  /// <summary>The path below the photo folder, or the file name when none was stored.</summary>
  public string Name => string.IsNullOrEmpty(Picture.ShortName) ? System.IO.Path.GetFileName(Picture.Path) : Picture.ShortName;

  public string Path => Picture.Path;

  /// <summary>The localized reason.</summary>
  public string Reason { get; }
}
