/*
 * Decides for each USB device whether to block or re-enable it under a stored UsbPolicy and three
 * allow lists, and persists that state. Public state changes and device-change events run under
 * _criticalSectionBlock. Reset, SetPolicy and events that bring a new device start
 * ScanUsbDevicesThread, which waits for that lock and then passes every scanned device through
 * DispositionUsbDevice and saves. Monitoring is wired only while the policy is not None:
 * StartUsbMonitoring snapshots connected devices and subscribes, and OnDeviceChangedEvent compares
 * each new snapshot against it. BlockedDevices records the ids blocked here, so
 * EnablePreviouslyBlockedDevices acts only on those.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SbaCommon;
using SbaCommon.Localization;
using SbaServiceCore.WebSocket;
using UsbBlocker.HardwareLayer;
using SbaServiceCore;

namespace UsbBlocker
{
    public class UsbProcessing
    {
        /// <summary>
        /// Carries the device whose block was alerted; it is built only for newly connected
        /// devices.
        /// </summary>
        public class DeviceBlockedEventArgs : EventArgs
        {
            public UsbDevice BlockedDevice;
        }

        /// <summary>
        /// Key under which UsbBlockingData is loaded from and saved to the service data file.
        /// </summary>
        private const string ServiceDataElementName = "UsbBlockingData";
        /// <summary>
        /// Raised from BlockDevice only for blocks made while handling a newly connected device,
        /// never during scans, and on the thread holding _criticalSectionBlock.
        /// </summary>
        public EventHandler<DeviceBlockedEventArgs> DeviceBlockedEvent;
        
        /// <summary>
        /// Devices allowed until they disconnect; kept only in memory and outside the saved data,
        /// so a restart forgets them.
        /// </summary>
        private readonly HashSet<UsbDevice> _allowOnceWhiteList;
        
        private readonly ServiceDataFile _serviceDataFile;
        
        /// <summary>
        /// Persisted state: policy, allow-always list, connected list and BlockedDevices; only the
        /// constructor assigns it, and later code changes its members.
        /// </summary>
        private readonly UsbBlockingData _usbBlockingData;
        private readonly IDeviceHandler _deviceHandler;

        private readonly IServiceStateHandler _serviceStateHandler;

        private readonly IEventWebSocket _eventSocket;
        /// <summary>
        /// Guards the BlockedDevices list; every change to it is also made under
        /// _criticalSectionBlock.
        /// </summary>
        private readonly object _blockedDeviceLock = new object();
        private readonly object _criticalSectionBlock = new object();

        /// <summary>
        /// Whether the stored policy asks for blocking; StartUsbBlocker and ApplyNewPolicy use it
        /// to decide whether to start monitoring.
        /// </summary>
        private bool _usbBlockerConfigured;

        /// <summary>
        /// Instance id an AllowOnce or AllowAlways call is working on; it is non-empty only while
        /// that call holds _criticalSectionBlock, and DispositionUsbDevice skips that device.
        /// </summary>
        private string _allowedDeviceInProgressDeviceId;

        /// <summary>
        /// Last snapshot of connected devices whose keys are used as instance ids;
        /// OnDeviceChangedEvent compares against it.
        /// </summary>
        private Dictionary<string, string> _connectedDevices;

        public UsbProcessing(ServiceDataFile serviceDataFile, 
            IDeviceHandler deviceHandler, IServiceStateHandler serviceStateHandler, IEventWebSocket eventSocket)
        {
            _serviceDataFile = serviceDataFile;
            _deviceHandler = deviceHandler;
            _serviceStateHandler = serviceStateHandler;
            _eventSocket = eventSocket;
            _allowedDeviceInProgressDeviceId = string.Empty;
            _connectedDevices = new Dictionary<string, string>();
            _allowOnceWhiteList = new HashSet<UsbDevice>();

            // A missing or unreadable stored element falls back to a fresh UsbBlockingData, so
            // construction goes on with default state instead of failing.
            try
            {
                string loadedString = _serviceDataFile.Load(ServiceDataElementName);
                _usbBlockingData = Serializer.DeserializeXmlElement<UsbBlockingData>(loadedString);
            }
            catch (Exception ex)
            {
                Logger.WriteDebug("Error DeserializeXmlElement for Usb Blocking Data", ex);
                _usbBlockingData = new UsbBlockingData();
            }

            // Only the stored policy decides this; monitoring is not started here but in
            // StartUsbBlocker.
            _usbBlockerConfigured = !_usbBlockingData.Policy.None;
        }

        public UsbBlockingData GetUsbBlockingData()
        {
            return UsbBlockingData.Copy(_usbBlockingData);
        }

        public HashSet<UsbDevice> GetAllowOnceDevices()
        {
            // A new set, so callers enumerating it do not see later adds or removals.
            return new HashSet<UsbDevice>(_allowOnceWhiteList);
        }

        public void StartUsbBlocker()
        {
            Logger.WriteDebug($"Starting UsbBlocker.  Usb blocker configuration state is {_usbBlockerConfigured}");
            // With policy None nothing is monitored or scanned; a later SetPolicy with a non-None
            // policy starts monitoring through ApplyNewPolicy.
            if (!_usbBlockerConfigured)
            {
                return;
            }

            // Monitoring is wired before the scan thread starts, so a device attached while the
            // scan runs still produces a change event.
            StartUsbMonitoring();
            ScanUsbDevices();
        }

        public void StopUsbBlocker()
        {
            Logger.WriteDebug("Stopping UsbBlocker.");
            // Only unhooks events; blocked devices stay blocked and BlockedDevices is kept.
            StopUsbMonitoring();
        }

        public void Reset()
        {
            Logger.WriteDebug("Resetting UsbPolicy.");

            // Clears both allow lists, applies a default UsbPolicy and saves; the scan thread then
            // judges every device under the new policy once this lock is released.
            lock (_criticalSectionBlock)
            {
                _allowOnceWhiteList.Clear();
                _usbBlockingData.AllowAlwaysWhiteList = new HashSet<UsbDevice>();
                _usbBlockingData.ConnectedWhiteList = new List<UsbDevice>();
                ApplyNewPolicy(new UsbPolicy());
                SaveData();
                // Started while the lock is held; the new thread blocks on _criticalSectionBlock
                // until Reset returns.
                ScanUsbDevices();
            }
        }

        public IEnumerable<UsbDevice> GetDevices()
        {
            Logger.WriteDebug("Getting GetDevices.");
            using (UsbScannedDevices scannedDevices = _deviceHandler.ScanUsbDeviceList())
            {
                // ToList runs the projection before the using block disposes scannedDevices; a
                // lazy Select would be enumerated only after disposal.
                return scannedDevices.Devices.Select(usbInstanceInfoData => usbInstanceInfoData.Device).ToList();
            }
        }

        public UsbPolicy GetPolicy()
        {
            Logger.WriteDebug("Getting UsbPolicy.");
            // Returns a new UsbPolicy built from the stored one, not the live object.
            return new UsbPolicy(_usbBlockingData.Policy);
        }

        public bool SetPolicy(UsbPolicy newPolicy)
        {
            Logger.WriteDebug("Setting UsbPolicy.");

            // A null policy is rejected with no change to state.
            if (newPolicy == null)
            {
                return false;
            }

            lock (_criticalSectionBlock)
            {
                ApplyNewPolicy(newPolicy);
                // Every device GetOnlyConnectedDevices reports now goes on the connected allow
                // list, so the new policy blocks only devices attached later. Example: a keyboard
                // plugged in before SetPolicy stays enabled; one plugged in afterwards is checked
                // against the policy.
                UpdateConnectedWhiteList();
                SaveData();
                ScanUsbDevices();
            }

            return true;
        }

        public bool IsSearchForDriversUpdatesEnabled()
        {
            return _serviceStateHandler.IsSearchForDriversUpdatesEnabled();
        }

        public bool DisableSearchForDriversUpdates()
        {
            return _serviceStateHandler.DisableSearchForDriversUpdates();
        }

        public bool AllowOnce(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return false;
            }
            lock (_criticalSectionBlock)
            {
                try
                {
                    // Set first so DispositionUsbDevice leaves this device alone while the call
                    // works on it; the finally clears it on every exit path.
                    _allowedDeviceInProgressDeviceId = deviceId;
                    using (UsbScannedDevices scannedDevices = _deviceHandler.ScanUsbDeviceList())
                    {
                        // A fresh scan resolves the id; an id not present now returns false
                        // without touching any list.
                        UsbInstanceInfoData device = scannedDevices.FindDevice(deviceId);

                        if (device == null)
                        {
                            return false;
                        }

                        // Added even if enabling below fails; UpdateAllowOnceWhiteList drops it
                        // once the device disconnects.
                        _allowOnceWhiteList.Add(device.Device);

                        // Returns true without a handler call when the device is already enabled
                        // or was never blocked here.
                        bool allowedOnce = EnablePreviouslyBlockedDevices(device);

                        if (allowedOnce)
                        {
                            Logger.WriteDebug("Added device to Allow Once Whitelist");
                        }

                        return allowedOnce;
                    }
                }
                finally
                {
                    _allowedDeviceInProgressDeviceId = string.Empty;
                }
            }
        }

        public bool AllowAlways(string deviceId)
        {
            if(string.IsNullOrEmpty(deviceId))
            {
                return false;
            }

            lock (_criticalSectionBlock)
            {
                try
                {
                    _allowedDeviceInProgressDeviceId = deviceId;
                    using (UsbScannedDevices scannedDevices = _deviceHandler.ScanUsbDeviceList())
                    {
                        UsbInstanceInfoData device = scannedDevices.FindDevice(deviceId);

                        if (device == null) {
                            return false;
                        }

                        // Added before enabling and saved even when enabling fails, so later scans
                        // will not block this instance id until Reset clears the list.
                        _usbBlockingData.AllowAlwaysWhiteList.Add(device.Device);

                        bool alwaysAllowed = EnablePreviouslyBlockedDevices(device);

                        if (alwaysAllowed)
                        {
                            Logger.WriteDebug("Added device to Allow Always Whitelist");
                        }

                        // Persists the new allow-always entry and any BlockedDevices removal.
                        SaveData();

                        return alwaysAllowed;
                    }
                }
                finally
                {
                    _allowedDeviceInProgressDeviceId = string.Empty;
                }
            }
        }

        private void OnDeviceChangedEvent(object sender, EventArgs e)
        {
            lock (_criticalSectionBlock)
            {
                Dictionary<string, string> newConnectedDevices = _deviceHandler.GetConnectedDevicesFromWmi();

                // Done before new devices are processed, so an allow-once device that left is
                // judged by policy again if it returns in a later event.
                UpdateAllowOnceWhiteList(newConnectedDevices);

                bool newDeviceConnected = false;
                // Dictionary's Contains on a key/value pair matches both parts, so a known key
                // with a changed value also counts as new. Example: old {A:x} and new {A:x, B:y}
                // processes only B; new {A:z} processes A.
                foreach (KeyValuePair<string, string> wmiDevice in newConnectedDevices.Where(wmiDevice => !_connectedDevices.Contains(wmiDevice)))
                {
                    newDeviceConnected = true;
                    ProcessNewConnectedDevice(wmiDevice.Key);
                }
                // Replaced after the loop so every device in this event is compared with the
                // previous snapshot.
                _connectedDevices = newConnectedDevices;

                if (newDeviceConnected)
                {
                    // Scan is necessary to detect any devices that were plugged in prior to the event being signaled
                    ScanUsbDevices();
                }
            }
        }

        /// <summary>
        /// The scan runs on its own thread and outlives the caller's lock, so it takes
        /// _criticalSectionBlock itself once the caller has let it go.
        /// </summary>
        private void ScanUsbDevices()
        {
            try
            {
                Thread scanDevices = new Thread(ScanUsbDevicesThread) { Name = "ScanUsbDevicesThread" };
                scanDevices.Start();
            }
            catch (Exception ex)
            {
                // A failure to start the thread is only logged, and that scan does not happen.
                Logger.WriteDebug("Error starting ScanUsbDevices thread", ex);
            }
        }

        public void ScanUsbDevicesThread()
        { 
            // The allow lists and the data it saves change only under this lock.
            lock (_criticalSectionBlock)
            {
                _serviceStateHandler.ChangeDevicesServicesState(_usbBlockingData.Policy);
                using (UsbScannedDevices scannedDevices = _deviceHandler.ScanUsbDeviceList())
                {
                    foreach (UsbInstanceInfoData device in scannedDevices.Devices)
                    {
                        // Scan-time blocks pass false, so they raise no DeviceBlockedEvent and
                        // send no web socket event.
                        DispositionUsbDevice(device, false);
                    }
                }
                // Reapplied after the pass, since enabling devices can start and stop their
                // services along the way.
                _serviceStateHandler.ChangeDevicesServicesState(_usbBlockingData.Policy);
                // Saves any BlockedDevices changes made by the pass.
                SaveData();
            }
        }

        private void DispositionUsbDevice(UsbInstanceInfoData device, bool alertBlockedDevice)
        {
            if (_allowedDeviceInProgressDeviceId == device.Device.DeviceInstanceId)
            {
                return;
            }

            if (ShouldDeviceBeBlocked(device))
            {
                BlockDevice(device, alertBlockedDevice);
                return;
            }

            // An allowed device is re-enabled if it was blocked here; then the policy-blocked
            // service case is handled.
            EnablePreviouslyBlockedDevices(device);

            EnableDeviceServiceBlockedByPolicy(device);
        }
        
        private void StartUsbMonitoring()
        {
            // Snapshot taken before subscribing, so the first change event has a baseline to
            // compare against.
            _connectedDevices = _deviceHandler.GetConnectedDevicesFromWmi();
            _deviceHandler.DeviceChangedEvent += OnDeviceChangedEvent;
            _deviceHandler.SubscribeToDeviceEvent();
            _deviceHandler.EnumUsbDevices();
        }

        private void StopUsbMonitoring()
        {
            // Unsubscribes at the handler first, then detaches; both steps run even if monitoring
            // was never started.
            _deviceHandler.UnsubscribeToDeviceEvent();
            _deviceHandler.DeviceChangedEvent -= OnDeviceChangedEvent;
        }

        private bool ShouldDeviceBeBlocked(UsbInstanceInfoData device)
        {
            // All three lists are matched by DeviceInstanceId, not by UsbDevice equality.
            bool deviceInAlwaysAllowList =
                _usbBlockingData.AllowAlwaysWhiteList.Any(
                    usbDevice => usbDevice.DeviceInstanceId == device.Device.DeviceInstanceId);

            bool deviceInConnectedWhiteList =
                _usbBlockingData.ConnectedWhiteList.Any(
                    usbDevice => usbDevice.DeviceInstanceId == device.Device.DeviceInstanceId);

            bool deviceInAllowOnceWhiteList =
                _allowOnceWhiteList.Any(usbDevice => usbDevice.DeviceInstanceId == device.Device.DeviceInstanceId);

            bool deviceBlockedBasedOnPolicy = _usbBlockingData.Policy.BlockDeviceBasedOnPolicy(device);

            // Blocked only when the policy blocks the device and its instance id is on none of the
            // lists; e.g. a policy-blocked device in AllowAlwaysWhiteList stays enabled.
            return (deviceBlockedBasedOnPolicy && !deviceInAlwaysAllowList && !deviceInConnectedWhiteList &&
                   !deviceInAllowOnceWhiteList);
        }

        private void BlockDevice(UsbInstanceInfoData device, bool alertBlockedDevice)
        {
            // Status is read before the handler call; a failed block is logged only when the
            // device had status 0 (enabled), so failures on devices that were not running go
            // unlogged.
            uint deviceStatus = device.Status;

            if (!_deviceHandler.BlockDevice(device))
            {
                if (deviceStatus == 0)
                {
                    Logger.WriteDebug("Error blocking device that was enabled " + device.Device.DeviceInstanceId);
                }
            }
            else
            {
                lock (_blockedDeviceLock)
                {
                    // Recorded only on success, so EnablePreviouslyBlockedDevices later knows this
                    // device was disabled here.
                    _usbBlockingData.BlockedDevices.Add(device.Device.DeviceInstanceId);
                }
                Logger.WriteInfo(LocalizedMessagesId.UsbBlocker_DeviceBlocked,
                    new object[] { device.Device.DeviceName, device.Device.DeviceInstanceId });
                if (!alertBlockedDevice)
                {
                    return;
                }

                Logger.WriteDebug("Alert blocked device");
                // Handlers run synchronously on the thread holding _criticalSectionBlock, before
                // the web socket event is sent.
                if (DeviceBlockedEvent != null)
                {
                    DeviceBlockedEvent(this, new DeviceBlockedEventArgs { BlockedDevice = device.Device });
                }
                
                // The device, serialized to JSON, is the event payload.
                EventWebSocketData sendEvent = new EventWebSocketData(EventWebSocketData.EventType.UsbBlocked, Serializer.SerializeToJson(device.Device));
                _eventSocket.SendEvent(sendEvent);

            }
        }

        private bool EnablePreviouslyBlockedDevices(UsbInstanceInfoData device)
        {
            // Status 0 means enabled; an enabled or untracked device counts as success with no
            // handler call. Example: AllowOnce on a device never blocked here returns true at
            // once.
            bool deviceIsEnabled = device.Status == 0;
            bool isTrackedInBlockedDevices =
                _usbBlockingData.BlockedDevices.Contains(device.Device.DeviceInstanceId);

            if (deviceIsEnabled || !isTrackedInBlockedDevices)
            {
                return true;
            }

            bool enabled;

            // Picks the enable path: a policy-blocked service is started around the enable, other
            // known services use EnableDeviceWithKnownService, and devices without a service use
            // EnableDevice.
            if (ServiceStateHandler.DeviceHasService(device))
            {
                if (ServiceStateHandler.DeviceServiceIsBlockedByPolicy(_usbBlockingData.Policy, device))
                {
                    enabled = EnabledDeviceWithServiceBlockedByPolicy(device);
                }
                else
                {
                    enabled = _deviceHandler.EnableDeviceWithKnownService(device);
                }
            }
            else
            {
                enabled = _deviceHandler.EnableDevice(device);
            }

            if (!enabled)
            {
                Logger.WriteDebug("Error enabling device " + device.Device.DeviceName);
            }
            else
            {
                lock (_blockedDeviceLock)
                {
                    // Untracked only after a successful enable, so a failed enable is tried again
                    // by later scans or allow calls.
                    _usbBlockingData.BlockedDevices.Remove(device.Device.DeviceInstanceId);
                }
            }

            return enabled;
        }

        // The device's service is started so the device can be enabled, then stopped again.
        private bool EnabledDeviceWithServiceBlockedByPolicy(UsbInstanceInfoData device)
        {
            // Start comes before the enable call and Stop follows it whatever the result, so the
            // policy-blocked service is not left started.
            _serviceStateHandler.ChangeDeviceServiceState(device, ServiceStateHandler.DeviceRegistryState.Start);

            bool enabled = _deviceHandler.EnableDeviceWithKnownService(device);

            _serviceStateHandler.ChangeDeviceServiceState(device, ServiceStateHandler.DeviceRegistryState.Stop);

            return enabled;
        }

        // Devices that are not in the configured state and whose service is blocked by the configured policy
        // are enabled and their service is stopped again.
        private void EnableDeviceServiceBlockedByPolicy(UsbInstanceInfoData device)
        {
            // Status 0 or CR_NO_SUCH_DEVNODE counts as configured here; any other status with a
            // policy-blocked service causes the device to be enabled again.
            bool isConfigured = device.Status == 0 || device.Status == WinConstants.CR_NO_SUCH_DEVNODE;

            bool blockedByPolicy = ServiceStateHandler.DeviceServiceIsBlockedByPolicy(_usbBlockingData.Policy, device);

            // Unlike EnablePreviouslyBlockedDevices, this does not require the device to be in
            // BlockedDevices, and it ignores the enable result.
            if (!isConfigured && blockedByPolicy)
            {
                EnabledDeviceWithServiceBlockedByPolicy(device);
            }
        }

        private void ApplyNewPolicy(UsbPolicy newPolicy)
        {
            // Three cases: unconfigured to non-None starts monitoring; any None policy stops
            // monitoring, even if already stopped; configured to non-None changes only the stored
            // policy.
            if (!_usbBlockerConfigured && !newPolicy.None)
            {
                _usbBlockerConfigured = true;
                StartUsbMonitoring();
            }
            else if (newPolicy.None)
            {
                StopUsbMonitoring();
                _usbBlockerConfigured = false;
            }

            // Stored after monitoring has been switched.
            _usbBlockingData.Policy = newPolicy;
        }

        private void UpdateConnectedWhiteList()
        {
            using (UsbScannedDevices scannedDevices = _deviceHandler.ScanUsbDeviceList())
            {
                // Replaces the list outright, so entries for devices no longer connected are
                // dropped.
                _usbBlockingData.ConnectedWhiteList = scannedDevices.GetOnlyConnectedDevices().ToList();
            }
        }

        private void UpdateAllowOnceWhiteList(Dictionary<string, string> newConnectedDevices)
        {
            // Matched by instance id against the snapshot's keys.
            _allowOnceWhiteList.RemoveWhere(device => !newConnectedDevices.ContainsKey(device.DeviceInstanceId));
        }

        private void ProcessNewConnectedDevice(string deviceId)
        {
            using (UsbScannedDevices scannedDevices = _deviceHandler.ScanUsbDeviceList())
            {
                // A device the scan does not find, e.g. one removed again, is ignored.
                UsbInstanceInfoData device = scannedDevices.FindDevice(deviceId);
                if (device != null)
                {
                    // Passing true makes a block here raise DeviceBlockedEvent and send a web
                    // socket event.
                    DispositionUsbDevice(device, true);
                }
            }
        }

        private void SaveData()
        {
            // Every caller holds _criticalSectionBlock, so the data cannot change while it is
            // serialized.
            string serializedData = Serializer.SerializeXmlElement(_usbBlockingData);

            _serviceDataFile.Save(ServiceDataElementName, serializedData);
        }
    }
}
