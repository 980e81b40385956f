/*
 * Lists devices enumerated by USB or by HID through SetupAPI, enables or disables them, and
 * reports device changes from WMI. ScanUsbDeviceList opens one device info set per pass and walks
 * it with SetupDiEnumDeviceInfo. It reads registry properties and the devnode status of each
 * element and wraps them in UsbInstanceInfoData objects that keep the set handle.
 * UsbScannedDevices later frees those handles through DestroyList, so BlockDevice and EnableDevice
 * must run before the owning UsbScannedDevices is disposed. GetConnectedDevicesFromWmi gives a
 * separate DeviceID-to-Status view that EnableDeviceWithKnownService polls, and
 * SubscribeToDeviceEvent forwards each Win32_DeviceChangeEvent as DeviceChangedEvent.
 */
using SbaCommon;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace UsbBlocker.HardwareLayer
{
    public class DeviceHandler : IDeviceHandler
    {
        /// <summary>
        /// Decodes the raw property buffers as UTF-16; it is shared by every GetDeviceProperty
        /// caller.
        /// </summary>
        private static readonly UnicodeEncoding UnicodeEncodingInstance = new UnicodeEncoding();

        /// <summary>
        /// Carries no detail about which device changed, and it is raised on the thread that
        /// delivers the WMI event.
        /// </summary>
        public event EventHandler DeviceChangedEvent;

        /// <summary>
        /// Stays null while unsubscribed; being non-null is what makes SubscribeToDeviceEvent a
        /// no-op on repeated calls.
        /// </summary>
        private ManagementEventWatcher _deviceChangedManagementEventWatcher;


        /// <summary>
        /// Each Win32_USBControllerDevice row links a controller to a device, and the dictionary
        /// maps that device's DeviceID to its WMI Status text, such as "OK".
        /// </summary>
        public Dictionary<string, string> GetConnectedDevicesFromWmi()
        {
            var objectSearcher = new ManagementObjectSearcher("select * from Win32_USBControllerDevice");
            var objectCollection = objectSearcher.Get();

            var devices = new Dictionary<string, string>();

            foreach (var o in objectCollection)
            {
                // Dependent holds a WMI object path, and the properties of the device it points to
                // are read through this object.
                ManagementObject item = new ManagementObject(o["Dependent"].ToString());
                try
                {
                    // Entries with an empty DeviceID are skipped; a null property makes ToString
                    // throw, which the catch below logs.
                    if (item.GetPropertyValue("DeviceID").ToString() != string.Empty)
                    {
                        // Add throws on a DeviceID that was already added, for example a device
                        // reached through two controllers, so the first Status read is the one
                        // kept.
                        devices.Add(item.GetPropertyValue("DeviceID").ToString(),
                            item.GetPropertyValue("Status").ToString());
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteDebug("an error occurred getting devices from WMI", ex);

                }
                finally
                {
                    if (item != null) item.Dispose();
                }
            }

            objectCollection.Dispose();
            objectSearcher.Dispose();
            return devices;
        }

        public void SubscribeToDeviceEvent()
        {
            if (_deviceChangedManagementEventWatcher != null)
            {
                return;
            }

            // Win32_DeviceChangeEvent fires for any device arrival, removal or configuration
            // change, not only for USB devices.
            _deviceChangedManagementEventWatcher = new ManagementEventWatcher("Select * from win32_DeviceChangeEvent");
            _deviceChangedManagementEventWatcher.EventArrived += OnDeviceChangedEvent;
            _deviceChangedManagementEventWatcher.Start();
        }

        public void UnsubscribeToDeviceEvent()
        {
            if (_deviceChangedManagementEventWatcher == null)
            {
                return;
            }

            // Detaches, stops, disposes and then clears the field, so a later
            // SubscribeToDeviceEvent builds a fresh watcher.
            _deviceChangedManagementEventWatcher.EventArrived -= OnDeviceChangedEvent;
            _deviceChangedManagementEventWatcher.Stop();
            _deviceChangedManagementEventWatcher.Dispose();
            _deviceChangedManagementEventWatcher = null;
        }

        /// <summary>
        /// Frees a set opened by ScanUsbDeviceList; every UsbInstanceInfoData that holds this
        /// handle must not be used afterwards.
        /// </summary>
        public void DestroyList(IntPtr usbDev)
        {
            try
            {
                NativeMethods.SetupDiDestroyDeviceInfoList(usbDev);
            }
            catch (Exception ex)
            {
                Logger.WriteDebug("Error Destroy List  handle of USB Device", ex);
            }
        }

        public bool BlockDevice(UsbInstanceInfoData deviceInstance)
        {
            try
            {
                var changeDeviceState = ChangeDeviceState(deviceInstance.DeviceInfoSetHandle,
                    deviceInstance.DevInfoData, WinConstants.DICS_DISABLE);
                // Status is refreshed from the devnode after the change, but the return value
                // still reflects only SetupDiChangeState.
                deviceInstance.Status = GetDeviceProbNum((NativeMethods.SP_DEVINFO_DATA)deviceInstance.DevInfoData);

                return changeDeviceState;
            }
            catch (Exception ex)
            {
                Logger.WriteDebug("Error blocking USB Device", ex);
                return false;
            }
        }

        public bool EnableDevice(UsbInstanceInfoData deviceInstance)
        {
            try
            {
                var changeDeviceState = ChangeDeviceState(deviceInstance.DeviceInfoSetHandle,
                    deviceInstance.DevInfoData, WinConstants.DICS_ENABLE);

                // Synchronous re-enumeration with installation retry makes the call return only
                // after the devnode has been re-enumerated.
                NativeMethods.CM_Reenumerate_DevNode(
                    (int)((NativeMethods.SP_DEVINFO_DATA)deviceInstance.DevInfoData).DevInst,
                    WinConstants.CM_REENUMERATE_SYNCHRONOUS | WinConstants.CM_REENUMERATE_RETRY_INSTALLATION);

                // Gives the device a second to settle before its problem code is read.
                Thread.Sleep(1000);

                deviceInstance.Status = GetDeviceProbNum((NativeMethods.SP_DEVINFO_DATA)deviceInstance.DevInfoData);

                return changeDeviceState;
            }
            catch (Exception ex)
            {
                Logger.WriteDebug("Error enabling USB Device", ex);
                return false;
            }
        }


        /// <summary>
        /// Enables the device and then, while WMI does not report it as "OK", reinstalls its
        /// driver, for at most three rounds. The worst case is about four seconds of sleeping: one
        /// second in EnableDevice and three here. After the third install nothing checks WMI again;
        /// the final state is only read back into Status. The return value is EnableDevice's
        /// result, whatever the install rounds did.
        /// </summary>
        public bool EnableDeviceWithKnownService(UsbInstanceInfoData deviceInstance)
        {
            try
            {
                var result = EnableDevice(deviceInstance);

                var unknownReboot = false;
                var spDevinfoData = (NativeMethods.SP_DEVINFO_DATA)deviceInstance.DevInfoData;

                for (var i = 0; i < 3; i++)
                {
                    var dict = GetConnectedDevicesFromWmi();

                    // The WMI DeviceID must equal the SetupAPI instance ID exactly, and its Status
                    // must be exactly "OK".
                    if (
                        dict.Any(
                            dvc =>
                                dvc.Key.Equals(deviceInstance.Device.DeviceInstanceId) &&
                                dvc.Value.Equals("OK")))
                    {
                        break;
                    }

                    Logger.WriteDebug(string.Format("Installing device drivers for device " + deviceInstance.Device.DeviceInstanceId));
                    // The reboot flag written by DiInstallDevice is not read.
                    NativeMethods.DiInstallDevice(IntPtr.Zero, deviceInstance.DeviceInfoSetHandle, ref spDevinfoData, IntPtr.Zero, 0, ref unknownReboot);
                    Thread.Sleep(1000);
                }

                deviceInstance.Status = GetDeviceProbNum(spDevinfoData);

                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteDebug("Error enabling USB Device with known service", ex);
                return false;
            }
        }

        /// <summary>
        /// The HID pass runs first and keeps only game devices, then the USB pass adds the rest;
        /// each pass opens its own device info set.
        /// </summary>
        public UsbScannedDevices ScanUsbDeviceList()
        {
            var devices = new UsbScannedDevices(this);

            devices.AddGameDevices(ScanUsbDeviceList(true));
            devices.AddUsbDevices(ScanUsbDeviceList(false));

            return devices;
        }

        public void EnumUsbDevices()
        {
            try
            {
                int pdnDevInst = 0;
                // A null device ID locates the root devnode, so the asynchronous re-enumeration
                // covers the whole device tree and returns at once.
                if (NativeMethods.CM_Locate_DevNodeA(ref pdnDevInst, null, WinConstants.CM_LOCATE_DEVNODE_NORMAL) == WinConstants.CR_SUCCESS)
                {

                    NativeMethods.CM_Reenumerate_DevNode(pdnDevInst, WinConstants.CM_REENUMERATE_ASYNCHRONOUS);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteDebug("Error enumerating USB devices", ex);
            }
        }

        /// <summary>
        /// Returns an empty list if the set cannot be opened, and skips elements whose instance ID
        /// is empty or that GetUsbInstanceInfoData rejects.
        /// </summary>
        static IEnumerable<UsbInstanceInfoData> ScanUsbDeviceList(bool game)
        {
            var devices = new List<UsbInstanceInfoData>();
            IntPtr usbDev;

            try
            {
                usbDev = InitializeDeviceList(game);
            }
            catch (Exception)
            {
                return devices;
            }

            var nodeInfo = new NativeMethods.SP_DEVINFO_DATA();
            // SetupDiEnumDeviceInfo requires cbSize to be set before it fills the structure.
            nodeInfo.cbSize = (uint)Marshal.SizeOf(nodeInfo);

            uint index = 0;

            //
            // Enumerate all USB devices
            //
            while (NativeMethods.SetupDiEnumDeviceInfo(usbDev, index, ref nodeInfo))
            {
                try
                {
                    StringBuilder deviceInstanceId = GetDeviceInstanceId(usbDev, ref nodeInfo);

                    // An empty ID means the lookup failed or the ID contained "ROOT"; such
                    // elements are not listed.
                    if (string.IsNullOrEmpty(deviceInstanceId.ToString()))
                    {
                        index++;
                        continue;
                    }

                    // nodeInfo is passed by value and then boxed in UsbInstanceInfoData, so each
                    // entry keeps its own copy.
                    UsbInstanceInfoData usbInstanceInfoData = GetUsbInstanceInfoData(game, usbDev, nodeInfo, deviceInstanceId.ToString());
                    if (usbInstanceInfoData != null)
                    {
                        devices.Add(usbInstanceInfoData);
                    }

                    index++;

                    nodeInfo = new NativeMethods.SP_DEVINFO_DATA();
                    nodeInfo.cbSize = (uint)Marshal.SizeOf(nodeInfo);
                }
                catch (Exception ex)
                {
                    Logger.WriteDebug("Error ScanUsbDeviceList", ex);
                    // index is advanced on every path, including errors, because enumeration ends
                    // only when SetupDiEnumDeviceInfo runs past the last element.
                    index++;
                }
            }

            // The set is freed here only when nothing was kept, for example a HID pass with no
            // game devices. Otherwise its handle lives on in every returned entry and is freed
            // later by UsbScannedDevices.
            if (devices.Count == 0)
            {
                NativeMethods.SetupDiDestroyDeviceInfoList(usbDev);
            }

            return devices;
        }

        private void OnDeviceChangedEvent(object sender, EventArrivedEventArgs args)
        {
            if (DeviceChangedEvent != null)
            {
                DeviceChangedEvent(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Sets DIF_PROPERTYCHANGE class-install params with global scope and hardware profile 0 on
        /// the element, then applies them with SetupDiChangeState. deviceState is DICS_ENABLE or
        /// DICS_DISABLE.
        /// </summary>
        static bool ChangeDeviceState(IntPtr usbDev, object devInfoDataObject, int deviceState)
        {
            var devInfoData = (NativeMethods.SP_DEVINFO_DATA)devInfoDataObject;

            // Structure for device properties change 
            NativeMethods.SP_PROPCHANGE_PARAMS pParams = new NativeMethods.SP_PROPCHANGE_PARAMS();
            pParams.ClassInstallHeader.cbSize = Marshal.SizeOf(pParams.ClassInstallHeader);
            pParams.ClassInstallHeader.InstallFunction = WinConstants.DIF_PROPERTYCHANGE;
            pParams.Scope = WinConstants.DICS_FLAG_GLOBAL;
            pParams.HwProfile = 0;
            pParams.StateChange = deviceState;

            // The params are marshalled to unmanaged memory for SetupDiSetClassInstallParams, and
            // that memory is freed before the state change runs.
            IntPtr ptrToPropertyParams = Marshal.AllocHGlobal(Marshal.SizeOf(pParams));
            Marshal.StructureToPtr(pParams, ptrToPropertyParams, true);

            NativeMethods.SetupDiSetClassInstallParams(usbDev, ref devInfoData, ptrToPropertyParams, Marshal.SizeOf(typeof(NativeMethods.SP_PROPCHANGE_PARAMS)));
            Marshal.FreeHGlobal(ptrToPropertyParams);

            // The result comes from SetupDiChangeState alone.
            return NativeMethods.SetupDiChangeState(usbDev, ref devInfoData);
        }

        static IntPtr InitializeDeviceList(bool game)
        {
            // The string is passed as the enumerator filter, so a pass gets "USB" devices or "HID"
            // devices.
            var deviceClass = "USB";
            if (game)
            {
                deviceClass = "HID";
            }

            // DIGCF_ALLCLASSES is used without DIGCF_PRESENT, so devices that are not currently
            // attached are included too; their status then comes out as CR_NO_SUCH_DEVNODE.
            var usbDev = NativeMethods.SetupDiGetClassDevs(IntPtr.Zero, deviceClass, IntPtr.Zero,
                WinConstants.DIGCF_ALLCLASSES);

            // An invalid handle (-1) is turned into an exception, which ScanUsbDeviceList catches
            // and answers with an empty list.
            if (usbDev.ToInt64() == WinConstants.INVALID_HANDLE_VALUE)
            {
                throw new Exception("UsbPinvokeLayer.InitializeDeviceList error");
            }

            return usbDev;
        }

        /// <summary>
        /// Reads the problem code first, then the properties; it returns null when GetDeviceInfo
        /// rejects the element.
        /// </summary>
        static UsbInstanceInfoData GetUsbInstanceInfoData(bool game, IntPtr usbDev, NativeMethods.SP_DEVINFO_DATA devInfoData, string deviceInstanceId)
        {
            uint deviceProblemNumber = GetDeviceProbNum(devInfoData);
            var usbInstanceInfoData = new UsbInstanceInfoData(usbDev, devInfoData, deviceProblemNumber);

            if (!GetDeviceInfo(usbInstanceInfoData, game, deviceInstanceId))
                return null;

            return usbInstanceInfoData;
        }

        /// <summary>
        /// In the HID pass only devices whose description contains "game" (any case) are accepted,
        /// with the class forced to GameClsid (5). In the USB pass every device is accepted, and
        /// the class code parsed from the compatible IDs is passed to DetermineId.
        /// </summary>
        static bool GetDeviceInfo(UsbInstanceInfoData device, bool gamingDevice, string deviceInstanceId)
        {
            var devInfo = (NativeMethods.SP_DEVINFO_DATA)device.DevInfoData;

            var deviceName = GetDeviceProperty(device.DeviceInfoSetHandle, ref devInfo, WinConstants.SPDRP_DEVICEDESC, GetDeviceName);

            var classId = GetDeviceProperty(device.DeviceInfoSetHandle, ref devInfo, WinConstants.SPDRP_COMPATIBLEIDS, GetClassId);
            var deviceClass = GetDeviceProperty(device.DeviceInfoSetHandle, ref devInfo, WinConstants.SPDRP_CLASS, UnicodeEncodingInstance.GetString);
            var service = GetDeviceProperty(device.DeviceInfoSetHandle, ref devInfo, WinConstants.SPDRP_SERVICE, UnicodeEncodingInstance.GetString);


            if (gamingDevice)
            {
                //gaming devices have a different service name so they are handled seperately
                if (deviceName.ToLowerInvariant().Contains("game"))
                {
                    device.SetPropertyInfo(deviceInstanceId, deviceName, (int)UsbInstanceInfoData.DeviceClassId.GameClsid, deviceClass, service, true);
                    return true;
                }
                return false;
            }

            device.SetPropertyInfo(deviceInstanceId, deviceName, (int)classId, deviceClass, service, false);
            return true;
        }

        /// <summary>
        /// Keeps the text before the first NUL; for example "USB Input Device\0" becomes "USB Input
        /// Device".
        /// </summary>
        static string GetDeviceName(byte[] buffer)
        {
            var s = UnicodeEncodingInstance.GetString(buffer);
            return Regex.Split(s, "\0")[0];
        }

        /// <summary>
        /// Finds the first "CLASS_" in the decoded compatible IDs and parses the next two hex
        /// digits. For example, "USB\Class_08&amp;SubClass_06" has startIndex 4 and gives "08",
        /// which is 8. If "CLASS_" is missing or the digits do not parse, the result is 0.
        /// </summary>
        static uint GetClassId(byte[] classId)
        {
            try
            {
                uint result = 0;
                var className = UnicodeEncodingInstance.GetString(classId);

                var startIndex = className.IndexOf("CLASS_", StringComparison.OrdinalIgnoreCase);

                // A match at position 0 is not used, because only startIndex > 0 counts.
                if (startIndex > 0)
                {
                    var hex = className.Substring(startIndex + "CLASS_".Length, 2);
                    result = (uint)int.Parse(hex, NumberStyles.AllowHexSpecifier);
                }


                return result;
            }
            catch (Exception exception)
            {
                Logger.WriteDebug("Failed to get class id", exception);
                return 0;
            }
        }

        /// <summary>
        /// Uses the usual two-call pattern: the first call passes no buffer and only returns the
        /// required size, and the second fills a buffer of that size. The filled length is then
        /// copied into a buffer of exactly that length and handed to manipulationMethod.
        /// </summary>
        static T GetDeviceProperty<T>(IntPtr deviceInfoSet, ref NativeMethods.SP_DEVINFO_DATA deviceInfoData, uint deviceProperty, Func<byte[], T> manipulationMethod)
        {
            uint propertyType;
            uint lPropertyBufferSize;

            // Get the length of the devicebuffer to store the data in
            NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, deviceProperty,
                out propertyType, null, 0, out lPropertyBufferSize);

            // Store the device properties in the given buffer
            var propertyBuffer = new byte[lPropertyBufferSize];
            NativeMethods.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, deviceProperty,
                out propertyType, propertyBuffer, lPropertyBufferSize, out lPropertyBufferSize);

            // Copy each found property to a buffer in the device info datastructure
            var buffer = new byte[lPropertyBufferSize];
            Array.Copy(propertyBuffer, buffer, lPropertyBufferSize);

            // Place the property in a readable string-format
            return manipulationMethod(buffer);
        }

        /// <summary>
        /// Returns the devnode problem code, or 0 when there is no problem; a missing devnode is
        /// reported as CR_NO_SUCH_DEVNODE, which GetOnlyConnectedDevices treats as not connected.
        /// </summary>
        static uint GetDeviceProbNum(NativeMethods.SP_DEVINFO_DATA devInfoData)
        {
            uint capabilities;
            uint problem;

            var res = NativeMethods.CM_Get_DevNode_Status(out capabilities, out problem, devInfoData.DevInst, 0);
            if (res == WinConstants.CR_SUCCESS)
            {
                return (capabilities & WinConstants.DN_HAS_PROBLEM) == WinConstants.DN_HAS_PROBLEM
                            ? problem
                            : 0;
            }
            // Failures other than CR_NO_SUCH_DEVNODE return 0, the same value as a device without
            // a problem.
            return res == WinConstants.CR_NO_SUCH_DEVNODE
                        ? WinConstants.CR_NO_SUCH_DEVNODE : 0;
        }

        /// <summary>
        /// The ID buffer holds 256 characters; a failed lookup gives an empty builder.
        /// </summary>
        static StringBuilder GetDeviceInstanceId(IntPtr usbDev, ref NativeMethods.SP_DEVINFO_DATA devInfoData)
        {
            int requiredSize;
            var deviceInstanceId = new StringBuilder(256);

            var res = NativeMethods.SetupDiGetDeviceInstanceId(usbDev, ref devInfoData, deviceInstanceId, 256, out requiredSize);
            if (!res)
            {
                return new StringBuilder(0);
            }
            // Any ID containing "ROOT" in any case is returned empty, so ScanUsbDeviceList skips
            // it.
            if (deviceInstanceId.ToString().ToUpperInvariant().Contains("ROOT"))
            {
                return new StringBuilder(0);
            }

            return deviceInstanceId;
        }
    }
}
