/*
 * Describes one row of a print-size list, which can be a sized entry, a group header, a separator
 * or a custom-size choice. The constructor is private, so each kind is built through its own
 * factory method.
 */
namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

public sealed class PrintSizeOption
{
    private PrintSizeOption(string label, PrintSize? printSize, bool isSeparator, bool isCustom, bool isHeader, string materialsText)
    {
        Label = label;
        PrintSize = printSize;
        IsSeparator = isSeparator;
        IsCustom = isCustom;
        IsHeader = isHeader;
        MaterialsText = materialsText;
    }

    public string Label { get; }

    public PrintSize? PrintSize { get; }

    public bool IsSeparator { get; }

    public bool IsCustom { get; }

    public bool IsHeader { get; }

    /// <summary>
    /// Only headers and separators are false here. Sized entries and the custom row both count as
    /// entries.
    /// </summary>
    public bool IsEntry => !IsSeparator && !IsHeader;

    public string MaterialsText { get; }

    public bool IsSelectable => IsEntry;

    public static PrintSizeOption ForSize(string label, PrintSize printSize, string materialsText)
    {
        return new PrintSizeOption(label, printSize, false, false, false, materialsText);
    }

    public static PrintSizeOption Header(string label)
    {
        return new PrintSizeOption(label, null, false, false, true, string.Empty);
    }

    public static PrintSizeOption Separator()
    {
        // A separator has an empty label, so ToString shows nothing for it.
        return new PrintSizeOption(string.Empty, null, true, false, false, string.Empty);
    }

    public static PrintSizeOption Custom(string label)
    {
        // The custom row has a null PrintSize, so callers must check IsCustom rather than the
        // size.
        return new PrintSizeOption(label, null, false, true, false, string.Empty);
    }

    public override string ToString()
    {
        return Label;
    }
}
