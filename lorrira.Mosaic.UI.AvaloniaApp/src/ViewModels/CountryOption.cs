/*
 * Pairs a country code with a display label, and ToString returns the label so lists show it.
 */
namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

public sealed record CountryOption(string Code, string Label)
{
    public override string ToString()
    {
        return Label;
    }
}
