/*
 * A ChangeMonitor whose instances all share one static version checker: the first monitor created
 * starts the checker with its settings, and every monitor registers itself in a static collection
 * under a new GUID. When the checker reports a version change, the collection raises OnChanged on
 * each registered monitor and empties itself, and then the change callback from those first
 * settings runs. Disposing a monitor unregisters it.
 */
namespace ApplicationBlock.Caching.Core
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Caching;
    using ApplicationBlock.Caching.Configuration;

    internal class CacheMonitor : ChangeMonitor
    {
        private static readonly object LockObject = new object();
        private static readonly CacheMonitorCollection Monitors = new CacheMonitorCollection();
        private static CacheVersionChecker _versionChecker;
        private bool _isDisposed;

        public CacheMonitor(CacheMonitorSettings settings)
        {
            UniqueId = Guid.NewGuid().ToString();
            var success = false;

            try
            {
                Initialize(settings);

                Monitors.Add(UniqueId, this);

                success = true;
            }
            finally
            {
                // The ChangeMonitor contract requires InitializationComplete even on failure; a
                // monitor that did not register is then disposed.
                InitializationComplete();

                if (!success)
                {
                    Dispose();
                }
            }
        }

        private static void Initialize(CacheMonitorSettings settings)
        {
            if (_versionChecker == null)
            {
                lock (LockObject)
                {
                    if (_versionChecker == null)
                    {
                        // Only the settings passed here are used, since the checker is created
                        // once; settings given to later monitors are ignored.
                        _versionChecker = new CacheVersionChecker(settings, () =>
                        {
                            Monitors.Clear();

                            settings?.OnChangedVersionCallback?.Invoke();
                        });

                        _versionChecker.Start();
                    }
                }
            }
        }

        public void OnChanged()
        {
            OnChanged(null);
        }

        public sealed override string UniqueId { get; }

        ~CacheMonitor()
        {
            Dispose(false);
        }

        protected override void Dispose(bool disposing)
        {
            // Makes repeated disposal a no-op.
            if (_isDisposed == false)
            {
                Monitors.Remove(UniqueId, this);

                _isDisposed = true;
            }
        }
    }
}
