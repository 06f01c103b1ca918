/*
 * Cache configuration: optional monitor settings and a default retention interval of one day.
 */
namespace ApplicationBlock.Caching.Configuration
{
    using System;

    public class CacheOptions
    {
        public CacheMonitorSettings Monitor { get; set; }

        public TimeSpan DefaultCachedValueRetentionInterval { get; set; } = TimeSpan.FromDays(1);
    }
}
