/*
 * Tests the configured CacheManager API through the ICache that GetCache returns. It checks that a
 * factory runs once per key until its retention lapses, that Options sets the default retention
 * and a version monitor, and how Clear, bad arguments and throwing factories behave. Every test
 * works on the same process-wide cache, so each one uses its own keys. WaitUntil and KeepsLockFor
 * come from LegacyCacheManagerTests through the static import.
 */
using System;
using System.Threading.Tasks;
using Xunit;
using ApplicationBlock.Caching.Configuration;
using static ApplicationBlock.Caching.Tests.LegacyCacheManagerTests;

namespace ApplicationBlock.Caching.Tests
{
    using CacheManager = ApplicationBlock.Caching.Configuration.CacheManager;

    public class ConfiguredCacheManagerTests
    {
        [Fact]
        public void GetOrAdd_RunsFactoryOncePerKey_AndRebuildsAfterShortRetention()
        {
            var cache = CacheManager.GetCache();
            var runs = 0;
            // Each run bumps the counter, so the returned text tells which build produced it:
            // value1 is the first run, value2 the second.
            Func<string> factory = () => "value" + ++runs;

            Assert.Equal("value1", cache.GetOrAdd("configured.f", factory));
            Assert.Equal("value1", cache.GetOrAdd("configured.f", factory));

            // A new key builds again and gives value2, and the repeat call within 50 ms returns it
            // from the cache.
            Assert.Equal("value2", cache.GetOrAdd("configured.f.short", factory, TimeSpan.FromMilliseconds(50)));
            Assert.Equal("value2", cache.GetOrAdd("configured.f.short", factory, TimeSpan.FromMilliseconds(50)));
            // Once the 50 ms entry lapses, a poll rebuilds value3 and stores it for a minute, so
            // every later poll keeps seeing value3.
            Assert.True(WaitUntil(() => cache.GetOrAdd("configured.f.short", factory, TimeSpan.FromMinutes(1)) == "value3"));

            // A factory that returns null gives null back instead of an error.
            Assert.Null(cache.GetOrAdd<string>("configured.f.null", () => null));
            // After the build finishes, the key has no entry left in the private lock table.
            Assert.False(KeepsLockFor(cache, "configured.f"));
        }

        [Fact]
        public async Task GetOrAddAsync_BothOverloads_RunFactoryOnce()
        {
            var cache = CacheManager.GetCache();
            var runs = 0;
            // Task.Yield makes the result arrive only after a real await.
            Func<Task<string>> factory = async () => { await Task.Yield(); return "value" + ++runs; };

            Assert.Equal("value1", await cache.GetOrAddAsync("configured.g", factory));
            Assert.Equal("value1", await cache.GetOrAddAsync("configured.g", factory));
            Assert.Equal("value2", await cache.GetOrAddAsync("configured.g.span", factory, TimeSpan.FromMinutes(1)));
            Assert.Equal("value2", await cache.GetOrAddAsync("configured.g.span", factory, TimeSpan.FromMinutes(1)));
            // Four calls over two keys ran the factory only twice.
            Assert.Equal(2, runs);
        }

        [Fact]
        public void DefaultCachedValueRetentionInterval_IsUsedWithoutAnInterval()
        {
            var runs = 0;
            Func<string> factory = () => "value" + ++runs;

            // The GetOrAdd calls below pass no interval, so they pick up this 50 ms default.
            CacheManager.Options(o => o.DefaultCachedValueRetentionInterval = TimeSpan.FromMilliseconds(50));
            try
            {
                CacheManager.GetCache().GetOrAdd("configured.h", factory);
                // value1 lapses after about 50 ms, and the next call builds value2.
                Assert.True(WaitUntil(() => CacheManager.GetCache().GetOrAdd("configured.h", factory) != "value1"));
            }
            finally
            {
                // Sets a one-day default again so later tests don't inherit 50 ms retention.
                CacheManager.Options(o => o.DefaultCachedValueRetentionInterval = TimeSpan.FromDays(1));
            }
        }

        [Fact]
        public void WithMonitor_ChangedVersionDropsCachedItems_ThenCallsBack()
        {
            var cache = CacheManager.GetCache();
            var version = "1";
            var runs = 0;
            var dropped = false;
            var callbackSawDrop = false;
            Func<string> factory = () => "value" + ++runs;

            // This monitor has a check frequency but no version callback, and in that state the
            // test expects GetOrAdd to throw ArgumentNullException.
            CacheManager.Options(o => o.WithMonitor(m => m.CacheVersionCheckFrequency = TimeSpan.FromMilliseconds(20)));
            Assert.Throws<ArgumentNullException>(() => cache.GetOrAdd("configured.i", () => "unmonitored"));

            CacheManager.Options(o => o.WithMonitor(m =>
            {
                m.GetCacheVersionCallback = () => version;
                m.OnChangedVersionCallback = () =>
                {
                    // The callback reads the cache itself, and getting "rebuilt" proves the items
                    // were dropped before it ran.
                    callbackSawDrop = cache.GetOrAdd("configured.i", () => "rebuilt") == "rebuilt";
                    // Set last, so once WaitUntil sees it, callbackSawDrop already holds its final
                    // value.
                    dropped = true;
                };
            }));
            Assert.Equal("value1", cache.GetOrAdd("configured.i", factory));
            Assert.Equal("value1", cache.GetOrAdd("configured.i", factory));

            // The monitor's next check sees a version string different from "1".
            version = "2";
            Assert.True(WaitUntil(() => dropped));
            Assert.True(callbackSawDrop);
        }

        [Fact]
        public void Clear_EmptiesTheCache()
        {
            var cache = CacheManager.GetCache();
            var runs = 0;
            Func<string> factory = () => "value" + ++runs;
            cache.GetOrAdd("configured.j", factory);

            cache.Clear();

            // value2 shows that Clear removed value1 and the factory ran again.
            Assert.Equal("value2", cache.GetOrAdd("configured.j", factory));
        }

        [Fact]
        public void BadArguments_AreRejected_AndAThrowingFactoryCachesNothing()
        {
            var cache = CacheManager.GetCache();
            // A key made only of whitespace is rejected.
            Assert.Throws<ArgumentException>(() => cache.GetOrAdd(" ", () => "value"));
            // The cast decides which overload a bare null binds to.
            Assert.Throws<ArgumentNullException>(() => cache.GetOrAdd<string>("configured.k", (Func<string>)null));
            Assert.Throws<ArgumentNullException>(() => CacheManager.Options(null));
            Assert.Throws<ArgumentNullException>(() => CacheManager.Options().WithMonitor(null));

            // The factory's exception reaches the caller with its type unchanged.
            Assert.Throws<InvalidOperationException>(() => cache.GetOrAdd<string>("configured.k", () => throw new InvalidOperationException()));
            // The same key then builds normally, so the failed run left no value behind.
            Assert.Equal("value", cache.GetOrAdd("configured.k", () => "value"));
        }
    }
}
