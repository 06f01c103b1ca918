/*
 * Tests the static legacy CacheManager API through CacheManager.Cache, in the same way as the
 * configured tests. It covers factories that run once per key, expiry, a default retention given
 * in milliseconds, a monitor that polls an integer version, ClearClear and argument checks. It
 * also supplies the two helpers that the configured tests import: WaitUntil polls a condition, and
 * KeepsLockFor inspects the cache's private lock table by reflection.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

// The caches and monitors are process-wide: tests run one at a time, each with its own keys.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApplicationBlock.Caching.Tests
{
    public class LegacyCacheManagerTests
    {
        /// <summary>
        /// Checks the condition every 10 ms and returns false after 10 seconds, so a timing test
        /// fails instead of hanging.
        /// </summary>
        internal static bool WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(10))
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }

        // The per-key lock that a miss takes while its value is built.
        internal static bool KeepsLockFor(ICache cache, string key)
        {
            // Reads a non-public instance field named _locks from the cache's runtime type; if the
            // field is absent, GetField returns null and the GetValue call throws.
            var locks = cache.GetType().GetField("_locks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cache);
            // Lock entries are looked up by the cache key itself.
            return ((IDictionary)locks).Contains(key);
        }

        [Fact]
        public void GetOrAdd_RunsFactoryOncePerKey_AndRebuildsAfterShortRetention()
        {
            var runs = 0;
            Func<string> factory = () => "value" + ++runs;

            Assert.Equal("value1", CacheManager.Cache.GetOrAdd("legacy.a", factory));
            Assert.Equal("value1", CacheManager.Cache.GetOrAdd("legacy.a", factory));

            // A fresh key builds value2 with 50 ms retention, and the repeat call reuses it.
            Assert.Equal("value2", CacheManager.Cache.GetOrAdd("legacy.a.short", factory, TimeSpan.FromMilliseconds(50)));
            Assert.Equal("value2", CacheManager.Cache.GetOrAdd("legacy.a.short", factory, TimeSpan.FromMilliseconds(50)));
            // After the short entry lapses, the rebuilt value3 is held for a minute, so polls keep
            // returning it.
            Assert.True(WaitUntil(() => CacheManager.Cache.GetOrAdd("legacy.a.short", factory, TimeSpan.FromMinutes(1)) == "value3"));

            Assert.Null(CacheManager.Cache.GetOrAdd<string>("legacy.a.null", () => null));
            // The lock taken during the build is gone afterwards.
            Assert.False(KeepsLockFor(CacheManager.Cache, "legacy.a"));
        }

        [Fact]
        public async Task GetOrAddAsync_BothOverloads_RunFactoryOnce()
        {
            var runs = 0;
            Func<Task<string>> factory = async () => { await Task.Yield(); return "value" + ++runs; };

            Assert.Equal("value1", await CacheManager.Cache.GetOrAddAsync("legacy.b", factory));
            Assert.Equal("value1", await CacheManager.Cache.GetOrAddAsync("legacy.b", factory));
            Assert.Equal("value2", await CacheManager.Cache.GetOrAddAsync("legacy.b.span", factory, TimeSpan.FromMinutes(1)));
            Assert.Equal("value2", await CacheManager.Cache.GetOrAddAsync("legacy.b.span", factory, TimeSpan.FromMinutes(1)));
            // Two keys, each built once, even across both overloads.
            Assert.Equal(2, runs);
        }

        [Fact]
        public void SetDefaultCachedValueRetentionInterval_AppliesToItemsAddedAfterwards()
        {
            var runs = 0;
            Func<string> factory = () => "value" + ++runs;
            // Stored as value1 under the default that was in force before the change below.
            CacheManager.Cache.GetOrAdd("legacy.c.before", factory);

            // The argument is in milliseconds: 50 here, and
            // TimeSpan.FromDays(1).TotalMilliseconds, which is 86,400,000, in the finally block.
            CacheManager.SetDefaultCachedValueRetentionInterval(50);
            try
            {
                CacheManager.Cache.GetOrAdd("legacy.c", factory);
                // legacy.c first got value2, and after about 50 ms it rebuilds to value3, which
                // ends the poll.
                Assert.True(WaitUntil(() => CacheManager.Cache.GetOrAdd("legacy.c", factory) != "value2"));
            }
            finally
            {
                CacheManager.SetDefaultCachedValueRetentionInterval(TimeSpan.FromDays(1).TotalMilliseconds);
            }

            // Still value1: the shorter default did not affect an item stored before it was set.
            Assert.Equal("value1", CacheManager.Cache.GetOrAdd("legacy.c.before", factory));
        }

        [Fact]
        public void ConfigureMonitor_OnlyARiseOfTheVersionDropsCachedItems()
        {
            var version = 5;
            var runs = 0;
            Func<string> factory = () => "value" + ++runs;
            // The monitor reads the captured integer, so the assignments below change what it
            // sees.
            CacheManager.ConfigureMonitor(() => version, 20);
            CacheManager.Cache.GetOrAdd("legacy.d", factory);

            // Going down to 4 and back to 5 drops nothing, as the value1 that is still cached
            // after two 200 ms waits shows.
            version = 4;
            Thread.Sleep(200);
            version = 5;
            Thread.Sleep(200);
            Assert.Equal("value1", CacheManager.Cache.GetOrAdd("legacy.d", factory));

            // A rise to 6 drops the entry, so polling soon gets the rebuilt value2.
            version = 6;
            Assert.True(WaitUntil(() => CacheManager.Cache.GetOrAdd("legacy.d", factory) == "value2"));
        }

        [Fact]
        public void ClearClear_EmptiesTheCache()
        {
            var runs = 0;
            Func<string> factory = () => "value" + ++runs;
            CacheManager.Cache.GetOrAdd("legacy.e", factory);

            // ClearClear empties the shared cache, so value2 comes from a fresh build.
            CacheManager.ClearClear();

            Assert.Equal("value2", CacheManager.Cache.GetOrAdd("legacy.e", factory));
        }

        [Fact]
        public void GetOrAdd_RejectsBadArguments_AndCachesNothingWhenTheFactoryThrows()
        {
            Assert.Throws<ArgumentException>(() => CacheManager.Cache.GetOrAdd(" ", () => "value"));
            // A whitespace-only key and a null factory are both rejected before any build.
            Assert.Throws<ArgumentNullException>(() => CacheManager.Cache.GetOrAdd<string>("legacy.f", null));

            // The exception passes through, and the next call with the same key builds "value", so
            // nothing was stored.
            Assert.Throws<InvalidOperationException>(() => CacheManager.Cache.GetOrAdd<string>("legacy.f", () => throw new InvalidOperationException()));
            Assert.Equal("value", CacheManager.Cache.GetOrAdd("legacy.f", () => "value"));
        }
    }
}
