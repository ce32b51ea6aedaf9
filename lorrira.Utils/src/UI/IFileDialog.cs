/*
 * Abstracts a file picker: set name, filter and title, then show it.
 */
namespace lorrira.Utils.UI;

public interface IFileDialog
{
	string FileName { get; set; }
	string Filter { get; set; }
	string Title { get; set; }

	IndependentDialogResult ShowDialog();
}
