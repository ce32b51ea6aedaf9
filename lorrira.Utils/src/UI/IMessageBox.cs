/*
 * Toolkit-neutral message box; each overload adds one argument, and the clicked button returns as
 * IndependentDialogResult.
 */
namespace lorrira.Utils.UI;

public interface IMessageBox
{
	IndependentDialogResult Show(string text);
	IndependentDialogResult Show(string text, string caption);
	IndependentDialogResult Show(string text, string caption, IndependentMessageBoxButtons buttons);
	/// <summary>
	/// Aliased icons such as Error, Hand and Stop pass the same value.
	/// </summary>
	IndependentDialogResult Show(string text, string caption, IndependentMessageBoxButtons buttons, IndependentMessageBoxIcon icon);
}
