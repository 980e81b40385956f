/*
 * Duplex contract whose callbacks use IDeviceBlockedNotification; both operations are one-way, so
 * clients get no reply or fault back.
 */
using System.ServiceModel;

namespace UsbBlocker
{
    [ServiceContract(Namespace = "Sba", CallbackContract = typeof (IDeviceBlockedNotification))]
    public interface IDeviceBlockedNotificationContract
    {
        [OperationContract(IsOneWay = true)]
        void Connect();

        [OperationContract(IsOneWay = true)]
        void Disconnect();
    }
}
