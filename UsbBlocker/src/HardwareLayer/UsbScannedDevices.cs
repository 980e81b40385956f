using SbaCommon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace UsbBlocker.HardwareLayer
{
    /// <summary>
    /// Holds the devices from one scan along with the two device info set handles behind them;
    /// disposing destroys both sets, after which the stored DevInfoData must not be used.
    /// </summary>
    public class UsbScannedDevices : Disposable
    {
        IntPtr _gameDeviceHandle;
        IntPtr _usbDeviceHandle;
        private readonly IDeviceHandler _deviceHandler;
        private readonly List<UsbInstanceInfoData> _devices;

        public IEnumerable<UsbInstanceInfoData> Devices
        {
            get { return _devices; }
        }

        public UsbScannedDevices(IDeviceHandler deviceHandler)
        {
            _deviceHandler = deviceHandler;
            _devices = new List<UsbInstanceInfoData>();
        }

        public void AddGameDevices(IEnumerable<UsbInstanceInfoData> devices)
        {
            var scannedDevices = devices.ToList();
            if (scannedDevices.Count > 0)
            {
                // All devices from one scan share a single set handle, so the first entry's handle
                // stands for the whole set.
                _gameDeviceHandle = scannedDevices[0].DeviceInfoSetHandle;
            }

            foreach (var deviceInfo in scannedDevices.Where(device => !DeviceShouldBeIgnored(device)))
            {
                _devices.Add(deviceInfo);
            }
        }

        public void AddUsbDevices(IEnumerable<UsbInstanceInfoData> devices)
        {
            var scannedDevices = devices.ToList();
            if (scannedDevices.Count > 0)
            {
                _usbDeviceHandle = scannedDevices[0].DeviceInfoSetHandle;
            }

            foreach (var deviceInfo in scannedDevices.Where(device => !DeviceShouldBeIgnored(device)))
            {
                _devices.Add(deviceInfo);
            }
        }

        public UsbInstanceInfoData FindDevice(string deviceId)
        {
            return Devices.FirstOrDefault(device => device.Device.DeviceInstanceId == deviceId);
        }

        public IEnumerable<UsbDevice> GetOnlyConnectedDevices()
        {
            // CR_NO_SUCH_DEVNODE is the value GetDeviceProbNum reports for devices whose devnode no
            // longer exists.
            var connectedDevices =
                Devices.Where(device => device.Status != WinConstants.CR_NO_SUCH_DEVNODE)
                    .ToList();
            return
                connectedDevices.Select(device => device.Device);
        }

        static bool DeviceShouldBeIgnored(UsbInstanceInfoData deviceInstance)
        {
            if (deviceInstance == null
                || deviceInstance.Device == null)
            {
                return true;
            }

            //This is used because game devices are handled differently and we only want
            //to display really game controllers. This excludes all the other HID and all
            //Human Interface Human Interface devices.
            if ((deviceInstance.Device.DeterminedId == UsbInstanceInfoData.DeviceClassId.HidClsid) &&
                deviceInstance.GameDevice == false)
            {
                return true;
            }

            //Listed as usb hub, not helpfull to display to users
            if (deviceInstance.Device.DeterminedId == UsbInstanceInfoData.DeviceClassId.UsbhubClsid)
            {
                return true;
            }

            //usb devices which appear like usb hub, not helpfull to list to user
            if (deviceInstance.Device.DeviceName.ToLowerInvariant().Contains("usb hub"))
            {
                return true;
            }

            //usb device appears like composite device not helpfull to list to user
            if (deviceInstance.Device.DeviceName.ToLowerInvariant().Contains("composite"))
            {
                return true;
            }

            return false;
        }

        public override void DisposeUnmanaged()
        {
            // Handles are cleared after destroying, so a second dispose passes IntPtr.Zero rather
            // than a set that is already freed.
            _deviceHandler.DestroyList(_gameDeviceHandle);
            _gameDeviceHandle = IntPtr.Zero;

            _deviceHandler.DestroyList(_usbDeviceHandle);
            _usbDeviceHandle = IntPtr.Zero;
        }
    }
}
