/*
 * WCF web contract through which a UI posts log events, with message type, text, function, file
 * and line, as named JSON properties.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace SbaServiceCore.UiEventLogger
{
    [ServiceContract(Namespace = "Sba")]
    public interface IEventLogging
    {
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        [OperationContract]
        void GetOptions();

        /// <summary>
        /// No UriTemplate is set, so WCF uses the operation name, LogEvent, as the path.
        /// </summary>
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json)]
        [OperationContract]
        void LogEvent(string messageType, string message, string functionName, string file, int line);
    }
}
