/*
 * Wraps one ReleaseData in Data, which stays null until assigned.
 */
namespace lorrira.Mosaic.UI.AvaloniaApp.Updates;

public sealed class ReleaseResponse
{
    public ReleaseData Data { get; set; } = null!;
}
