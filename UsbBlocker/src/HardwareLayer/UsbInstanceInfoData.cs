/*
 * Holds one element from a device scan: the device info set handle it belongs to, a boxed
 * SP_DEVINFO_DATA copy, and its devnode status. After SetPropertyInfo it also holds a UsbDevice
 * whose category DetermineId chooses from the setup class name, the service name, the device name
 * and the numeric class code. Until then Device stays null, and UsbScannedDevices ignores such
 * entries.
 */
using System;

namespace UsbBlocker.HardwareLayer
{
    public class UsbInstanceInfoData
    {
        /// <summary>
        /// Stays null when the three-argument constructor is used, until SetPropertyInfo runs.
        /// </summary>
        public UsbDevice Device { get; private set; }

        /// <summary>
        /// Holds a devnode problem code, 0 for no problem, or CR_NO_SUCH_DEVNODE (13) for a devnode
        /// that is gone; BlockDevice and EnableDevice overwrite it.
        /// </summary>
        public uint Status { get; set; }

        public IntPtr DeviceInfoSetHandle { get; private set; }
        /// <summary>
        /// Holds a boxed copy of the SP_DEVINFO_DATA struct, which callers cast back before use.
        /// </summary>
        public object DevInfoData { get; private set; }

        public string DeviceService { get; private set; }

        public bool GameDevice { get; private set; }

        public UsbInstanceInfoData(IntPtr deviceInfoSetHandle, object devInfoData, uint status)
        {
            DeviceInfoSetHandle = deviceInfoSetHandle;
            DevInfoData = devInfoData;
            Status = status;
        }

        public UsbInstanceInfoData(IntPtr deviceInfoSetHandle, object devInfoData, uint status, UsbDevice device)
        {
            DeviceInfoSetHandle = deviceInfoSetHandle;
            DevInfoData = devInfoData;
            Status = status;
            Device = device;
        }

        /// <summary>
        /// sets more info of this instance, this is read from the registry
        /// </summary>
        /// <param name="deviceInstanceId">instance ID</param>
        /// <param name="deviceName">name of the device</param>
        /// <param name="classId">identifier of the device class</param>
        /// <param name="deviceClass">setup class name of the device</param>
        /// <param name="deviceService">service name of the device</param>
        /// <param name="gameDevice">boolean whether the device is a gaming device</param>
        public void SetPropertyInfo(string deviceInstanceId, string deviceName, int classId,
                                    string deviceClass, string deviceService, bool gameDevice)
        {
            // DeviceService must be assigned before DetermineId runs, because its IRBUS/USBCIR
            // check reads this property rather than the parameter.
            DeviceService = deviceService;
            GameDevice = gameDevice;
            Device = new UsbDevice(deviceName, deviceInstanceId, DetermineId(deviceClass, deviceName, deviceService, classId));

        }

