using System.Runtime.ExceptionServices;
using lorrira.Utils.Progress;

namespace lorrira.Utils.Threading;

/// <summary>
/// Collects the first exception of a group of worker threads. The failing thread runs the
/// failure actions (e.g. aborting the queues) so the other threads stop; the exception is thrown
/// again on the joining thread by <see cref="ThrowIfFailed"/>.
/// </summary>
public class WorkerFailure
{
	private readonly Action[] onFailure;
	private ExceptionDispatchInfo? failure;

	/// <param name="progressManager">Progress manager of the job the workers belong to.</param>
	/// <param name="onFailure">Run once, on the thread that fails first.</param>
	public WorkerFailure(IProgressManager? progressManager, params Action[] onFailure)
	{
		this.onFailure = onFailure;
	}

	public bool HasFailed => Volatile.Read(ref failure) != null;

	/// <summary>Wraps a worker body for new Thread(...): an exception it throws is kept, not lost.</summary>
	public ThreadStart Guard(Action body)
	{
		return () =>
		{
			try
			{
				body();
			}
			catch (Exception exception)
			{
				if (Interlocked.CompareExchange(ref failure, ExceptionDispatchInfo.Capture(exception), null) == null)
				{
					foreach (Action action in onFailure)
						action();
				}
			}
		};
	}

	/// <summary>Throws the first worker exception with its original stack; call after joining.</summary>
	public void ThrowIfFailed()
	{
		failure?.Throw();
	}
}
