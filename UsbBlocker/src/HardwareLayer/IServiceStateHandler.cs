/*
 * Sets driver service states from a policy or for one device, and reads or turns off driver-update
 * search.
 */
namespace UsbBlocker.HardwareLayer
{
    public interface IServiceStateHandler
    {
        void ChangeDevicesServicesState(UsbPolicy policy);

        void ChangeDeviceServiceState(UsbInstanceInfoData device, ServiceStateHandler.DeviceRegistryState state);

        bool IsSearchForDriversUpdatesEnabled();

        bool DisableSearchForDriversUpdates();
    }
}
