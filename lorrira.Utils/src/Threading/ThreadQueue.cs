using lorrira.Utils.Progress;

namespace lorrira.Utils.Threading;

/// <summary>
/// Bounded blocking queue between producer and consumer threads. Enqueue waits while the queue is
/// full, Dequeue while it is empty and not done. Both waits end on <see cref="Abort"/> and when the
/// progress manager is terminated, so no thread hangs after a cancel.
/// </summary>
public class ThreadQueue<T>
{
	/// <summary>How often a waiting thread looks at IProgressManager.IsTerminated.</summary>
	private const int TerminatedPollMilliseconds = 50;

	private readonly Queue<T> queue = new();
	private readonly int capacity;
	private readonly IProgressManager? progressManager;
	private bool doneEnqueueing;
	private bool aborted;

	public ThreadQueue(int capacity, IProgressManager? progressManager)
	{
		this.capacity = capacity;
		this.progressManager = progressManager;
	}

	public int Count
	{
		get
		{
			lock (queue)
				return queue.Count;
		}
	}

	/// <summary>
	/// Adds item, waiting while the queue is full. After Abort the item is dropped; once the job
	/// is terminated the item is added without waiting. Adding after DoneEnqueueing is allowed.
	/// </summary>
	public void Enqueue(T item)
	{
		lock (queue)
		{
			while (queue.Count >= capacity && !aborted && !IsTerminated)
				Monitor.Wait(queue, TerminatedPollMilliseconds);
			if (aborted)
				return;
			queue.Enqueue(item);
			Monitor.PulseAll(queue);
		}
	}

	/// <summary>
	/// Takes the next item, waiting while the queue is empty. Returns default when the queue is
	/// empty and done, or after Abort, or when the job is terminated and nothing is queued.
	/// </summary>
	public T? Dequeue()
	{
		lock (queue)
		{
			while (queue.Count == 0 && !doneEnqueueing && !aborted && !IsTerminated)
				Monitor.Wait(queue, TerminatedPollMilliseconds);
			if (aborted || queue.Count == 0)
				return default;
			T item = queue.Dequeue();
			Monitor.PulseAll(queue);
			return item;
		}
	}

	/// <summary>No more items are coming: Dequeue on an empty queue returns default.</summary>
	public void DoneEnqueueing()
	{
		lock (queue)
		{
			doneEnqueueing = true;
			Monitor.PulseAll(queue);
		}
	}

	/// <summary>Stops the queue: every waiting thread wakes, Dequeue returns default.</summary>
	public void Abort()
	{
		lock (queue)
		{
			aborted = true;
			Monitor.PulseAll(queue);
		}
	}

	public void Clear()
	{
		lock (queue)
		{
			queue.Clear();
			Monitor.PulseAll(queue);
		}
	}

	public T[] ToArray()
	{
		lock (queue)
			return queue.ToArray();
	}

	private bool IsTerminated => progressManager != null && progressManager.IsTerminated;
}
