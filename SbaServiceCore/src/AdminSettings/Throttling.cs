/*
 * Counts failed attempts process-wide through one shared instance and reports whether attempts are
 * refused. All three members lock the same object, so the count and the timestamp are read and
 * written together across concurrent service calls.
 */
using System;

namespace SbaServiceCore.AdminSettings
{
    /// <summary>
    /// After MaxInvalidAttempts wrong attempts in a row, further attempts are refused until
    /// ThrottleSeconds after the last one.
    /// </summary>
    public class Throttling : IThrottling
    {
        private const int MaxInvalidAttempts = 3;
        private const int ThrottleSeconds = 60;

        private static readonly Lazy<Throttling> LazyInstance = new Lazy<Throttling>(() => new Throttling());

        private readonly object _attemptLock = new object();
        private int _invalidCount;
        private DateTime _lastInvalidAttempt;

        public static Throttling Instance
        {
            get { return LazyInstance.Value; }
        }

        private Throttling()
        {
        }

        public void IncrementInvalidCount()
        {
            lock (_attemptLock)
            {
                _invalidCount++;
                _lastInvalidAttempt = DateTime.UtcNow;
            }
        }

        public void ResetAttemptCount()
        {
            lock (_attemptLock)
            {
                _invalidCount = 0;
            }
        }

        public bool CurrentlyThrottled
        {
            get
            {
                lock (_attemptLock)
                {
                    // Example: failures at 10:00:00, 10:00:05 and 10:00:10 give a count of 3, so
                    // attempts are throttled until 10:01:10. After that this reads false, but the
                    // count stays at 3 until ResetAttemptCount, so one more failure throttles
                    // again at once.
                    return _invalidCount >= MaxInvalidAttempts &&
                           DateTime.UtcNow < _lastInvalidAttempt.AddSeconds(ThrottleSeconds);
                }
            }
        }
    }
}
