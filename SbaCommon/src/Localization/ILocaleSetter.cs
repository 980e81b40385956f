using System.ServiceModel;
using System.ServiceModel.Web;

namespace SbaCommon.Localization
{
    /// <summary>
    /// WCF Interface ILocaleSetter
    /// </summary>
    [ServiceContract(Namespace = "Sba")]
    public interface ILocaleSetter
    {
        /// <summary>
        /// Special method to allow CORS (cross-origin resource sharing) preflight requests to be processed.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        void GetOptions();

        /// <summary>
        /// Sets the locale used by the service application
        /// </summary>
        /// <param name="uiCulture">The language portion of the culture string.</param>
        /// <param name="culture">The culture string to use.</param>
        [OperationContract]
        [WebInvoke(
            UriTemplate = "/SetServiceLocale",
            Method = "POST",
            ResponseFormat = WebMessageFormat.Json,
            BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void SetServiceLocale(string uiCulture, string culture);
    }
}
