using lorrira.Utils.Progress;

namespace lorrira.Utils.Threading;

/// <summary>
/// Thread-safe cache keyed by a list of values (compared value by value, e.g. item, angle and
/// ratio). LockGet/Unlock guard one key, so only one thread computes a missing value for it.
/// Once capacity values are cached, further values are not cached, so nothing that a running job
/// has found cached disappears.
/// </summary>
public class CacheList<T> where T : class
{
	private readonly Dictionary<Key, Entry> entries = new();
	private readonly int capacity;
	private int cachedCount;

	public CacheList()
		: this(int.MaxValue)
	{
	}

	public CacheList(int capacity)
	{
		this.capacity = capacity;
	}

	public bool IsCached(params object[] key)
	{
		lock (entries)
			return entries.TryGetValue(new Key(key), out Entry? entry) && entry.Value != null;
	}

	/// <summary>The cached value, or null.</summary>
	public T? Get(params object[] key)
	{
		lock (entries)
			return entries.TryGetValue(new Key(key), out Entry? entry) ? entry.Value : null;
	}

	public void Cache(T value, params object[] key)
	{
		lock (entries)
		{
			Entry entry = GetEntry(new Key(key));
			if (entry.Value == null)
			{
				if (cachedCount >= capacity)
					return;
				cachedCount++;
			}
			entry.Value = value;
		}
	}

	/// <summary>
	/// Locks key (waiting while another thread holds it) and returns its value or null. The same
	/// thread must call Unlock with the same key, also after an exception.
	/// </summary>
	public T? LockGet(params object[] key)
	{
		Entry entry;
		lock (entries)
			entry = GetEntry(new Key(key));
		Monitor.Enter(entry);
		lock (entries)
			return entry.Value;
	}

	public void Unlock(params object[] key)
	{
		Entry? entry;
		lock (entries)
			entries.TryGetValue(new Key(key), out entry);
		if (entry != null)
			Monitor.Exit(entry);
	}

	/// <summary>
	/// Empties the cache. strong disposes the cached values; otherwise they are only dropped,
	/// because they may still be used elsewhere.
	/// </summary>
	public void Clear(IProgressManager? progressManager, bool strong)
	{
		List<T> values = new();
		lock (entries)
		{
			foreach (Entry entry in entries.Values)
			{
				if (entry.Value != null)
					values.Add(entry.Value);
			}
			entries.Clear();
			cachedCount = 0;
		}
		if (strong)
		{
			foreach (T value in values.Distinct(ReferenceEqualityComparer.Instance).Cast<T>())
				(value as IDisposable)?.Dispose();
		}
	}

	private Entry GetEntry(Key key)
	{
		if (!entries.TryGetValue(key, out Entry? entry))
		{
			entry = new Entry();
			entries.Add(key, entry);
		}
		return entry;
	}

	/// <summary>Also the lock object of its key.</summary>
	private sealed class Entry
	{
		public T? Value;
	}

	private readonly struct Key : IEquatable<Key>
	{
		private readonly object[] parts;

		public Key(object[] parts)
		{
			this.parts = parts;
		}

		public bool Equals(Key other)
		{
			if (parts.Length != other.parts.Length)
				return false;
			for (int i = 0; i < parts.Length; i++)
			{
				if (!Equals(parts[i], other.parts[i]))
					return false;
			}
			return true;
		}

		public override bool Equals(object? obj) => obj is Key other && Equals(other);

		public override int GetHashCode()
		{
			HashCode hash = new();
			foreach (object part in parts)
				hash.Add(part);
			return hash.ToHashCode();
		}
	}
}
