/*
 * Marks cached items as changed when a caller-supplied version number rises. SetGetVersion must
 * run first, or the constructor throws. The first monitor records the starting version and starts
 * one shared timer, and every monitor registers in a static dictionary. On each tick, a higher
 * version fires OnChanged for every registered monitor and then empties the dictionary, so each
 * monitor fires at most once.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Timers;
using System.Runtime.Caching;

namespace ApplicationBlock.Caching
{
  internal class CacheMonitor : ChangeMonitor
  {
    private static readonly object LockObject = new object();

    private static Timer _timer;
    private static double _checkCacheVersionInterval = Constants.DefaultCheckCacheVersionInterval;
    private static Dictionary<string, CacheMonitor> _monitors;
    /// <summary>
    /// Holds the monitor being notified, so a Dispose of that monitor during its notification
    /// leaves the dictionary alone while the loop enumerates it.
    /// </summary>
    private static CacheMonitor _lockedMonitor;
    private static int _originalCacheVersion;
    private static Func<int> _getCacheVersion;
    private bool _isDisposed;

    internal static bool IsConfigured { get; private set; }

    public static void SetGetVersion(Func<int> getCacheVersion, double checkCacheVersionInterval)
    {
      _getCacheVersion = getCacheVersion;
      _checkCacheVersionInterval = checkCacheVersionInterval;
      IsConfigured = _getCacheVersion != null;
    }

    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
    public CacheMonitor()
    {
      UniqueId = Guid.NewGuid().ToString();

      bool success = false;

      try
      {
        if(_checkCacheVersionInterval <= 0)
          throw new ArgumentException("CheckVersionInterval must be greater than 0");

        if(_getCacheVersion == null)
          throw new ArgumentException("getCacheVersion delegate must not be null");

        if(_timer == null)
        {
          lock (LockObject)
          {
            if(_timer == null)
            {
              _monitors = new Dictionary<string, CacheMonitor>();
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
        // ChangeMonitor requires InitializationComplete before Dispose, so it runs even on
        // failure; a failed constructor then disposes itself, which removes any registration.
        InitializationComplete();
        if(!success)
          Dispose();
      }
    }

    private static void CheckForChanges(object sender, ElapsedEventArgs e)
    {
      // Disabling the timer keeps a slow version delegate from overlapping the next tick; finally
      // re-enables it even if the delegate throws.
      _timer.Enabled = false;
      try
      {
        var currentCacheVersion = _getCacheVersion();

        // Example: with original 3, a current value of 3 or 2 returns without notifying; a current
        // value of 4 records 4 and notifies all monitors.
        if(_originalCacheVersion >= currentCacheVersion)
          return;

        _originalCacheVersion = currentCacheVersion;

        lock (LockObject)
        {
          foreach (var monitor in _monitors)
          {
            _lockedMonitor = monitor.Value;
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

    public override sealed string UniqueId { get; }

    ~CacheMonitor()
    {
      Dispose(false);
    }

    protected override void Dispose(bool disposing)
    {
      if(!_isDisposed)
      {
        lock (LockObject)
        {
          if(_lockedMonitor != this)
            _monitors?.Remove(UniqueId);
        }
      }
      _isDisposed = true;
    }
  }
}
