/*
 * Blocks or unblocks whole classes of USB devices by switching the storage, audio and video driver
 * services. It writes each service's Start value under HKLM\SYSTEM\CurrentControlSet\Services and
 * renames the matching inf and pnf files in %systemroot%\inf while blocked. A device maps to a
 * service by its service name or determined class id, and a policy's Storage and AudioVideo flags
 * decide which services stop. Changes run under one lock. Driver search through Windows Update can
 * also be read and turned off via the DriverSearching key. Most errors are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SbaCommon;
using Microsoft.Win32;
namespace UsbBlocker.HardwareLayer
{
    public class ServiceStateHandler : IServiceStateHandler
    {
        /*
         * Controls whether Users can use Windows Update to obtain driver software,
         * No update          2 (2)
         */
        private const int DriversUpdatesNeverInstallDrivers = 2;

        /// <summary>
        /// Written directly as the service's Start DWORD: 3 is demand start and 4 is disabled, so
        /// Stop keeps the service from starting.
        /// </summary>
        public enum DeviceRegistryState
        {
            Start = 3,
            Stop = 4
        }

        /// <summary>
        /// Shared by both change methods, so a full policy apply and a single-device change never
        /// interleave their registry writes and renames.
        /// </summary>
        private object _serviceChangeLock = new object();

        /// <summary>
        /// Base paths without extension; RenameInfFiles appends .inf/.pnf or their renamed forms.
        /// There is no entry for UnknownService.
        /// </summary>
        private static readonly Dictionary<UsbServices, string> InfPaths = new Dictionary<UsbServices, string>()
        {
            {UsbServices.Usbstor, Environment.ExpandEnvironmentVariables(@"%systemroot%\inf\USBSTOR")},
            {UsbServices.UsbVideo, Environment.ExpandEnvironmentVariables(@"%systemroot%\inf\usbvideo")},
            {UsbServices.UsbAudio, Environment.ExpandEnvironmentVariables(@"%systemroot%\inf\wdma_usb")},
        };

        enum UsbServices
        {
            Usbstor,
            UsbAudio,
            UsbVideo,
            UnknownService
        }

        public static bool DeviceHasService(UsbInstanceInfoData device)
        {
            return GetDeviceService(device) != UsbServices.UnknownService;
        }

        /// <summary>
        /// Storage blocks USBSTOR devices, while audio and video share the AudioVideo flag; an
        /// unknown service is never blocked.
        /// </summary>
        public static bool DeviceServiceIsBlockedByPolicy(UsbPolicy policy, UsbInstanceInfoData device)
        {
            var deviceService = GetDeviceService(device);
            switch (deviceService)
            {
                case UsbServices.Usbstor:
                    return policy.Storage;
                case UsbServices.UsbAudio:
                case UsbServices.UsbVideo:
                    return policy.AudioVideo;
            }
            return false;
        }

        /// <summary>
        /// A true flag stops a service and false starts it. Example: Storage true and AudioVideo
        /// false writes Start 4 for USBSTOR and hides its files, then writes Start 3 for usbaudio
        /// and usbvideo and restores theirs.
        /// </summary>
        public void ChangeDevicesServicesState(UsbPolicy policy)
        {
            lock (_serviceChangeLock)
            {
                try
                {
                    var deviceState = policy.Storage ? DeviceRegistryState.Stop : DeviceRegistryState.Start;
                    ChangeDevRegState("USBSTOR", deviceState);
                    RenameInfFiles(UsbServices.Usbstor, deviceState);

                    deviceState = policy.AudioVideo ? DeviceRegistryState.Stop : DeviceRegistryState.Start;
                    ChangeDevRegState("usbaudio", deviceState);
                    RenameInfFiles(UsbServices.UsbAudio, deviceState);
                    ChangeDevRegState("usbvideo", deviceState);
                    RenameInfFiles(UsbServices.UsbVideo, deviceState);
                }
                catch (Exception e)
                {
                    // The helpers log their own errors, so one failing service does not stop the
                    // rest; this catch covers failures outside them, such as a null policy.
                    Logger.WriteDebug("Error during ChangeDevicesServicesState", e);
                }
            }
        }

        /// <summary>
        /// Changes the whole service the device belongs to, so every device using that driver is
        /// affected. An unknown service changes nothing.
        /// </summary>
        public void ChangeDeviceServiceState(UsbInstanceInfoData device, DeviceRegistryState state)
        {
            lock (_serviceChangeLock)
                try
                {
                    var deviceService = GetDeviceService(device);
                    switch (deviceService)
                    {
                        case UsbServices.Usbstor:
                            ChangeDevRegState("USBSTOR", state);
                            RenameInfFiles(UsbServices.Usbstor, state);
                            break;
                        case UsbServices.UsbAudio:
                            ChangeDevRegState("usbaudio", state);
                            RenameInfFiles(UsbServices.UsbAudio, state);
                            break;
                        case UsbServices.UsbVideo:
                            ChangeDevRegState("usbvideo", state);
                            RenameInfFiles(UsbServices.UsbVideo, state);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteDebug("Error in ChangeDeviceServiceState", e);
                }
        }

        /// <summary>
        /// Opens the key writable, which needs administrator rights. A missing service key is
        /// skipped silently, and the enum is stored as a DWORD.
        /// </summary>
        private static void ChangeDevRegState(string devService, DeviceRegistryState state)
        {
            try
            {
                string subPathService = @"SYSTEM\CurrentControlSet\Services\" + devService;
                using (var devRegKeyService = Registry.LocalMachine.OpenSubKey(subPathService, true))
                {
                    if (devRegKeyService == null) return;

                    devRegKeyService.SetValue("Start", (int)state);
                }
            }
            catch (Exception e)
            {
                Logger.WriteDebug("Error during ChangeDevRegState", e);
            }
        }

        private static void RenameInfFiles(UsbServices usbService, DeviceRegistryState state)
        {
            try
            {
                var infBasePath = InfPaths[usbService];

                var infStartPath = infBasePath + ".inf";
                var infStopPath = infBasePath + ".innf";
                var pnfStartPath = infBasePath + ".pnf";
                var pnfStopPath = infBasePath + ".pnnf";

                // Renaming only when the source exists makes repeats harmless: a second Stop finds
                // no .inf and does nothing. If the target already exists, File.Move throws, the
                // error is logged and the later pnf rename is skipped.
                switch (state)
                {

                    case DeviceRegistryState.Start:
                        if (File.Exists(infStopPath))
                        {
                            File.Move(infStopPath, infStartPath);
                        }

                        if (File.Exists(pnfStopPath))
                        {
                            File.Move(pnfStopPath, pnfStartPath);
                        }

                        break;
                    case DeviceRegistryState.Stop:
                        if (File.Exists(infStartPath))
                        {
                            File.Move(infStartPath, infStopPath);
                        }

                        if (File.Exists(pnfStartPath))
                        {
                            File.Move(pnfStartPath, pnfStopPath);
                        }

                        break;
                }
            }
            catch (Exception e)
            {
                Logger.WriteDebug("Error RenameInfFiles for " + usbService, e);
            }
        }

        /// <summary>
        /// Checks storage, then audio, then video, so the first match wins: service usbaudio with
        /// DeterminedId DiskClsid maps to Usbstor. A null DeviceService falls back to the class id
        /// alone, and a null device is logged and reported as UnknownService.
        /// </summary>
        private static UsbServices GetDeviceService(UsbInstanceInfoData device)
        {
            try
            {
                var deviceService = "";
                if (device.DeviceService != null)
                {
                    deviceService = device.DeviceService.ToLowerInvariant();
                }

                if (deviceService.Equals("usbstor", StringComparison.InvariantCultureIgnoreCase)
                    || device.Device.DeterminedId == UsbInstanceInfoData.DeviceClassId.DiskClsid)
                {
                    return UsbServices.Usbstor;
                }
                if (deviceService.Equals("usbaudio", StringComparison.InvariantCultureIgnoreCase)
                         || device.Device.DeterminedId == UsbInstanceInfoData.DeviceClassId.AudioClsid)
                {
                    return UsbServices.UsbAudio;
                }
                if (deviceService.Equals("usbvideo", StringComparison.InvariantCultureIgnoreCase)
                         || device.Device.DeterminedId == UsbInstanceInfoData.DeviceClassId.VideoClsid)
                {
                    return UsbServices.UsbVideo;
                }
            }
            catch (Exception e)
            {
                Logger.WriteDebug("Error in GetDeviceService", e);
            }

            return UsbServices.UnknownService;
        }

        /// <summary>
        /// A missing key counts as disabled, while a missing or non-integer SearchOrderConfig makes
        /// the cast throw, which is caught and reported as enabled. Example: 2 gives false; 0 or 1
        /// gives true.
        /// </summary>
        public bool IsSearchForDriversUpdatesEnabled()
        {
            try
            {
                using (var registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching"))
                {
                    if (registryKey == null)
                    {
                        return false;
                    }

                    var val = (int)registryKey.GetValue("SearchOrderConfig");

                    return val != DriversUpdatesNeverInstallDrivers;
                }
            }
            catch (Exception e)
            {
                Logger.WriteDebug("Error getting IsSearchForDriversUpdatesEnabled", e);
                return true;
            }
        }

        /// <summary>
        /// An absent key returns true without creating it, matching how
        /// IsSearchForDriversUpdatesEnabled reads that case as disabled. False means the write
        /// failed, for example without write access.
        /// </summary>
        public bool DisableSearchForDriversUpdates()
        {
            try
            {
                using (var registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching", true))
                {
                    if (registryKey == null)
                    {
                        return true;
                    }
                    registryKey.SetValue("SearchOrderConfig", DriversUpdatesNeverInstallDrivers);

                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.WriteDebug("Error getting DisableSearchForDriversUpdates", e);
                return false;
            }

        }
    }
}
