/*
 * Provides a cache change monitor that fires when a polled integer version goes up. All instances
 * share one static timer, a registry of live monitors and the last version seen. SetGetVersion
 * must supply the delegate before any monitor is built. The first constructor creates and starts
 * the timer. Each tick polls the version and, on an increase, signals every registered monitor and
 * empties the registry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Timers;
using static System.Threading.Monitor;

namespace ApplicationBlock.Caching
{
    internal class CacheVersionChangeMonitor : ChangeMonitor
	{
		private static readonly object LockObject = new object();
		private static Timer _timer;
		private static Dictionary<string, CacheVersionChangeMonitor> _monitors;
		private static CacheVersionChangeMonitor _lockedMonitor;
		private static int _originalCacheVersion;
		private static double _checkCacheVersionInterval = Constants.DefaultCheckCacheVersionInterval;
		private static Func<int> _getCacheVersion;
		internal static bool IsConfigured { get; private set; }

		/// <summary>
		/// The interval is read only when the shared timer is first created, so a later call
		/// changes the polling delegate but not the running timer's period.
		/// </summary>
		public static void SetGetVersion(Func<int> getCacheVersion, double checkCacheVersionInterval)
		{
			_getCacheVersion = getCacheVersion;
			_checkCacheVersionInterval = checkCacheVersionInterval;
			IsConfigured = _getCacheVersion != null;
		}

		public sealed override string UniqueId { get; }
		private bool _isDisposed;

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
		public CacheVersionChangeMonitor()
		{
			UniqueId = Guid.NewGuid().ToString();
			var success = false;
			try
			{
				if (_checkCacheVersionInterval <= 0)
				{
					throw new ArgumentException("CheckVersionInterval must be greater than 0");

				}
				if (_getCacheVersion == null)
				{
					throw new ArgumentException("getCacheVersion delegate must not be null");
				}
				if (_timer == null)
				{
					lock (LockObject)
					{
						// The second check under the lock stops two threads that pass the first
						// check at once from each creating a timer.
						if (_timer == null)
						{
							_monitors = new Dictionary<string, CacheVersionChangeMonitor>();
							_originalCacheVersion = _getCacheVersion();
							_timer = new Timer
							{
								Interval = _checkCacheVersionInterval
							};

							_timer.Elapsed += CheckForChanges;
							_timer.Start();
						}
					}
				}
				lock (LockObject)
				{
					_monitors.Add(UniqueId, this);
				}
				success = true;
			}
			finally
			{
				// It runs in finally because ChangeMonitor needs InitializationComplete before
				// Dispose, including on failure.
				InitializationComplete();

				if (!success)
				{
					Dispose();
				}
			}

		}

		private static void CheckForChanges(object sender, ElapsedEventArgs e)
		{
			_timer.Enabled = false;
			try
			{
				var cacheVersion = _getCacheVersion();
				// Only an increase notifies: with 3 stored, a poll of 4 signals and stores 4,
				// while a later 4 or 2 does nothing.
				if (_originalCacheVersion >= cacheVersion) return;
				_originalCacheVersion = cacheVersion;

				lock (LockObject)
				{
					foreach (var monitorKvp in _monitors)
					{
						_lockedMonitor = monitorKvp.Value;
						_lockedMonitor.OnChanged(null);
					}
					_lockedMonitor = null;
					_monitors.Clear();
				}
			}
			finally
			{
				_timer.Enabled = true;
			}
		}

		~CacheVersionChangeMonitor()
		{
			Dispose(false);
		}

		protected override void Dispose(bool disposing)
		{
			if (!_isDisposed)
			{
				lock (LockObject)
				{
					// The lock is re-entrant, so a dispose raised during the loop over monitors
					// would otherwise remove an entry mid-enumeration.
					if (_lockedMonitor != this)
					{
						_monitors?.Remove(UniqueId);
					}
				}
			}
			_isDisposed = true;
		}
	}
}
