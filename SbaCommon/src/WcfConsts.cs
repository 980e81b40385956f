using System.ServiceModel;

namespace SbaCommon
{
    /// <summary>
    ///     Define WCF binding objects and WCF service end points.
    /// </summary>
    public static class WcfConsts
    {
        // The port used for the websocket endpoint.  Keep this next to the below endpoint string so that
        // they can be updated in sync.
        public const int WebSocketPort = 8091;

        // The port used for the https endpoint.  Keep this next to the below endpoint string so that
        // they can be updated in sync.
        public const int HttpsPort = 8090;

        /// <summary>
        ///     The WCF base HTTP end point.
        /// </summary>
        public const string WcfBaseHttpEndPoint = "http://localhost:8089/Sba/";

        /// <summary>
        ///     The WCF base HTTPS end point.
        /// </summary>
        public static readonly string WcfBaseHttpsEndPoint = "https://localhost:" + HttpsPort + "/Sba/";

        /// <summary>
        ///     The WCF base named pipe end point.
        /// </summary>
        public const string WcfBaseNamedPipeEndPoint = "net.pipe://localhost/Sba/";

        /// <summary>
        /// Built from WebSocketPort, with no path or trailing slash.
        /// </summary>
        public static readonly string WebSocketEndPoint = "ws://localhost:" + WebSocketPort;
        
        /// <summary>
        ///     Gets named pipe binding.
        /// </summary>
        /// <returns>
        ///     The named pipe binding object.
        /// </returns>
        public static NetNamedPipeBinding GetNamedPipeBinding()
        {
            // Default settings; pipe access is local to the machine.
            return new NetNamedPipeBinding();
        }

        /// <summary>
        ///     Gets web HTTP binding.  Sets cross domain script access
        ///     to true to allow a service to respont to a call from a different
        ///     domain.
        /// </summary>
        /// <returns>
        ///     The web HTTP binding object.
        /// </returns>
        public static WebHttpBinding GetWcfBaseHttpBinding()
        {
            
            var binding = new WebHttpBinding
            {
                CrossDomainScriptAccessEnabled = true
            };
            return binding;
        }

        public static WebHttpBinding GetWcfBaseHttpsBinding()
        {
            var binding = new WebHttpBinding
            {
                CrossDomainScriptAccessEnabled = true,
                Security =
                {
                    Mode = WebHttpSecurityMode.Transport
                }
            };

            // No client credential is asked for, so any local caller can connect.
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            return binding;
        }
    }
}
