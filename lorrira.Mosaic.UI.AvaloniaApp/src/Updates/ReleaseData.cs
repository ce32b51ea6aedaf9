/*
 * Holds one release record as strings that start as null despite their non-nullable types until
 * they are assigned.
 */
namespace lorrira.Mosaic.UI.AvaloniaApp.Updates;

public sealed class ReleaseData
{
    public string Version { get; set; } = null!;
    public string Date { get; set; } = null!;
    public string DownloadUrl { get; set; } = null!;
    public string DownloadPageUrl { get; set; } = null!;
    public string ChangelogUrl { get; set; } = null!;
}
