/*
 * Keeps one shared Cache, created lazily on first use, and exposes it through static members. The
 * retention and version-monitor settings are passed on to Cache and CacheMonitor.
 */
using System;
using System.Runtime.Caching;

namespace ApplicationBlock.Caching
{
  public static class CacheManager
  {
    private static readonly object SyncRoot = new object();

    /// <summary>
    /// Volatile so the unlocked first check in Instance sees a fully constructed object; the second
    /// check under SyncRoot stops two threads from each creating a Cache.
    /// </summary>
    private static volatile Cache _instance;

    private static Cache Instance
    {
      get
      {
        if(_instance == null)
          lock (SyncRoot)
          {
            if(_instance == null)
              _instance = new Cache();
          }

        return _instance;
      }
    }

    public static void SetDefaultCachedValueRetentionInterval(double defaultCachedValueRetentionInterval)
    {
      // Fully qualified because the Cache property below hides the type name inside this class.
      ApplicationBlock.Caching.Cache.SetDefaultCachedValueRetentionInterval(defaultCachedValueRetentionInterval);
    }

    public static void ConfigureMonitor(Func<int> getVersionCallback, double checkCacheVersionInterval)
    {
      CacheMonitor.SetGetVersion(getVersionCallback, checkCacheVersionInterval);
    }

    public static void ConfigureMonitor(Func<int> getVersionCallback)
    {
      CacheMonitor.SetGetVersion(getVersionCallback, Constants.DefaultCheckCacheVersionInterval);
    }

    public static ICache Cache => Instance;

    public static void ClearClear()
    {
      Instance.Clear();
    }
  }
}
