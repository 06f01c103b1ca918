/*
 * Caches values in a MemoryCache by string key, building a missing value from a caller's factory
 * while only one thread per key runs it. GetOrAdd first reads without a lock, then takes that
 * key's write lock from SetLock and reads again before calling the factory, and UnLock releases
 * the lock afterwards. Each stored entry expires after the given number of milliseconds and can
 * also carry a CacheVersionChangeMonitor.
 */
namespace ApplicationBlock.Caching
{
    using System;
    using System.Collections.Concurrent;
    using System.Runtime.Caching;
    using System.Threading;

    class VersionCache : IDisposable
    {
        private MemoryCache _cache = new MemoryCache(Constants.CacheName, null);
        /// <summary>
        /// Holds one lock per key only while a GetOrAdd for that key is building a value, since
        /// UnLock removes the entry.
        /// </summary>
        private ConcurrentDictionary<string, ReaderWriterLockSlim> _locks = new ConcurrentDictionary<string, ReaderWriterLockSlim>();
        private bool _isDisposed;

        public void Clear()
        {
            // Replaces the whole cache with an empty one of the same name, which drops every entry
            // at once.
            _cache.Dispose();
            _cache = new MemoryCache(Constants.CacheName, null);
        }

        public T GetOrAdd<T>(string key, Func<T> valueFactory, double retentionInterval) where T : class
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException(string.Format("{0} must not be null, empty or consist only of whitespaces", nameof(key)));
            }
            if (valueFactory == null)
            {
                throw new ArgumentNullException(string.Format("{0} delegate must not be null", nameof(valueFactory)));
            }

            // A null result means a miss, so the unlocked read serves cached hits without taking
            // any lock.
            var cachedItem = (T)_cache.Get(key);
            if (cachedItem == null)
            {
                SetLock(key);
                try
                {
                    // A thread that waited on the lock reads again here, so it gets the value the
                    // previous holder stored instead of running the factory a second time.
                    cachedItem = (T)_cache.Get(key);
                    if (cachedItem == null)
                    {
                        cachedItem = valueFactory();
                        // Null results are not stored, so the next call for this key runs the
                        // factory again.
                        if (cachedItem != null)
                        {
                            _cache.Set(key, cachedItem, CreatePolicy(retentionInterval));
                        }
                    }
                }
                finally
                {
                    UnLock(key);
                }
            }

            return cachedItem;
        }

        private static CacheItemPolicy CreatePolicy(double retentionInterval)
        {
            // The interval is in milliseconds from now; for example 5000 makes the entry expire
            // five seconds after it is set.
            var policy = new CacheItemPolicy
            {
                Priority = CacheItemPriority.Default,
                AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(retentionInterval)
            };

            // A change monitor on a policy lets MemoryCache evict the entry when that monitor
            // signals a change.
            if (CacheVersionChangeMonitor.IsConfigured)
            {
                policy.ChangeMonitors.Add(new CacheVersionChangeMonitor());
            }

            return policy;
        }

        private void SetLock(string key)
        {
            // UnLock removes the key's lock; a caller that waited on a removed lock takes the
            // key's current one.
            while (true)
            {
                var keyLock = _locks.GetOrAdd(key, _ => new ReaderWriterLockSlim());
                keyLock.EnterWriteLock();
                // Example: A holds lock L1 and B waits on it; A's UnLock removes L1 and then
                // releases it; B then gets L1 but finds it no longer mapped, releases it and loops
                // to take the key's new lock.
                if (_locks.TryGetValue(key, out var current) && current == keyLock)
                {
                    return;
                }
                keyLock.ExitWriteLock();
            }
        }

        private void UnLock(string key)
        {
            if (_locks.TryRemove(key, out var keyLock))
            {
                keyLock.ExitWriteLock();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes a second call do nothing, so the locks and cache are disposed once.
            if (!_isDisposed)
            {
                foreach (var kvp in _locks)
                {
                    kvp.Value.Dispose();
                }
                _locks = null;

                _cache?.Dispose();
                _cache = null;

                _isDisposed = true;
            }
        }

        ~VersionCache()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
