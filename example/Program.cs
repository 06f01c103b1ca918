/*
 * Shows the configured cache dropping entries when a polled version string changes and when Clear
 * is called. Each rebuild bumps the build counter, so the second call reuses build 1 while the
 * last two calls show new builds.
 */
using System;
using System.Threading;
using ApplicationBlock.Caching.Configuration;

var version = "1";
var builds = 0;

CacheManager.Options(o => o.WithMonitor(m =>
{
    m.GetCacheVersionCallback = () => version;
    m.OnChangedVersionCallback = () => Console.WriteLine("version changed: cached items dropped");
    m.CacheVersionCheckFrequency = TimeSpan.FromMilliseconds(100);
}));

var cache = CacheManager.GetCache();
Func<string> build = () => "value built " + ++builds + " time(s)";

Console.WriteLine("first call: " + cache.GetOrAdd("greeting", build));
Console.WriteLine("second call: " + cache.GetOrAdd("greeting", build));

version = "2";
// Sleeping 500 ms gives the 100 ms version check several chances to see "2".
Thread.Sleep(500);
Console.WriteLine("after the version change: " + cache.GetOrAdd("greeting", build));

cache.Clear();
Console.WriteLine("after Clear: " + cache.GetOrAdd("greeting", build));
