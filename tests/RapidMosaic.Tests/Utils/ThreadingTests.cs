/*
 * Tests ThreadQueue and CacheList under blocking. StartBlocked starts a background thread and
 * polls until it is waiting, so Abort, Terminate or Unlock are called only once the worker is
 * really blocked and the wake-up is actually tested. Every Join has a ten-second limit, so a hang
 * fails the test instead of stalling the run. Resource only records whether Dispose was called,
 * which the Clear test checks.
 */
using lorrira.Utils.CommandLine;
using lorrira.Utils.Threading;

namespace RapidMosaic.Tests.Utils;

public class ThreadingTests
{
	private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

	/// <summary>Starts body on a thread and waits until the thread blocks.</summary>
	private static Thread StartBlocked(Action body)
	{
		// A background thread cannot keep the test process alive if it is still blocked after a
		// failed assertion.
		var thread = new Thread(() => body()) { IsBackground = true };
		thread.Start();
		var deadline = DateTime.UtcNow + Timeout;
		// ThreadState is a flag set that can also hold Background, so the wait bit is tested on
		// its own.
		while ((thread.ThreadState & ThreadState.WaitSleepJoin) == 0)
		{
			// A thread that has already ended will never block, so the test fails at once instead
			// of waiting for the deadline.
			Assert.True(thread.IsAlive, "thread ended instead of blocking");
			Assert.True(DateTime.UtcNow < deadline, "thread did not block");
			Thread.Sleep(1);
		}
		return thread;
	}

	[Fact]
	public void ThreadQueue_BlockedDequeueAndEnqueue_WakeOnAbort()
	{
		var empty = new ThreadQueue<string>(1, null);
		string? taken = "not set";
		var consumer = StartBlocked(() => taken = empty.Dequeue());

		var full = new ThreadQueue<string>(1, null);
		full.Enqueue("first");
		// The queue's single slot already holds "first", so enqueueing "second" blocks.
		var producer = StartBlocked(() => full.Enqueue("second"));

		empty.Abort();
		full.Abort();

		Assert.True(consumer.Join(Timeout), "Dequeue did not wake on Abort");
		// An aborted Dequeue returns null rather than an item.
		Assert.Null(taken);
		Assert.True(producer.Join(Timeout), "Enqueue did not wake on Abort");
		// The blocked "second" was dropped on abort; only "first" remains.
		Assert.Equal(new[] { "first" }, full.ToArray());
	}

	[Fact]
	public void ThreadQueue_BlockedDequeueAndEnqueue_WakeWhenProgressManagerTerminates()
	{
		var progress = new ConsoleProgress();
		progress.InitStart(string.Empty, 2);

		var empty = new ThreadQueue<string>(1, progress);
		string? taken = "not set";
		var consumer = StartBlocked(() => taken = empty.Dequeue());

		var full = new ThreadQueue<string>(1, progress);
		full.Enqueue("first");
		var producer = StartBlocked(() => full.Enqueue("second"));

		// Terminating the shared progress object wakes both queues, just as Abort does.
		progress.Terminate();

		Assert.True(consumer.Join(Timeout), "Dequeue did not wake on terminate");
		Assert.Null(taken);
		Assert.True(producer.Join(Timeout), "Enqueue did not wake on terminate");
	}

	[Fact]
	public void ThreadQueue_AfterDoneEnqueueing_TakesRequeuedItemsAndThenReturnsDefault()
	{
		// With a capacity of int.MaxValue, Enqueue never blocks in this test.
		var queue = new ThreadQueue<string>(int.MaxValue, null);
		queue.Enqueue("a");
		queue.DoneEnqueueing();
		Assert.Equal("a", queue.Dequeue());

		// A worker puts an item back after the producer is done, as MosaicPreprocessor does.
		queue.Enqueue("again");
		Assert.Equal("again", queue.Dequeue());

		string? taken = "not set";
		var consumer = new Thread(() => taken = queue.Dequeue()) { IsBackground = true };
		consumer.Start();
		// Once enqueueing is done and the queue is empty, Dequeue returns at once instead of
		// waiting.
		Assert.True(consumer.Join(Timeout), "Dequeue blocked on a done, empty queue");
		Assert.Null(taken);
	}

	[Fact]
	public void CacheList_LockGet_MakesSecondThreadWaitForTheValueOfTheSameKey()
	{
		var cache = new CacheList<Resource>();
		var item = new object();

		// A miss returns null and keeps the key locked until Unlock, which is what makes the other
		// thread wait.
		Assert.Null(cache.LockGet(item, 3f, 0.5d));

		Resource? seen = null;
		var other = StartBlocked(() =>
		{
			// Same key values in new boxes: the key is compared value by value.
			seen = cache.LockGet(item, 3f, 0.5d);
			cache.Unlock(item, 3f, 0.5d);
		});

		var value = new Resource();
		// Caching the value before Unlock means the waiting LockGet returns it rather than another
		// miss.
		cache.Cache(value, item, 3f, 0.5d);
		cache.Unlock(item, 3f, 0.5d);

		Assert.True(other.Join(Timeout), "second LockGet did not get the lock after Unlock");
		Assert.Same(value, seen);
		Assert.True(cache.IsCached(item, 3f, 0.5d));
		// A different float part makes a different key.
		Assert.False(cache.IsCached(item, 6f, 0.5d));
	}

	[Fact]
	public void CacheList_Clear_DisposesValuesOnlyWhenStrong()
	{
		var weak = new CacheList<Resource>();
		var shared = new Resource();
		weak.Cache(shared, "a");
		// A non-strong Clear drops entries without disposing them, so a value owned elsewhere
		// stays usable.
		weak.Clear(null, strong: false);
		Assert.False(shared.Disposed);
		Assert.Null(weak.Get("a"));

		var strong = new CacheList<Resource>();
		var owned = new Resource();
		strong.Cache(owned, "a");
		strong.Clear(null, strong: true);
		Assert.True(owned.Disposed);
		Assert.False(strong.IsCached("a"));
	}

	[Fact]
	public void CacheList_WhenFull_KeepsWhatIsCachedAndCachesNothingMore()
	{
		// With room for one entry, the second Cache is ignored and the first is not evicted.
		var cache = new CacheList<Resource>(1);
		var first = new Resource();
		cache.Cache(first, 1);
		cache.Cache(new Resource(), 2);

		Assert.Same(first, cache.Get(1));
		Assert.False(cache.IsCached(2));
	}

	private sealed class Resource : IDisposable
	{
		public bool Disposed { get; private set; }

		public void Dispose() => Disposed = true;
	}
}
