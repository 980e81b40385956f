/*
 * One-way callback a duplex client implements to hear of blocked devices.
 */
using System.ServiceModel;

namespace UsbBlocker
{
    public interface IDeviceBlockedNotification
    {
        [OperationContract(IsOneWay = true)]
        void OnDeviceBlocked(UsbDevice device);
    }
}
