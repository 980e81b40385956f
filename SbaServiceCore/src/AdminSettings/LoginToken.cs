using System;
using System.Threading;

namespace SbaServiceCore.AdminSettings
{
    /// <summary>
    /// A login token valid for TokenLifetimeMinutes after it is made; TokenInvalid is raised once
    /// that time is up.
    /// </summary>
    public class LoginToken : ILoginToken
    {
        private const int TokenLifetimeMinutes = 15;

        private readonly DateTime _expiresAt;
        private readonly Timer _expiryTimer;

        public event EventHandler TokenInvalid;

        /// <summary>
        /// A GUID string of 36 characters, so it is never taken for a 64-character password hash.
        /// </summary>
        public string Id { get; private set; }

        public LoginToken() : this(TimeSpan.FromMinutes(TokenLifetimeMinutes))
        {
        }

        internal LoginToken(TimeSpan lifetime)
        {
            Id = Guid.NewGuid().ToString();
            _expiresAt = DateTime.UtcNow + lifetime;
            _expiryTimer = new Timer(OnExpired, null, lifetime, Timeout.InfiniteTimeSpan);
        }

        public bool IsTokenValid()
        {
            return DateTime.UtcNow < _expiresAt;
        }

        private void OnExpired(object state)
        {
            _expiryTimer.Dispose();
            TokenInvalid?.Invoke(this, EventArgs.Empty);
        }
    }
}
