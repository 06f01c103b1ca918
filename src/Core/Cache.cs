/*
 * Keeps values in a MemoryCache and builds each missing one on demand. GetOrAdd reads without a
 * lock first. On a miss it takes a write lock for that key, checks again, and runs the factory
 * only if the value is still absent. Non-null results are stored with an absolute expiry from
 * CreatePolicy. Every other overload routes into that one method: the async ones store the Task
 * itself, and the task-factory synchronous ones block on the task and store its result.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Runtime.Caching;
using System.Threading.Tasks;
using ApplicationBlock.Caching.Configuration;

namespace ApplicationBlock.Caching.Core
{
    internal class Cache : IDisposable, ICache 
    {
        public Cache()
            : this(new CacheOptions())
        { }

        #region Fields

        /// <summary>
        /// Clear swaps this for a new instance with the same name.
        /// </summary>
        MemoryCache _cache;
        string _cacheName;
        bool _isDisposed;

        /// <summary>
        /// Holds an entry for a key only while a caller is building that key's value.
        /// </summary>
        ConcurrentDictionary<string, ReaderWriterLockSlim> _locks = new ConcurrentDictionary<string, ReaderWriterLockSlim>();

        #endregion

        #region Properties

        internal CacheOptions Options { get; }

        /// <summary>
        /// Set only by CheckVersion.
        /// </summary>
        internal string Version { get; set; }

        #endregion

        internal void CheckVersion()
        {
            // Null when no monitor or no version callback is configured.
            Version = Options.Monitor?.GetCacheVersionCallback?.Invoke();
        }


        public Cache(CacheOptions options)
        {
            Options = options;
            _cacheName = Constants.CacheName;
            _cache = CreateCache();
        }

        /// <summary>
        /// Entries in the disposed instance do not carry over to the new one.
        /// </summary>
        public void Clear()
        {
            _cache.Dispose();
            _cache = CreateCache();
        }

        MemoryCache CreateCache()
        {
            return new MemoryCache(_cacheName);
        }


        public TResult GetOrAdd<TResult>(string key, Func<TResult> valueFactory, TimeSpan retentionInterval)
            where TResult : class
        {

            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException($"{nameof(key)} must not be null, empty or consist only of whitespaces");

            if (valueFactory == null)
                throw new ArgumentNullException($"{nameof(valueFactory)} delegate must not be null");

            // The cast throws InvalidCastException if the key holds a value of another type.
            var item = (TResult)_cache.Get(key);

            if (item == null)
            {
                // Stays false if SetLock throws, so finally releases only a lock this call
                // actually holds.
                bool isLocked = false;

                try
                {
                    isLocked = SetLock(key);

                    // Another caller may have stored the value while this one waited for the lock.
                    item = (TResult)_cache.Get(key);

                    if (item == null)
                    {
                        item = valueFactory();
                        // A null result is returned but not stored, as MemoryCache takes no null value.
                        if (item != null)
                            _cache.Set(key, item, CreatePolicy(retentionInterval));
                    }
                }
                finally
                {
                    if (isLocked)
                        UnLock(key);
                }
           }

            return item;
        }


        public TResult GetOrAdd<TResult>(string key, Func<TResult> valueFactory)
            where TResult : class
        {
            return GetOrAdd(key, valueFactory, Options.DefaultCachedValueRetentionInterval);
        }

        public async Task<TResult> GetOrAddAsync<TResult>(string key,
            Func<Task<TResult>> valueFactory, TimeSpan retentionInterval) where TResult : class
        {
            // The cached entry is the Task<TResult>, so later callers for the key await the same
            // task. Reading that key through a non-async overload fails the cast.
            return await GetOrAdd<Task<TResult>>(
                key,
                async () => await valueFactory(),
                retentionInterval
                );
        }

        public async Task<TResult> GetOrAddAsync<TResult>(string key,
            Func<Task<TResult>> valueFactory) where TResult : class
        {
            return await GetOrAddAsync(key, valueFactory, Options.DefaultCachedValueRetentionInterval);
        }


        public TResult GetOrAdd<TResult>(string key,
            Func<Task<TResult>> valueFactory) where TResult : class
        {
            // Blocks the calling thread until the task completes, then caches the unwrapped
            // result.
            return GetOrAdd(key, () => valueFactory().GetAwaiter().GetResult());
        }


        public TResult GetOrAdd<TResult>(string key, Func<Task<TResult>> valueFactory, TimeSpan retentionInterval)
            where TResult : class
        {
            return GetOrAdd(key, () => valueFactory().GetAwaiter().GetResult(), retentionInterval);
        }


        CacheItemPolicy CreatePolicy(TimeSpan retentionInterval)
        {
            var policy = new CacheItemPolicy
            {
                Priority = CacheItemPriority.Default,
                AbsoluteExpiration = DateTimeOffset.Now.Add(retentionInterval)
            };

            // When a monitor is configured, each entry also gets a CacheMonitor built from it.
            if (Options.Monitor != null)
                policy.ChangeMonitors.Add(new CacheMonitor(Options.Monitor));

            return policy;
        }

        bool SetLock(string key)
        {
            // One lock per key while its value is built; UnLock removes it. A caller that waited on a
            // lock that its holder has since removed lets it go and takes the key's current one.
            while (true)
            {
                var rwl = _locks.GetOrAdd(key, k => new ReaderWriterLockSlim());
                rwl.EnterWriteLock();
                // Checked only after entering, because the lock may have been removed while this
                // caller waited.
                if (_locks.TryGetValue(key, out var current) && current == rwl)
                    return true;
                rwl.ExitWriteLock();
            }
        }

        void UnLock(string key)
        {
            ReaderWriterLockSlim rwl;
            // The lock is removed before it is released, so a waiter wakes to find the key missing
            // or mapped to a new lock. Example: A holds L1 and B waits on L1; A removes L1 and
            // exits; B enters L1, fails the check, exits it and loops to create L2.
            if (_locks.TryRemove(key, out rwl))
                rwl.ExitWriteLock();
        }

        #region IDisposable Support

        /// <summary>
        /// The finalizer and Dispose run the same steps, and _isDisposed makes repeat calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                foreach (var kvp in _locks)
                {
                    kvp.Value.Dispose();
                }
                _locks = null;

                if (_cache != null)
                {
                    _cache.Dispose();
                    _cache = null;
                }

                _isDisposed = true;
            }
        }


       ~Cache()
        {
            Dispose(false);
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

    }
}
