/*
 * A per-call web endpoint that passes log records sent by browser scripts to Logger, at a level
 * chosen from the message type. CreateWebServiceHost places it at the base HTTP address plus
 * UiEventLogger. It adds web HTTP and CORS behaviours so pages from another origin can post to it.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using SbaCommon;

namespace SbaServiceCore.UiEventLogger
{
    /// <summary>
    /// Web endpoint through which client pages and scripts write to the service's log.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class EventLogging : IEventLogging
    {
        public void GetOptions()
        {
        }

        /// <summary>
        /// messageType names the level ("error", "warning", "info" or "debug", any letter case);
        /// any other type is logged as info.
        /// </summary>
        public void LogEvent(string messageType, string message, string functionName, string file, int line)
        {
            // A null type becomes an empty string and so falls to the default, info.
            switch ((messageType ?? string.Empty).ToLowerInvariant())
            {
                case "error":
                    Logger.LogJavascriptErrorMessage(message, functionName, file, line);
                    break;
                case "warning":
                    Logger.LogJavascriptWarningMessage(message, functionName, file, line);
                    break;
                case "debug":
                    Logger.LogJavascriptDebugMessage(message, functionName, file, line);
                    break;
                default:
                    Logger.LogJavascriptInfoMessage(message, functionName, file, line);
                    break;
            }
        }

        public static ServiceHost CreateWebServiceHost()
        {
            WebHttpBinding binding = WcfConsts.GetWcfBaseHttpBinding();
            Uri baseAddress = new Uri(WcfConsts.WcfBaseHttpEndPoint + "UiEventLogger");

            var host = new ServiceHost(typeof(EventLogging));
            var endpoint = host.AddServiceEndpoint(typeof(IEventLogging), binding, baseAddress);
            // WebHttpBehavior is what lets a WebHttpBinding endpoint answer plain HTTP requests.
            // The CORS behaviour then adds its header inspector to the dispatcher.
            endpoint.Behaviors.Add(new WebHttpBehavior());
            endpoint.Behaviors.Add(new EnableCrossOriginResourceSharingBehavior());
            return host;
        }
    }
}
