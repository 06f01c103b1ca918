/*
 * Polls a version callback on a timer and calls onChangedVersion when the returned string differs
 * from the last one seen. The constructor validates the settings and wires the timer, but only
 * Start reads a baseline version and starts polling. Each tick disables the timer while it checks,
 * so checks never overlap. The timer is re-enabled afterwards even if the callback throws.
 */
using System;
using System.Timers;
using ApplicationBlock.Caching.Configuration;

namespace ApplicationBlock.Caching.Core
{
    internal class CacheVersionChecker : IDisposable
    {
        private readonly Timer _timer;

        /// <summary>
        /// Compared by string value, and updated only when it changes.
        /// </summary>
        private string _cacheVersion;
        private readonly Func<string> _getCacheVersion;
        private readonly Action _onChangedVersion;

        bool _isDisposed;


        public CacheVersionChecker(CacheMonitorSettings settings, Action onChangedVersion)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            if (settings.GetCacheVersionCallback == null)
                throw new ArgumentNullException("settings.GetVersionCallback  delegate must not be null");

            // A zero or negative interval is rejected here.
            if (settings.CacheVersionCheckFrequency.TotalMilliseconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(settings), "settings.CheckCacheVersionInterval must be greater than 0");

            _getCacheVersion = settings.GetCacheVersionCallback;
            _onChangedVersion = onChangedVersion;

            _timer = new Timer(settings.CacheVersionCheckFrequency.TotalMilliseconds);
            _timer.Elapsed += OnElapsed;
        }

        public void Start()
        {
            // Reading the baseline first means the first tick compares against a real version
            // rather than null.
            _cacheVersion = _getCacheVersion();
            _timer.Start();
        }

        void OnElapsed(object sender, ElapsedEventArgs e)
        {
            _timer.Enabled = false;

            try
            {
                var newVersion = _getCacheVersion();
                if (_cacheVersion != newVersion)
                {
                    _cacheVersion = newVersion;
                    // Runs on the timer's thread-pool thread, not on the thread that called Start.
                    _onChangedVersion();
                }
            }
            finally
            {
                // Runs in finally so that a throwing callback does not stop later checks.
                _timer.Enabled = true;
            }
        }

        #region IDisposable Support

        ~CacheVersionChecker()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the timer holds a resource, and _isDisposed makes repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (_timer != null)
                    _timer.Dispose();

                _isDisposed = true;
            }
        }

        public void  Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
