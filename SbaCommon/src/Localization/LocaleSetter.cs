using System;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace SbaCommon.Localization
{
    /// <summary>
    /// <para>
    /// This class uses WCF REST service to change localization settins for SBA service
    /// Non-systems SBA components can use this WCF service to setup centralized SBA 
    /// localization settings.
    /// </para>
    /// <para>
    /// This functionality is needed for streamlining localization/language change
    /// for the DPT summary window containing SBA service summary and individual plugins
    /// summaries - that requests change of the language in all summaries at the same time
    /// </para>
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class LocaleSetter : ILocaleSetter
    {
        #region ILocaleSetter

        /// <summary>
        /// Runs once per call under PerCall mode and changes process-wide defaults through
        /// LocalizedUtils, so it affects every session served afterwards.
        /// </summary>
        public void SetServiceLocale(string uiCulture, string culture)
        {
            // An unknown culture name makes the CultureInfo constructor throw before either
            // setting changes; an unsupported but valid UI culture falls back to en-US, while the
            // formatting culture is taken as given.
            LocalizedUtils.UiCulture = new CultureInfo(uiCulture);
            LocalizedUtils.Culture = new CultureInfo(culture);
            Logger.WriteDebug("SetServiceLocale: uiCulture: " + uiCulture + ", culture: " + culture);
        }

        /// <summary>
        /// Kept empty on purpose; removing it breaks hosting, per the reason below.
        /// </summary>
        public void GetOptions()
        {
            // WCF service complains in IIS if no operation marked with web GET
            // we still need to create WCF service to use CORS
        }

        #endregion

        /* instead of Visual Studio's WCF client generator tool we will rely on a client derived from
         * standard system Http client as REST service methods require too complicated proxy approach 
         * then standard SOAP service and thus the tool doesn't work in this case */
        public static ServiceHost CreateWebServiceHost()
        {
            WebHttpBinding binding = LocaleWebSetterConsts.GetBinding();
            Uri baseAddress = new Uri(LocaleWebSetterConsts.WcfEndPoint);

            // The caller owns the returned host and must open and close it.
            var host = new ServiceHost(typeof(LocaleSetter));
            var endpoint = host.AddServiceEndpoint(typeof(ILocaleSetter), binding, baseAddress);
            // Without WebHttpBehavior the endpoint would not map REST URIs to the contract
            // operations.
            endpoint.Behaviors.Add(new WebHttpBehavior()); // note WebHttpBehavior is required for each Web endpoint
            endpoint.Behaviors.Add(new EnableCrossOriginResourceSharingBehavior()); // This allows Intel(R) SBA browser API to do CORS to this server
            return host;
        }
    }
}
