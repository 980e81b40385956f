/*
 * Declares the service operations exposed through WCF, and all but GetOptions are also reachable
 * as HTTP POST returning JSON. Read-only calls take no arguments and use bare bodies. Calls that
 * change state take a loginToken and use wrapped requests, so their JSON body names each
 * parameter, e.g. {"loginToken": "...", "deviceId": "..."}, and they return an int.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace UsbBlocker
{
    [ServiceContract(Namespace ="Sba")]
    public interface IUsbBlocking
    {
        /// <summary>
        /// Answers HTTP OPTIONS requests on any path, because the template is the wildcard "*".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        void GetOptions();

        /// <summary>
        /// With a bare response, the returned list is the JSON body itself, with no wrapping
        /// object.
        /// </summary>
        [WebInvoke(UriTemplate = "/GetDevices", Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        [OperationContract]
        IEnumerable<UsbDevice> GetDevices();

        [WebInvoke(UriTemplate = "/GetPolicy", Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        [OperationContract]
        UsbPolicy GetPolicy();

        [WebInvoke(UriTemplate = "/SetPolicy", Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract]
        int SetPolicy(string loginToken, UsbPolicy newPolicy);

        /// <summary>
        /// With no UriTemplate, the WebHttp programming model uses the operation name as the path.
        /// </summary>
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        [OperationContract]
        bool IsSearchForDriversUpdatesEnabled();

        [WebInvoke(UriTemplate = "/DisableSearchForDriversUpdates", Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract]
        int DisableSearchForDriversUpdates(string loginToken);

        [OperationContract]
        [WebInvoke(UriTemplate = "/AllowUsbOnce", Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        int AllowUsbOnce(string loginToken, string deviceId);

        [WebInvoke(UriTemplate = "/AllowUsbAlways", Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        [OperationContract]
        int AllowUsbAlways(string loginToken, string deviceId);

        [OperationContract]
        [WebInvoke(UriTemplate = "/Reset", Method = "POST", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        int Reset(string loginToken);
    }
}
