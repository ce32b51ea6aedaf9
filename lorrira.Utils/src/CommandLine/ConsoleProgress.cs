using System.Diagnostics;
using lorrira.Utils.Progress;

namespace lorrira.Utils.CommandLine;

/// <summary>
/// Progress manager that writes to the console and to <see cref="Trace"/>. Subclasses show the
/// progress elsewhere by overriding <see cref="UpdateProgress"/>, which is called at most once per
/// <see cref="UpdateInterval"/> milliseconds.
/// </summary>
public class ConsoleProgress : IProgressManager
{
	/// <summary>Units done in the current step.</summary>
	protected long position;

	/// <summary>Units of the current step; 0 or less means indeterminate.</summary>
	protected long count;

	private volatile bool isTerminated;
	private readonly Stopwatch stopwatch = new();
	/// <summary>Elapsed milliseconds of the last UpdateProgress call, -1 before the first.</summary>
	private long lastUpdate = -1;

	/// <summary>Minimum time between two UpdateProgress calls, in milliseconds.</summary>
	protected virtual int UpdateInterval => 1000;

	public bool IsTerminated
	{
		get => isTerminated;
		protected set => isTerminated = value;
	}

	public virtual void InitStart(string message, long count)
	{
		Interlocked.Exchange(ref this.position, 0);
		Interlocked.Exchange(ref this.count, count);
		Interlocked.Exchange(ref lastUpdate, -1);
		IsTerminated = false;
		stopwatch.Restart();
		if (!string.IsNullOrEmpty(message))
			WriteLine(message);
	}

	public void Progress()
	{
		Progress(null);
	}

	public void Progress(string? message)
	{
		long done = Interlocked.Increment(ref position);
		long now = stopwatch.ElapsedMilliseconds;
		long last = Interlocked.Read(ref lastUpdate);
		// The last unit is always shown; otherwise one thread wins each interval.
		bool due = done == Interlocked.Read(ref count) || last < 0 || now - last >= UpdateInterval;
		if (due && Interlocked.CompareExchange(ref lastUpdate, now, last) == last)
			UpdateProgress(GetTimeLabel(done, now), message);
	}

	public virtual void Display(string message)
	{
		Write(message);
	}

	public virtual void DisplayLine(string message)
	{
		WriteLine(message);
	}

	public void End()
	{
		End(null);
	}

	public virtual void End(string? message)
	{
		stopwatch.Stop();
		if (!string.IsNullOrEmpty(message))
			WriteLine(message);
	}

	/// <summary>Stops the current job: workers see IsTerminated and end.</summary>
	public virtual void Terminate()
	{
		IsTerminated = true;
	}

	/// <summary>Shows position of count with the time label and an optional message.</summary>
	protected virtual void UpdateProgress(string timeLabel, string? message)
	{
		long total = count;
		string state = total > 0 ? $"{position}/{total}" : position.ToString();
		Console.Write($"\r{state} {timeLabel} {message}");
	}

	/// <summary>
	/// Elapsed time of the step and, when count is known, the estimated remaining time, e.g.
	/// "00:01:00 (00:03:00)" after a quarter in one minute.
	/// </summary>
	private string GetTimeLabel(long done, long elapsedMilliseconds)
	{
		TimeSpan elapsed = TimeSpan.FromMilliseconds(elapsedMilliseconds);
		long total = count;
		if (total <= 0 || done <= 0)
			return elapsed.ToString(@"hh\:mm\:ss");
		TimeSpan remaining = TimeSpan.FromMilliseconds(elapsedMilliseconds * (double)Math.Max(0, total - done) / done);
		return elapsed.ToString(@"hh\:mm\:ss") + " (" + remaining.ToString(@"hh\:mm\:ss") + ")";
	}

	private static void Write(string message)
	{
		Console.Write(message);
		Trace.Write(message);
	}

	private static void WriteLine(string message)
	{
		Console.WriteLine(message);
		Trace.WriteLine(message);
	}
}
