/*
 * Holds one process-wide Cache, created lazily by whichever member is called first, and exposes
 * its options for configuration and the instance itself through the ICache interface.
 */
namespace ApplicationBlock.Caching.Configuration
{
    using System;
    using Core;

    public static class CacheManager
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Volatile so a thread reading it outside the lock sees a fully constructed Cache.
        /// </summary>
        private static volatile Cache _instance;

        private static Cache Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        // Checked again under the lock so two threads that both saw null create
                        // only one Cache.
                        if (_instance == null)
                        {
                            _instance = new Cache();
                        }
                    }
                }

                return _instance;
            }
        }

        public static CacheOptions Options(Action<CacheOptions> configurationCallback)
        {
            if (configurationCallback == null) throw new ArgumentNullException(nameof(configurationCallback));

            var cacheOptions = Options();

            configurationCallback.Invoke(cacheOptions);

            return cacheOptions;
        }

        public static CacheOptions Options()
        {
            return Instance.Options;
        }

        public static ICache GetCache()
        {
            return Instance;
        }
    }
}
