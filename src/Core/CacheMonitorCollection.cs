/*
 * Thread-safe registry of live monitors keyed by unique id.
 */
namespace ApplicationBlock.Caching.Core
{
    using System.Collections.Generic;

    internal class CacheMonitorCollection
    {
        private readonly object _lockObject = new object();
        private Dictionary<string, CacheMonitor> _monitors = new Dictionary<string, CacheMonitor>();
        /// <summary>
        /// The monitor being notified inside Clear, so a reentrant Remove for it can be recognized.
        /// </summary>
        private CacheMonitor _lockedMonitor;

        public void Add(string key, CacheMonitor value)
        {
            lock (_lockObject)
            {
                _monitors.Add(key, value);
            }
        }

        public void Clear()
        {
            lock (_lockObject)
            {
                foreach (var pair in _monitors)
                {
                    _lockedMonitor = pair.Value;

                    _lockedMonitor.OnChanged();
                }

                _lockedMonitor = null;

                _monitors.Clear();
            }
        }

        public void Remove(string key, CacheMonitor value)
        {
            lock (_lockObject)
            {
                // The lock is reentrant, so a notified monitor disposing on the same thread
                // reaches here mid-loop; skipping it avoids changing the dictionary during
                // enumeration, and Clear empties it afterwards.
                if (ReferenceEquals(_lockedMonitor,value) == false)
                {
                    _monitors.Remove(key);
                }
            }
        }
    }
}
