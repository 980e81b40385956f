/*
 * Endpoint settings shared by the admin service and its client: a localhost named pipe with its
 * binding, and an HTTPS endpoint built on WcfConsts' base address.
 */
using System.ServiceModel;
using SbaCommon;

namespace SbaServiceCore.AdminSettings
{
    public static class AdminUserSettingsPipeConsts
    {
        public const string WcfEndPoint = "net.pipe://localhost/Sba/AdminSettings";

        public static NetNamedPipeBinding GetBinding()
        {
            return WcfConsts.GetNamedPipeBinding();
        }
    }

    public static class AdminUserSettingsWebConsts
    {
        public static WebHttpBinding GetBinding()
        {
            return WcfConsts.GetWcfBaseHttpsBinding();
        }

        public static readonly string WcfEndPoint = WcfConsts.WcfBaseHttpsEndPoint + "AdminSettings";
    }
}
