using System.ServiceModel;

namespace SbaCommon.Localization
{
    /// <summary>
    /// This class defines set of variables related to Locale setter functionality.
    /// Locale setter itself is needed to set language in main SBA service and then notified by other 
    /// processes and services
    /// Main SBA service is running in system session and these will be non-systems sessions,
    /// therefore we can't set locale via APIs.
    /// </summary>
    public static class LocaleWebSetterConsts
    {
        /// <summary>
        /// The service host and other-session clients must agree on this address, so changing it
        /// moves both.
        /// </summary>
        public const string WcfEndPoint = "http://localhost:8089/Sba/LocaleSetter";
        public static WebHttpBinding GetBinding()
        {
            return WcfConsts.GetWcfBaseHttpBinding();
        }
    }
}
