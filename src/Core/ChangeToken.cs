/*
 * Exposes a cache's version as a polling change token: each HasChanged read refreshes the cache
 * version and compares it to the last one seen.
 */
using System;
using Microsoft.Extensions.Primitives;

namespace ApplicationBlock.Caching.Core
{
    internal class ChangeToken : IChangeToken
    {
        private readonly Cache _cache;
        private string _cacheEntryVersion;

        public ChangeToken(Cache cache)
        {
            this._cache = cache;
        }

        public bool HasChanged
        {
            get
            {
                this._cache.CheckVersion();
                bool result = false;

                if (this._cache.Version != this._cacheEntryVersion)
                {
                    // The first read only records the version and returns false; later reads
                    // return true once for each new version.
                    result = this._cacheEntryVersion != null;
                    this._cacheEntryVersion = this._cache.Version;
                }

                return result;
            }
        }

        public bool ActiveChangeCallbacks
        {
            // Callers must poll HasChanged, since no callbacks are raised.
            get { return false; }
        }

        public IDisposable RegisterChangeCallback(Action<object> callback, object state)
        {
            throw new NotSupportedException();
        }
    }
}
