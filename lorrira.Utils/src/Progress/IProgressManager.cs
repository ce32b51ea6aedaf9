namespace lorrira.Utils.Progress;

/// <summary>
/// Progress of a long job. Progress() may be called from many worker threads at once; workers
/// poll IsTerminated to stop early after a cancel.
/// </summary>
public interface IProgressManager
{
	bool IsTerminated { get; }

	/// <summary>Starts a new step of count units; a count of 0 or less means indeterminate.</summary>
	void InitStart(string message, long count);

	/// <summary>One unit done.</summary>
	void Progress();

	/// <summary>One unit done, with a message for the display.</summary>
	void Progress(string message);

	/// <summary>Shows a text like Console.Write.</summary>
	void Display(string message);

	/// <summary>Shows a text like Console.WriteLine.</summary>
	void DisplayLine(string message);

	/// <summary>Ends the current step.</summary>
	void End();
}
