/*
 * Version polling settings: a version reader, a change callback, and a check interval defaulting
 * to two minutes.
 */
namespace ApplicationBlock.Caching.Configuration
{
    using System;

    public class CacheMonitorSettings
    {
        public Func<string> GetCacheVersionCallback { get; set; }

        public Action OnChangedVersionCallback { get; set; }

        public TimeSpan CacheVersionCheckFrequency { get; set; } = TimeSpan.FromMinutes(2);
    }
}
