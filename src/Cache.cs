namespace ApplicationBlock.Caching
{
	#region Namespace Inclusions

	using System;
	using System.Collections.Concurrent;
	using System.Globalization;
	using System.Runtime.Caching;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Diagnostics.CodeAnalysis;
	#endregion

	/// <summary>
	/// Process-local cache over a named MemoryCache. A miss is filled under a per-key write lock,
	/// so different keys can fill at the same time.
	/// </summary>
	internal class Cache : IDisposable, ICache
	{
		private bool _isDisposed;

		private MemoryCache _cache = new MemoryCache(Constants.CacheName);

		private ConcurrentDictionary<string, ReaderWriterLockSlim> _locks = new ConcurrentDictionary<string, ReaderWriterLockSlim>();

		/// <summary>
		/// Static, so every Cache instance shares this default, and a change applies only to items
		/// added afterwards.
		/// </summary>
		private static double _defaultCachedValueRetentionInterval = Constants.DefaultCachedValueRetentionInterval;

		/// <summary>
		/// Clears all of the items in the cache
		/// </summary>
		public void Clear()
		{
			// Replaces the whole store at once instead of removing entries one by one.
			_cache.Dispose();
			_cache = new MemoryCache(Constants.CacheName);
		}

		/// <summary>
		///	Returns a cached item. If the item is not found then it is added to the cache
		/// </summary>
		/// <remarks>
		///	Item types can be anything; a <c>null</c> result is returned but not cached. <br/>
		///	<br/>
		///	The policy for cached items:<br/>
		///	 - items are removed from the cache after the retention interval<br/>
		///	 - it is never called <c>valueFactory</c> more than one time for the same key while the item is cached.<br/>
		///	<br/>
		///	NOTE: The <c>valueFactory</c> delegate should avoid long-time-consuming-operations,
		///	since adding items to the cache is synchronized across threads. Otherwise accessing the cache (get, add) will take a long time.<br/>
		/// </remarks>
		/// <typeparam name="TResult">The type of the cached item</typeparam>
		/// <param name="key">The key for the needed item</param>
		/// <param name="valueFactory">The delegate for adding items in the cache</param>
		/// <param name="retentionInterval">The time the cached value will be cached for (x millisec)</param>
		/// <returns>The object of type TResult</returns>
		public TResult GetOrAdd<TResult>(string key, Func<TResult> valueFactory, double retentionInterval)
			where TResult : class
		{
			if (string.IsNullOrWhiteSpace(key))
			{
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "{0} must not be null, empty or consist only of whitespaces", "key"));
			}

			if (valueFactory == null)
			{
				throw new ArgumentNullException(string.Format(CultureInfo.InvariantCulture, "{0} delegate must not be null", "valueFactory"));
			}

			//get the current cache item
			var storeValue = this._cache.Get(key) as TResult;

			//verify the result
			if (storeValue == null)
			{
				//lock the existence of the value
				SetLock(key);

				// Looks again after taking the lock, because another thread may have stored the
				// item while this one waited. This keeps the factory to one run per key while the
				// item is cached.
				try
				{
					//get the current cache item
					storeValue = this._cache.Get(key) as TResult;

					//if still no item exists
					if (storeValue == null)
					{
						//create the store value
						storeValue = valueFactory();

						//add this item to the cache; MemoryCache takes no null value
						if (storeValue != null)
						{
							this._cache.Set(key, storeValue, CreatePolicy(retentionInterval));
						}
					}

				}
				finally
				{
					// Released in finally so a throwing factory does not leave the key locked;
					// nothing is cached in that case.
					UnLock(key);
				}
			}

			//return the cached item
			return storeValue;
		}

		public TResult GetOrAdd<TResult>(string key, Func<TResult> valueFactory, TimeSpan retentionInterval)
			where TResult : class
		{
			return this.GetOrAdd(key, valueFactory, retentionInterval.TotalMilliseconds);
		}

		/// <summary>
		/// Caches the Task itself, so later callers for the key get the same task.
		/// </summary>
		public Task<TResult> GetOrAddAsync<TResult>(string key, Func<Task<TResult>> valueFactory, TimeSpan retentionInterval)
			where TResult : class
		{
			return this.GetOrAdd(key, valueFactory, retentionInterval.TotalMilliseconds);
		}

		public Task<TResult> GetOrAddAsync<TResult>(string key, Func<Task<TResult>> valueFactory)
			where TResult : class
		{
			return this.GetOrAdd(key, valueFactory, _defaultCachedValueRetentionInterval);
		}

		public static void SetDefaultCachedValueRetentionInterval(double defaultCachedValueRetentionInterval)
		{
			_defaultCachedValueRetentionInterval = defaultCachedValueRetentionInterval;
		}

		public TResult GetOrAdd<TResult>(string key, Func<TResult> valueFactory)
			where TResult : class
		{
			return this.GetOrAdd(key, valueFactory, _defaultCachedValueRetentionInterval);
		}

		/// <summary>
		///	Create cache policy
		/// </summary>
		/// <returns>The cache policy</returns>
		private static CacheItemPolicy CreatePolicy(double retentionInterval)
		{
			//create policy
			var policy = new CacheItemPolicy
			{
				Priority = CacheItemPriority.Default,
				AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(retentionInterval),
			};

			// Without a monitor, items leave only by expiry, Clear or memory trimming.
			if (CacheMonitor.IsConfigured)
			{
				policy.ChangeMonitors.Add(new CacheMonitor());
			}

			return policy;
		}

		/// <summary>
		/// The lock is owned by _locks until UnLock removes it, or disposed in Dispose.
		/// </summary>
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
		private void SetLock(string key)
		{
			// One lock per key while its value is built; UnLock removes it. A caller that waited on
			// a lock that its holder has since removed lets it go and takes the key's current one.
			while (true)
			{
				var keyLock = this._locks.GetOrAdd(key, k => new ReaderWriterLockSlim());
				keyLock.EnterWriteLock();
				ReaderWriterLockSlim current;
				if (this._locks.TryGetValue(key, out current) && current == keyLock)
				{
					return;
				}
				keyLock.ExitWriteLock();
			}
		}

		private void UnLock(string key)
		{
			ReaderWriterLockSlim keyLock;
			if (this._locks.TryRemove(key, out keyLock))
			{
				keyLock.ExitWriteLock();
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!this._isDisposed)
			{

				foreach (var pair in this._locks)
				{
					pair.Value.Dispose();
				}
				this._locks = null;

				if (this._cache != null)
				{
					this._cache.Dispose();
					this._cache = null;
				}

				this._isDisposed = true;
			}
		}

		~Cache()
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
