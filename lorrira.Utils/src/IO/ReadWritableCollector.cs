/*
 * Keeps one process-wide registry of ReadWritable objects and answers whether a stream is already
 * held by another of them. StreamIsUsed first checks a cache keyed by the stream's hash code. On a
 * miss it scans the registered objects, skipping the caller, and stores the answer through
 * CacheStreamIsUsed. All collection access happens under collectionLock, so registering,
 * unregistering and queries may come from different threads.
 */
using System.Collections.Generic;
using System.IO;

namespace lorrira.Utils.IO
{
    internal sealed class ReadWritableCollector
    {
        /// <summary>
        /// Guards only the lazy creation of the singleton; the collections use collectionLock
        /// instead.
        /// </summary>
        private static readonly object padlock = new();

        private static ReadWritableCollector instance = null;
        private readonly object collectionLock = new();

        /// <summary>
        /// Cache of StreamIsUsed answers, keyed by Stream.GetHashCode rather than by the stream
        /// itself.
        /// </summary>
        private Dictionary<int, bool> hashs = new();
        /// <summary>
        /// Used as a set: each key maps to itself.
        /// </summary>
        private Dictionary<ReadWritable, ReadWritable> readWritables = new();

        /// <summary>
        /// Private so that instances come only through Instance.
        /// </summary>
        private ReadWritableCollector()
        {
        }

        public static ReadWritableCollector Instance
        {
            get
            {
                lock (padlock)
                {
                    // Checked inside the lock so two threads cannot both create an instance.
                    if (instance == null)
                        instance = new ReadWritableCollector();
                    return instance;
                }
            }
        }

        public void CacheStreamIsUsed(Stream? stream, bool isUsed)
        {
            lock (collectionLock)
            {
                if (stream != null)
                {
                    int hash = stream.GetHashCode();
                    // Overwrites an existing entry, so the latest call for a hash wins.
                    if (this.hashs.ContainsKey(hash))
                        this.hashs[hash] = isUsed;
                    else
                        this.hashs.Add(hash, isUsed);
                }
            }
        }

        public void RegisterReadWritable(ReadWritable readWritable)
        {
            // Dictionary.Add throws if the same object is registered twice.
            lock (collectionLock)
                this.readWritables.Add(readWritable, readWritable);
        }

        public bool StreamIsUsed(ReadWritable self, Stream? stream)
        {
            lock (collectionLock)
            {
                if (stream != null)
                {
                    // A cached answer returns without scanning the registry.
                    if (this.hashs.ContainsKey(stream.GetHashCode()))
                        return this.hashs[stream.GetHashCode()];

                    foreach (KeyValuePair<ReadWritable, ReadWritable> pair in this.readWritables)
                    {
                        ReadWritable readWritable = pair.Value;
                        if (readWritable == self)
                            continue;

                        // && binds tighter than ||, so this matches when either the read stream or
                        // the write stream is the given one.
                        if (readWritable.ReadStream != null &&
                            readWritable.ReadStream == stream ||
                            readWritable.WriteStream != null &&
                            readWritable.WriteStream == stream)
                        {
                            // Calling CacheStreamIsUsed here is legal because C# locks are reentrant
                            // on the same thread, so collectionLock is already held.
                            this.CacheStreamIsUsed(stream, true);
                            return true;
                        }
                    }
                }
                // A null stream reaches here and is not cached, because CacheStreamIsUsed
                // ignores null.
                this.CacheStreamIsUsed(stream, false);
                return false;
            }
        }


        public void UnregisterReadWritable(ReadWritable readWritable)
        {
            lock (collectionLock)
            {
                // Unregistering an object that was never registered does nothing.
                if (this.readWritables.ContainsKey(readWritable))
                    this.readWritables.Remove(readWritable);
            }
        }
    }
}
