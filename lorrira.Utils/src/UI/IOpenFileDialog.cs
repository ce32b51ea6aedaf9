namespace lorrira.Utils.UI;

/// <summary>
/// File dialog that picks an existing file to open.
/// </summary>
public interface IOpenFileDialog : IFileDialog
{
}
