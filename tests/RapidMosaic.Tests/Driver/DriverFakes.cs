/*
 * Test doubles for the driver tests. A message box logs every call and answers with a preset
 * result. One page class plays every tab-page role. The tab button and container are inert, and a
 * progress manager counts units. FakePage shares a SemaphoreSlim with its test: OpenFile and
 * ShowError each store their argument and then release the semaphore once, so a test can wait on
 * it and then read OpenedFile or Error. CountingProgress keeps the count from InitStart and
 * increments its done counter atomically, so the two can be compared after work on several
 * threads.
 */
using lorrira.Mosaic.UI.Rapid;
using lorrira.Utils.CommandLine;
using lorrira.Utils.Progress;
using lorrira.Utils.UI;

namespace RapidMosaic.Tests.Driver;

/// <summary>Message box that records what it was asked and gives a fixed answer.</summary>
internal sealed class RecordingMessageBox : IMessageBox
{
	/// <summary>
	/// Every overload ends in the four-argument Show, so each call adds exactly one entry here, in
	/// call order; the list is also the lock object for those additions.
	/// </summary>
	public List<(string Text, string Caption, IndependentMessageBoxButtons Buttons, IndependentMessageBoxIcon Icon)> Shown { get; } = new();
	/// <summary>
	/// Returned for any button set other than OK; it defaults to No.
	/// </summary>
	public IndependentDialogResult Answer { get; set; } = IndependentDialogResult.No;

	/// <summary>
	/// The shorter overloads fill in an empty caption, the OK button and no icon in turn, then
	/// forward.
	/// </summary>
	public IndependentDialogResult Show(string text) => Show(text, string.Empty);
	public IndependentDialogResult Show(string text, string caption) => Show(text, caption, IndependentMessageBoxButtons.OK);
	public IndependentDialogResult Show(string text, string caption, IndependentMessageBoxButtons buttons) =>
		Show(text, caption, buttons, IndependentMessageBoxIcon.None);

	public IndependentDialogResult Show(string text, string caption, IndependentMessageBoxButtons buttons, IndependentMessageBoxIcon icon)
	{
		// Locking on the list lets calls from several threads add entries without losing any.
		lock (Shown)
			Shown.Add((text, caption, buttons, icon));
		// A plain OK box always yields OK, whatever Answer is. For example, with Answer = Yes an
		// OK box returns OK and a YesNo box returns Yes.
		return buttons == IndependentMessageBoxButtons.OK ? IndependentDialogResult.OK : Answer;
	}
}

/// <summary>
/// Stands in for every page role the tab manager resolves; the view role records the file it is
/// asked to open, the progress role the error it is asked to show, and both signal the end.
/// </summary>
internal sealed class FakePage : ITabPageCreate, ITabPageWelcome, ITabPageView, ITabPageSetup, ITabPageProgress
{
	/// <summary>
	/// Owned by the test; OpenFile and ShowError each release it once.
	/// </summary>
	private readonly SemaphoreSlim finished;

	public FakePage(string name, SemaphoreSlim finished)
	{
		ObjectName = name;
		this.finished = finished;
	}

	public string ObjectName { get; }
	/// <summary>
	/// null! leaves these unset until the code under test assigns them.
	/// </summary>
	public ProgramConfig ProgramConfig { get; set; } = null!;
	public TabManager TabManager { get; set; } = null!;
	public event EventHandler? PageActivate;
	public event EventHandler? PageDeactivate;
	/// <summary>
	/// Raises the event with this page as sender, whatever sender was passed in.
	/// </summary>
	public void OnActivate(object sender, EventArgs e) => PageActivate?.Invoke(this, e);
	public void OnDeactivate(object sender, EventArgs e) => PageDeactivate?.Invoke(this, e);

	public string? OpenedFile { get; private set; }
	public Exception? Error { get; private set; }

	public void OpenFile(string fileName)
	{
		OpenedFile = fileName;
		// The store comes before the release, so a waiter that wakes already sees the file name.
		finished.Release();
	}

	public IProgressManager ProgressManager { get; } = new ConsoleProgress();
	public IProgressManager? ProgressManagerMain { get; } = new ConsoleProgress();
	public bool IsCanceled => false;

	public void ShowError(Exception error)
	{
		Error = error;
		finished.Release();
	}

	public ProgramConfig Config { get; set; } = null!;
	/// <summary>
	/// Always reports a valid, clean config, and saving does nothing.
	/// </summary>
	public bool ConfigIsValid() => true;
	public bool IsDirty => false;
	public void SaveConfig() { }
}

internal sealed class FakeButton : ITabButton
{
	/// <summary>
	/// Empty accessors drop every subscriber, so this event never fires.
	/// </summary>
	public event EventHandler? TabButtonClick { add { } remove { } }
	public string ButtonText { get; set; } = string.Empty;
	public bool IsActive { get; set; }
	public bool IsEnabled { get; set; }
}

internal sealed class FakeContainer : ITabContainer
{
	public ITabPage? Shown { get; private set; }
	/// <summary>
	/// Keeps only the most recently shown page.
	/// </summary>
	public void ShowTab(ITabPage page) => Shown = page;
}

/// <summary>Progress manager that counts the units announced and done.</summary>
internal sealed class CountingProgress : IProgressManager
{
	/// <summary>
	/// Touched only through Interlocked, so Progress may run on several threads at once.
	/// </summary>
	private long done;
	public long Announced { get; private set; }
	public long Done => Interlocked.Read(ref done);
	public bool IsTerminated => false;
	/// <summary>
	/// Overwrites rather than adds: a second InitStart replaces the earlier count.
	/// </summary>
	public void InitStart(string message, long count) => Announced = count;
	public void Progress() => Interlocked.Increment(ref done);
	public void Progress(string message) => Progress();
	public void Display(string message) { }
	public void DisplayLine(string message) { }
	public void End() { }
}
