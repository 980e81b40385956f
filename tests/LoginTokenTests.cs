using System;
using System.Collections.Concurrent;
using SbaCommon;
using SbaServiceCore.AdminSettings;
using SbaServiceCore.WebSocket;
using WebSocketSharp;
using Xunit;
using static SbaCommon.Consts;

namespace SbaTests
{
    [Collection(InProcessServiceCollection.Name)]
    public class LoginTokenTests
    {
        private readonly ServiceFixture _service;

        public LoginTokenTests(ServiceFixture service)
        {
            _service = service;
        }

        private class ShortLivedTokenFactory : ILoginTokenFactory
        {
            public ILoginToken GetLoginToken()
            {
                // A 500 ms lifetime makes the token expire well within the 10-second wait below.
                return new LoginToken(TimeSpan.FromMilliseconds(500));
            }
        }

        [Fact]
        public void ATokenThatRunsOutIsRefusedAndLoginExpiredReachesTheWebSocketClient()
        {
            EventWebSocket.StartWebSocketServer();
            var received = new BlockingCollection<string>();
            LoginTokenManager.Instance.SetTokenFactory(new ShortLivedTokenFactory());
            try
            {
                using (var client = new WebSocket(WcfConsts.WebSocketEndPoint + "/SbaServiceEvent"))
                {
                    client.OnMessage += (sender, e) => received.Add(e.Data);
                    client.Connect();

                    string token = _service.Login();
                    Assert.Equal((int)ErrorCodes.Success, _service.Admin.Login(token).StatusCode);

                    string message;
                    EventWebSocketData expired = null;
                    // Other events may arrive first. The loop reads until LoginExpired arrives or
                    // no message comes for 10 seconds.
                    while (expired == null && received.TryTake(out message, TimeSpan.FromSeconds(10)))
                    {
                        EventWebSocketData data = ServiceFixture.ReadEvent(message);
                        expired = data.Type == "LoginExpired" ? data : null;
                    }

                    Assert.NotNull(expired);
                    // The event payload is the token that expired.
                    Assert.Equal(token, expired.Payload);
                    Assert.Equal((int)ErrorCodes.LoginInvalid, _service.Admin.Login(token).StatusCode);
                }
            }
            finally
            {
                // Restoring the default factory means later tests get tokens that do not expire
                // after 500 ms.
                LoginTokenManager.Instance.SetTokenFactory(new LoginTokenFactory());
            }

            // Logs in again with the default factory, so later tests do not start from an expired
            // login.
            _service.Login();
        }
    }
}