        /// <summary>
        /// Class-name checks come first, then service checks, and only then the numeric class code.
        /// For example, class "Image" with service "usbscan" gives PrinterClsid, while class
        /// "Image" with another service gives VideoClsid. Both strings get instance calls, so a
        /// null class or service would throw.
        /// </summary>
        private DeviceClassId DetermineId(string deviceClass, string deviceName, string deviceService, int classId)
        {
            if (deviceClass.Equals("Media", StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceClassId.VideoClsid;
            }
            if (deviceClass.Equals("Image", StringComparison.InvariantCultureIgnoreCase))
            {
                if (deviceService.Equals("usbscan", StringComparison.InvariantCultureIgnoreCase))
                {
                    return DeviceClassId.PrinterClsid;

                }
                return DeviceClassId.VideoClsid;
            }
            // This is the only path to UsbhubClsid, and UsbScannedDevices later hides such
            // entries.
            if (deviceService.Equals("usbccgp", StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceClassId.UsbhubClsid;
            }
            if (deviceClass.Equals("Bluetooth", StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceClassId.Comm1Clsid;
            }
            if (deviceClass.Equals("Net", StringComparison.InvariantCultureIgnoreCase))
            {
                // For example, a "Net" device named "Wireless LAN Adapter" gives WirelessClsid
                // (0xe0); other "Net" devices give Comm1Clsid.
                if (deviceName.ToLowerInvariant().Contains("wireless"))
                {
                    return DeviceClassId.WirelessClsid;
                }
                return DeviceClassId.Comm1Clsid;
            }
            if (deviceClass.Equals("SmartCardReader", StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceClassId.SmartcardClsid;
            }
            if (deviceClass.Equals("Infrared", StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceClassId.IrdaClsid;
            }
            if (deviceClass.Equals("Printer", StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceClassId.PrinterClsid;
            }
            if (deviceClass.Equals("WCEUSBS", StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceClassId.MiscClsid;
            }
            if (deviceClass.Equals("WCEUSBSH", StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceClassId.MiscClsid;
            }
            if (deviceClass.Equals("PNPPrinters", StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceClassId.PrinterClsid;
            }
            if (deviceClass.Equals("MTD", StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceClassId.DiskClsid;
            }
            if (deviceClass.Equals("Biometric", StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceClassId.ContentSecurityClsid;
            }
            if (deviceClass.Equals("Volume", StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceClassId.DiskClsid;
            }
            // The service checks catch devices whose class name matched none of the branches
            // above.
            if (deviceService.Equals("USBSTOR", StringComparison.InvariantCultureIgnoreCase))
            {
                return DeviceClassId.DiskClsid;
            }
            if (deviceService.ToUpperInvariant().Contains("WCEUSB"))
            {
                return DeviceClassId.MiscClsid;
            }
            if (DeviceService.ToUpperInvariant().Contains("IRBUS") || DeviceService.ToUpperInvariant().Contains("USBCIR"))
            {
                return DeviceClassId.IrdaClsid;
            }
            // From here on the numeric USB class codes map onto the DeviceClassId of the same value,
            // except that Comm2 goes to Comm1.
            if (classId == (int)DeviceClassId.DiskClsid)
            {
                return DeviceClassId.DiskClsid;
            }
            if (classId == (int)DeviceClassId.AudioClsid)
            {
                return DeviceClassId.AudioClsid;
            }
            if (classId == (int)DeviceClassId.GameClsid)
            {
                return DeviceClassId.GameClsid;
            }
            if (classId == (int)DeviceClassId.HidClsid)
            {
                return DeviceClassId.HidClsid;
            }
            if (classId == (int)DeviceClassId.Comm1Clsid || classId == (int)DeviceClassId.Comm2Clsid)
            {
                return DeviceClassId.Comm1Clsid;
            }
            if (classId == (int)DeviceClassId.ImageClsid)
            {
                return DeviceClassId.ImageClsid;
            }
            if (classId == (int)DeviceClassId.PrinterClsid)
            {
                return DeviceClassId.PrinterClsid;
            }
            if (classId == (int)DeviceClassId.SmartcardClsid)
            {
                return DeviceClassId.SmartcardClsid;
            }
            if (classId == (int)DeviceClassId.ContentSecurityClsid)
            {
                return DeviceClassId.ContentSecurityClsid;
            }
            if (classId == (int)DeviceClassId.VideoClsid)
            {
                return DeviceClassId.VideoClsid;
            }
            if (classId == (int)DeviceClassId.HealthClsid)
            {
                return DeviceClassId.HealthClsid;
            }
            if (classId == (int)DeviceClassId.WirelessClsid)
            {
                return DeviceClassId.WirelessClsid;
            }
            if (classId == (int)DeviceClassId.MiscClsid)
            {
                return DeviceClassId.MiscClsid;
            }
            if (classId == (int)DeviceClassId.IrdaClsid)
            {
                return DeviceClassId.IrdaClsid;
            }

            // Codes with no branch, such as 9 or 0xff, end here; so does any code when GetClassId
            // returned 0.
            return DeviceClassId.NotDefinedClsid;
        }

        /// <summary>
        /// The numeric values match the two hex digits GetClassId reads after "Class_", except
        /// GameClsid, which GetDeviceInfo assigns to game devices. DetermineId never returns
        /// GenericClsid or Comm2Clsid.
        /// </summary>
        public enum DeviceClassId
        {
            NotDefinedClsid = 0,
            AudioClsid = 1,
            Comm1Clsid = 2,
            HidClsid = 3,
            GameClsid = 5,
            ImageClsid = 6,
            PrinterClsid = 7,
            DiskClsid = 8,
            UsbhubClsid = 9,
            Comm2Clsid = 0xa,
            SmartcardClsid = 0xb,
            ContentSecurityClsid = 0xd,
            VideoClsid = 0xe,
            HealthClsid = 0xf,
            WirelessClsid = 0xe0,
            MiscClsid = 0xef,
            IrdaClsid = 0xfe,
            GenericClsid = 0xff,
        }
    }
}
