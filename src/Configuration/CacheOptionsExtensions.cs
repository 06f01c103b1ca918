/*
 * Fluent helper that creates the monitor settings on first use, then lets the caller fill them in.
 */
namespace ApplicationBlock.Caching.Configuration
{
    using System;

    public static class CacheOptionsExtensions
    {
        public static CacheOptions WithMonitor(this CacheOptions cacheOptions, Action<CacheMonitorSettings> configureOptions)
        {
            if (configureOptions == null) throw new ArgumentNullException(nameof(configureOptions));

            // Reuses existing settings, so repeated calls add to the same object instead of
            // replacing it.
            if(cacheOptions.Monitor == null)
            {
                cacheOptions.Monitor = new CacheMonitorSettings();
            }

            configureOptions.Invoke(cacheOptions.Monitor);

            return cacheOptions;
        }
    }
}
