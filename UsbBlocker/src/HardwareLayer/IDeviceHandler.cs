/*
 * Abstracts the hardware side: snapshots of connected devices, a change event, scans of USB device
 * instances, and blocking or enabling one instance. UsbProcessing attaches to DeviceChangedEvent
 * before calling SubscribeToDeviceEvent.
 */
using System;
using System.Collections.Generic;

namespace UsbBlocker.HardwareLayer
{
    public interface IDeviceHandler
    {
        event EventHandler DeviceChangedEvent;

        Dictionary<string, string> GetConnectedDevicesFromWmi();

        void SubscribeToDeviceEvent();

        void UnsubscribeToDeviceEvent();

        void DestroyList(IntPtr usbDev);

        bool BlockDevice(UsbInstanceInfoData deviceInstance);

        bool EnableDevice(UsbInstanceInfoData deviceInstance);

        bool EnableDeviceWithKnownService(UsbInstanceInfoData deviceInstance);

        UsbScannedDevices ScanUsbDeviceList();

        void EnumUsbDevices();
    }
}
