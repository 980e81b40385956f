/*
 * Holds the WCF endpoint addresses and bindings for the USB blocking service. There is an HTTP and
 * an HTTPS web endpoint, both built from shared WcfConsts helpers, and two local named-pipe
 * endpoints: one for blocking calls and one for device-blocked notifications.
 */
using System;
using System.ServiceModel;
using SbaCommon;

namespace UsbBlocker
{
    public static class UsbBlockingWebConsts
    {
        public const string WcfEndPoint = "http://localhost:8089/Sba/UsbBlocking/UsbBlocking";

        public static WebHttpBinding GetBinding()
        {
            return WcfConsts.GetWcfBaseHttpBinding();
        }
    }

    public static class UsbBlockingHttpsConsts
    {
        public static readonly string WcfEndPoint = WcfConsts.WcfBaseHttpsEndPoint + "UsbBlocking/UsbBlocking";

        public static WebHttpBinding GetBinding()
        {
            return WcfConsts.GetWcfBaseHttpsBinding();
        }
    }

    public static class UsbBlockingConsts
    {
        public const string WcfEndPoint = "net.pipe://localhost/Sba/UsbBlocking/UsbBlocking";

        public static NetNamedPipeBinding GetBinding()
        {
            return WcfConsts.GetNamedPipeBinding();
        }
    }

    public static class DeviceBlockedNotificationConsts
    {
        public const string WcfEndPoint = "net.pipe://localhost/Sba/UsbBlocking/DeviceBlockedNotification";

        public static NetNamedPipeBinding GetBinding()
        {
            // The 24-hour receive timeout lets a notification channel stay idle for up to a day
            // before WCF closes it, instead of WCF's 10-minute default.
            return new NetNamedPipeBinding { ReceiveTimeout = new TimeSpan(24, 0, 0) };
        }
    }
}
