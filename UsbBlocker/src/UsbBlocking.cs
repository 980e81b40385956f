/*
 * Implements the USB blocking WCF service as one process-wide instance. GetInstance builds it on
 * first use, wiring UsbProcessing to the device handler, service data file, state handler and
 * event web socket, then starts blocking. Each Create method wraps that same instance in a
 * ServiceHost with its own binding and endpoint. Admin operations check the login token before
 * forwarding to UsbProcessing and return the error code as an int. Notification clients register
 * duplex callbacks through Connect and Disconnect, and OnDeviceBlocked, raised by UsbProcessing,
 * pushes each blocked device to every open callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using SbaCommon;
using SbaServiceCore;
using SbaServiceCore.AdminSettings;
using SbaServiceCore.WebSocket;
using UsbBlocker.HardwareLayer;

namespace UsbBlocker
{
    /// <summary>
    /// A ServiceHost built around an existing object, as every Create method here does, requires
    /// single instance mode.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class UsbBlocking : Disposable, IUsbBlocking, IDeviceBlockedNotificationContract
    {
        /// <summary>
        /// Created lazily by GetInstance and shared by all four hosts; ReleaseSingletonServiceHost
        /// disposes it and clears this field, so the next GetInstance builds and starts a new one.
        /// </summary>
        private static UsbBlocking _usbBlocking;

        [System.ComponentModel.Composition.Import(typeof(IDeviceHandler))]
        private IDeviceHandler _hardwareLayer;

        private UsbProcessing _usbProcessing;

        /// <summary>
        /// Static, so it is shared by every instance. Each access locks the list itself, because
        /// Connect, Disconnect and OnDeviceBlocked can run on different threads.
        /// </summary>
        private static readonly List<IDeviceBlockedNotification> Callbacks =
            new List<IDeviceBlockedNotification>();

        private UsbBlocking(bool setupForTesting = false)
        {
            // If nothing has set the device handler by the time the constructor runs, a
            // DeviceHandler is used.
            if (_hardwareLayer == null)
                _hardwareLayer = new DeviceHandler();

            IServiceStateHandler serviceStateHandler = new ServiceStateHandler();
            ServiceDataFile serviceDataFile = ServiceDataFile.Instance;
            EventWebSocket webSocket = EventWebSocket.Instance;
            _usbProcessing = new UsbProcessing(serviceDataFile, _hardwareLayer, serviceStateHandler, webSocket);
            // Every blocked device that UsbProcessing reports reaches the connected callbacks
            // through this handler.
            _usbProcessing.DeviceBlockedEvent += OnDeviceBlocked;
        }

        /// <summary>
        /// Returns the cached instance, or builds one and starts blocking. setupForTesting only
        /// matters on the call that builds the instance; later calls ignore it.
        /// </summary>
        private static UsbBlocking GetInstance(bool setupForTesting)
        {
            if (_usbBlocking != null)
                return _usbBlocking;
            _usbBlocking = new UsbBlocking(setupForTesting);
            _usbBlocking._usbProcessing.StartUsbBlocker();
            return _usbBlocking;
        }

        /// <summary>
        /// Stops processing through Dispose and clears the field. With no instance it does nothing.
        /// </summary>
        public static void ReleaseSingletonServiceHost()
        {
            _usbBlocking?.Dispose();
            _usbBlocking = null;
        }

        /// <summary>
        /// StopUsbBlocker runs at most once, because the field is cleared right after it.
        /// </summary>
        public override void DisposeManaged()
        {
            if (_usbProcessing == null) return;

            _usbProcessing.StopUsbBlocker();
            _usbProcessing = null;
        }

        public static ServiceHost CreateServiceHost(bool setupForTesting)
        {
            var binding = UsbBlockingConsts.GetBinding();
            var endpointUri = new Uri(UsbBlockingConsts.WcfEndPoint);
            // Every host wraps this same instance, so all endpoints share one UsbProcessing and
            // one callback list.
            var serviceHost = new ServiceHost(GetInstance(setupForTesting));
            serviceHost.AddServiceEndpoint(typeof(IUsbBlocking), binding, endpointUri);
            return serviceHost;
        }

        public static ServiceHost CreateServiceNotificationHost(bool setupForTesting)
        {
            var binding = DeviceBlockedNotificationConsts.GetBinding();
            var endpointUri = new Uri(DeviceBlockedNotificationConsts.WcfEndPoint);
            var serviceHost = new ServiceHost(GetInstance(setupForTesting));
            serviceHost.AddServiceEndpoint(typeof(IDeviceBlockedNotificationContract), binding, endpointUri);
            return serviceHost;
        }

        /// <summary>
        /// Built like CreateHttpsServiceHost but uses UsbBlockingWebConsts' binding and address.
        /// WebHttpBehavior makes the contract callable as plain HTTP web requests rather than SOAP
        /// messages.
        /// </summary>
        public static ServiceHost CreateWebServiceHost(bool setupForTesting)
        {  
            var binding = UsbBlockingWebConsts.GetBinding();
            var endpointUri = new Uri(UsbBlockingWebConsts.WcfEndPoint);
            var serviceHost = new ServiceHost(GetInstance(setupForTesting));
            var endpoint = serviceHost.AddServiceEndpoint(typeof(IUsbBlocking), binding, endpointUri);
            endpoint.Behaviors.Add(new WebHttpBehavior());
            endpoint.Behaviors.Add(new EnableCrossOriginResourceSharingBehavior());
            return serviceHost;
        }

        public static ServiceHost CreateHttpsServiceHost(bool setupForTesting)
        {
            var binding = UsbBlockingHttpsConsts.GetBinding();
            var endpointUri = new Uri(UsbBlockingHttpsConsts.WcfEndPoint);
            var serviceHost = new ServiceHost(GetInstance(setupForTesting));
            var endpoint = serviceHost.AddServiceEndpoint(typeof(IUsbBlocking), binding, endpointUri);
            endpoint.Behaviors.Add(new WebHttpBehavior());
            endpoint.Behaviors.Add(new EnableCrossOriginResourceSharingBehavior());
            return serviceHost;
        }

        public void GetOptions()
        {
        }

        public IEnumerable<UsbDevice> GetDevices()
        {
            return _usbProcessing.GetDevices();
        }

        public UsbPolicy GetPolicy()
        {
            return _usbProcessing.GetPolicy();
        }

        /// <summary>
        /// Returns the login check's code, or InvalidInput when the login is valid but the policy
        /// change was refused.
        /// </summary>
        public int SetPolicy(string loginToken, UsbPolicy newPolicy)
        {
            // Example: with a valid token and a policy UsbProcessing rejects, returnCode is
            // Success but InvalidInput is returned. With an invalid token, that token's code comes
            // back and the policy is never passed on.
            Consts.ErrorCodes returnCode = AdminUserSettings.IsLoginValid(loginToken);
            if (returnCode == Consts.ErrorCodes.Success)
            {
                if (!_usbProcessing.SetPolicy(newPolicy))
                {
                    return (int)Consts.ErrorCodes.InvalidInput;
                }
            }
            return (int)returnCode;
        }

        public bool IsSearchForDriversUpdatesEnabled()
        {
            return _usbProcessing.IsSearchForDriversUpdatesEnabled();
        }

        /// <summary>
        /// Returns only the login check's code; the disable step reports no outcome of its own.
        /// </summary>
        public int DisableSearchForDriversUpdates(string loginToken)
        {
            Consts.ErrorCodes returnCode = AdminUserSettings.IsLoginValid(loginToken);
            if (returnCode == Consts.ErrorCodes.Success)
            {
                _usbProcessing.DisableSearchForDriversUpdates();
            }
            return (int) returnCode;
        }

        /// <summary>
        /// Follows the same pattern as SetPolicy. It returns the login code, or InvalidInput when
        /// UsbProcessing refuses to allow deviceId once.
        /// </summary>
        public int AllowUsbOnce(string loginToken, string deviceId)
        {
            Consts.ErrorCodes returnCode = AdminUserSettings.IsLoginValid(loginToken);
            if (returnCode == Consts.ErrorCodes.Success)
            {
                if (!_usbProcessing.AllowOnce(deviceId))
                {
                    return (int)Consts.ErrorCodes.InvalidInput;
                }
            }
            return (int) returnCode;
        }

        /// <summary>
        /// Returns the login code, or InvalidInput when UsbProcessing refuses to allow deviceId
        /// permanently.
        /// </summary>
        public int AllowUsbAlways(string loginToken, string deviceId)
        {
            Consts.ErrorCodes returnCode = AdminUserSettings.IsLoginValid(loginToken);
            if (returnCode == Consts.ErrorCodes.Success)
            {
                if (!_usbProcessing.AllowAlways(deviceId))
                {
                    return (int)Consts.ErrorCodes.InvalidInput;
                }
            }
            return (int) returnCode;
        }

        /// <summary>
        /// Resets processing only for a valid token, and returns the login check's code either way.
        /// </summary>
        public int Reset(string loginToken)
        {
            Consts.ErrorCodes returnCode = AdminUserSettings.IsLoginValid(loginToken);
            if (returnCode == Consts.ErrorCodes.Success)
            {
                _usbProcessing.Reset();
            }
            return (int)returnCode;
        }

        /// <summary>
        /// Static, so the plugin can call it without a host. With no live instance, as after Stop,
        /// GetInstance builds and starts one before the reset, and that instance stays until the
        /// next release. An invalid token is dropped with no result.
        /// </summary>
        public static void Unconfigure(string loginToken)
        {
            Consts.ErrorCodes returnCode = AdminUserSettings.IsLoginValid(loginToken);
            if (returnCode == Consts.ErrorCodes.Success)
            {
                GetInstance(false)._usbProcessing.Reset();
            }
        }

        /// <summary>
        /// Registers the calling client's duplex callback. It only works inside a call on the
        /// notification endpoint, where OperationContext carries a callback channel. A callback
        /// already in the list is not added again.
        /// </summary>
        public void Connect()
        {
            IDeviceBlockedNotification callback = OperationContext.Current.GetCallbackChannel<IDeviceBlockedNotification>();
            lock (Callbacks)
            {
                if (!Callbacks.Contains(callback))
                {
                    Callbacks.Add(callback);
                }
            }
        }

        /// <summary>
        /// Removing a callback that is not in the list does nothing.
        /// </summary>
        public void Disconnect()
        {
            IDeviceBlockedNotification callback = OperationContext.Current.GetCallbackChannel<IDeviceBlockedNotification>();
            lock (Callbacks)
            {
                if (Callbacks.Contains(callback))
                {
                    Callbacks.Remove(callback);
                }
            }
        }

        /// <summary>
        /// Callbacks whose channel is no longer Opened are dropped first, then each remaining one
        /// is told about the device. The whole pass holds the lock, so Connect and Disconnect wait
        /// until every client has been called.
        /// </summary>
        private void OnDeviceBlocked(object sender, UsbProcessing.DeviceBlockedEventArgs args)
        {
            lock (Callbacks)
            {
                // Removing from Callbacks while enumerating it would throw, so the closed
                // callbacks are found on a copy.
                IDeviceBlockedNotification[] callbacksCopy = Callbacks.ToArray();
                foreach (IDeviceBlockedNotification callback in callbacksCopy
                        .Where(callback => (((ICommunicationObject)callback).State != CommunicationState.Opened)))
                {
                    Callbacks.Remove(callback);
                }

                Action<IDeviceBlockedNotification> deviceBlockedCallback = callback =>
                {
                    try
                    {
                        callback.OnDeviceBlocked(args.BlockedDevice);
                    }
                    catch (Exception ex)
                    {
                        // A client that closes or faults after the check above is skipped, so the
                        // others are still notified.
                        Logger.WriteDebug("Error notifying a client of a blocked device", ex);
                    }
                };

                Callbacks.ForEach(deviceBlockedCallback);
            }
        }
    }
}
