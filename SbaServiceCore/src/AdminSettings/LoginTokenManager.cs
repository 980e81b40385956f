/*
 * Hands out login tokens made by a swappable factory and keeps them in a dictionary keyed by Id,
 * guarded by one lock. It answers whether an Id is still valid. A token leaves the dictionary in
 * one of two ways. InvalidateToken or InvalidateAllTokens first unsubscribe it, so no expiry event
 * follows. Otherwise the token raises TokenInvalid, and the manager removes it and sends a
 * LoginExpired websocket event carrying its Id.
 */
using System;
using System.Collections.Generic;
using SbaServiceCore.WebSocket;

namespace SbaServiceCore.AdminSettings
{
    /// <summary>
    /// Keeps the login tokens handed out by the service. A token that runs out is dropped and a
    /// LoginExpired event with its Id goes to the websocket clients.
    /// </summary>
    public class LoginTokenManager
    {
        private static readonly Lazy<LoginTokenManager> LazyInstance =
            new Lazy<LoginTokenManager>(() => new LoginTokenManager());

        private readonly Dictionary<string, ILoginToken> _tokens = new Dictionary<string, ILoginToken>();
        private readonly object _tokenLock = new object();
        private ILoginTokenFactory _tokenFactory = new LoginTokenFactory();

        public static LoginTokenManager Instance
        {
            get { return LazyInstance.Value; }
        }

        private LoginTokenManager()
        {
        }

        /// <summary>
        /// Affects only tokens made after the call; tokens already stored are left as they are.
        /// </summary>
        public void SetTokenFactory(ILoginTokenFactory tokenFactory)
        {
            _tokenFactory = tokenFactory;
        }

        public string GenerateLoginToken()
        {
            ILoginToken token = _tokenFactory.GetLoginToken();
            lock (_tokenLock)
            {
                // Dictionary.Add throws on a duplicate key, so the factory must give every token a
                // distinct Id.
                _tokens.Add(token.Id, token);
            }

            // The token is stored before this handler is attached, so when it fires the Id is in
            // the dictionary to be removed.
            token.TokenInvalid += OnTokenInvalid;
            return token.Id;
        }

        public bool LoginTokenValid(string loginToken)
        {
            lock (_tokenLock)
            {
                ILoginToken token;
                // Both checks matter: a token past its expiry time may still be stored for a
                // moment before its TokenInvalid handler removes it.
                return _tokens.TryGetValue(loginToken, out token) && token.IsTokenValid();
            }
        }

        public void InvalidateToken(string loginToken)
        {
            lock (_tokenLock)
            {
                ILoginToken token;
                if (_tokens.TryGetValue(loginToken, out token))
                {
                    token.TokenInvalid -= OnTokenInvalid;
                    _tokens.Remove(loginToken);
                }
            }
        }

        public void InvalidateAllTokens()
        {
            lock (_tokenLock)
            {
                foreach (ILoginToken token in _tokens.Values)
                {
                    token.TokenInvalid -= OnTokenInvalid;
                }

                _tokens.Clear();
            }
        }

        private void OnTokenInvalid(object sender, EventArgs e)
        {
            var token = (ILoginToken)sender;
            token.TokenInvalid -= OnTokenInvalid;
            lock (_tokenLock)
            {
                _tokens.Remove(token.Id);
            }

            EventWebSocket.Instance.SendEvent(new EventWebSocketData(EventWebSocketData.EventType.LoginExpired, token.Id));
        }
    }
}
