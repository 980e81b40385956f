/*
 * Client side of the USB blocking service. Each IUsbBlocking call opens a short-lived channel to
 * the UsbBlockingConsts endpoint, makes one call and closes the channel; on any failure it aborts
 * the channel and rethrows as SbaException. Separately, the constructor opens a long-lived duplex
 * channel to the notification endpoint and calls Connect, so the service pushes blocked devices to
 * the caller's callback. OnChannelFaulted rebuilds that channel when it faults. DisposeManaged
 * disconnects it and closes both the channel and the factory, and _channelLock keeps replacement
 * and disposal from overlapping.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SbaCommon;

namespace UsbBlocker
{
    public class UsbBlockingProxy : Disposable, IUsbBlocking
    {
        /// <summary>
        /// Built once around the caller's callback, and reused for every replacement notification
        /// channel.
        /// </summary>
        private readonly DuplexChannelFactory<IDeviceBlockedNotificationContract> _channelFactory;
        /// <summary>
        /// The current notification channel; OnChannelFaulted swaps it for a new one.
        /// </summary>
        private IDeviceBlockedNotificationContract _channel;
        private readonly object _channelLock = new object();

        /// <summary>
        /// Set while the fault handler replaces the channel, so the fault of a replacement that
        /// cannot connect does not start another reconnect.
        /// </summary>
        private bool _reconnecting;

        /// <summary>
        /// The notification channel connects here, so a service that cannot be reached makes the
        /// constructor throw.
        /// </summary>
        public UsbBlockingProxy(IDeviceBlockedNotification callback)
        {
            _channelFactory = new DuplexChannelFactory<IDeviceBlockedNotificationContract>(new InstanceContext(callback),
                DeviceBlockedNotificationConsts.GetBinding(),
                new EndpointAddress(DeviceBlockedNotificationConsts.WcfEndPoint));
            CreateChannel();
        }

        public void GetOptions()
        { }

        public IEnumerable<UsbDevice> GetDevices()
        {
            IUsbBlocking proxy = null;
            try
            {
                proxy = ChannelFactory<IUsbBlocking>.CreateChannel(UsbBlockingConsts.GetBinding(),
                                                                new EndpointAddress(UsbBlockingConsts.WcfEndPoint));
                var result = proxy.GetDevices();
                ((ICommunicationObject)proxy).Close();
                // Reached only after Close succeeded. If Close throws, the result is dropped and
                // the failure is wrapped just like a failed call.
                return result;
            }
            catch (Exception ex)
            {
                // proxy is null when CreateChannel itself threw, so there is nothing to abort.
                // Otherwise Abort is used because a failed channel may be faulted and unable to
                // close.
                if (proxy != null) ((ICommunicationObject)proxy).Abort();
                throw new SbaException("UsbBlocking GetDevices Communication exception", ex);
            }
        }

        public UsbPolicy GetPolicy()
        {
            IUsbBlocking proxy = null;
            try
            {
                proxy = ChannelFactory<IUsbBlocking>.CreateChannel(UsbBlockingConsts.GetBinding(), new EndpointAddress(UsbBlockingConsts.WcfEndPoint));
                var result = proxy.GetPolicy();
                ((ICommunicationObject)proxy).Close();
                
                return result;
            }
            catch (Exception ex)
            {
                if (proxy != null) ((ICommunicationObject)proxy).Abort();
                throw new SbaException("UsbBlocking GetPolicy Communication exception", ex);
            }
        }

        /// <summary>
        /// The returned int is the service's code, so a bad token comes back as a value; only
        /// communication failures throw.
        /// </summary>
        public int SetPolicy(string loginToken, UsbPolicy newPolicy)
        {
            IUsbBlocking proxy = null;
            try
            {
                proxy = ChannelFactory<IUsbBlocking>.CreateChannel(UsbBlockingConsts.GetBinding(), new EndpointAddress(UsbBlockingConsts.WcfEndPoint));
                var result = proxy.SetPolicy(loginToken, newPolicy);
                ((ICommunicationObject)proxy).Close();

                return result;
            }
            catch (Exception ex)
            {
                if (proxy != null) ((ICommunicationObject)proxy).Abort();
                throw new SbaException("UsbBlocking SetPolicy Communication exception", ex);
            }
        }

        public bool IsSearchForDriversUpdatesEnabled()
        {
            IUsbBlocking proxy = null;
            try
            {
                proxy = ChannelFactory<IUsbBlocking>.CreateChannel(UsbBlockingConsts.GetBinding(), new EndpointAddress(UsbBlockingConsts.WcfEndPoint));
                var result = proxy.IsSearchForDriversUpdatesEnabled();
                ((ICommunicationObject)proxy).Close();

                return result;
            }
            catch (Exception ex)
            {
                if (proxy != null) ((ICommunicationObject)proxy).Abort();
                throw new SbaException("UsbBlocking IsSearchForDriversUpdatesEnabled Communication exception", ex);
            }
        }

        /// <summary>
        /// Only the login check's code comes back; the service reports no separate outcome for the
        /// disable itself.
        /// </summary>
        public int DisableSearchForDriversUpdates(string loginToken)
        {
            IUsbBlocking proxy = null;
            try
            {
                proxy = ChannelFactory<IUsbBlocking>.CreateChannel(UsbBlockingConsts.GetBinding(), new EndpointAddress(UsbBlockingConsts.WcfEndPoint));
                var result = proxy.DisableSearchForDriversUpdates(loginToken);
                ((ICommunicationObject)proxy).Close();

                return result;
            }
            catch (Exception ex)
            {
                if (proxy != null) ((ICommunicationObject)proxy).Abort();
                throw new SbaException("UsbBlocking DisableSearchForDriversUpdates Communication exception", ex);
            }
        }

        /// <summary>
        /// deviceId goes to the service unchecked; a refused id comes back as InvalidInput, not as
        /// an exception.
        /// </summary>
        public int AllowUsbOnce(string loginToken, string deviceId)
        {
            IUsbBlocking proxy = null;
            try
            {
                proxy = ChannelFactory<IUsbBlocking>.CreateChannel(UsbBlockingConsts.GetBinding(), new EndpointAddress(UsbBlockingConsts.WcfEndPoint));
                var result = proxy.AllowUsbOnce(loginToken, deviceId);
                ((ICommunicationObject)proxy).Close();
                
                return result;
            }
            catch (Exception ex)
            {
                if (proxy != null) ((ICommunicationObject)proxy).Abort();
                throw new SbaException("UsbBlocking AllowUsbOnce Communication exception", ex);
            }
        }

        /// <summary>
        /// Same pattern as AllowUsbOnce, including InvalidInput for a refused deviceId.
        /// </summary>
        public int AllowUsbAlways(string loginToken, string deviceId)
        {
            IUsbBlocking proxy = null;
            try
            {
                proxy = ChannelFactory<IUsbBlocking>.CreateChannel(UsbBlockingConsts.GetBinding(), new EndpointAddress(UsbBlockingConsts.WcfEndPoint));
                var result = proxy.AllowUsbAlways(loginToken, deviceId);
                ((ICommunicationObject)proxy).Close();
                
                return result;
            }
            catch (Exception ex)
            {
                if (proxy != null) ((ICommunicationObject)proxy).Abort();
                throw new SbaException("UsbBlocking AllowUsbAlways Communication exception", ex);
            }
        }

        /// <summary>
        /// The reset runs on the service side only for a valid token; otherwise the login code is
        /// returned.
        /// </summary>
        public int Reset(string loginToken)
        {
            IUsbBlocking proxy = null;
            try
            {
                proxy = ChannelFactory<IUsbBlocking>.CreateChannel(UsbBlockingConsts.GetBinding(), new EndpointAddress(UsbBlockingConsts.WcfEndPoint));
                var result = proxy.Reset(loginToken);
                ((ICommunicationObject)proxy).Close();

                return result;
            }
            catch (Exception ex)
            {
                if (proxy != null) ((ICommunicationObject)proxy).Abort();
                throw new SbaException("UsbBlocking Reset Communication exception", ex);
            }
        }

        /// <summary>
        /// Disconnect runs first so the service drops this callback, then Close; if either throws,
        /// the channel is aborted. The lock stops a reconnect from swapping _channel midway, and
        /// the factory closes after the lock is released.
        /// </summary>
        public override void DisposeManaged()
        {
            lock (_channelLock)
            {
                try
                {
                    _channel.Disconnect();
                    ((ICommunicationObject)_channel).Close();
                }
                catch (Exception)
                {
                    ((ICommunicationObject)_channel).Abort();
                }
            }

            _channelFactory.Close();
        }

        /// <summary>
        /// Faulted is hooked before Connect, so any later fault on this channel triggers a
        /// reconnect. Connect then registers this client's callback with the service.
        /// </summary>
        private void CreateChannel()
        {
            _channel = _channelFactory.CreateChannel();
            ((ICommunicationObject)_channel).Faulted += OnChannelFaulted;
            _channel.Connect();
        }

        /// <summary>
        /// Replaces a faulted notification channel with a new connected one; if reconnecting
        /// fails, it is logged and the new channel is left faulted, with no further retry.
        /// </summary>
        private void OnChannelFaulted(object sender, EventArgs e)
        {
            // Faulted can be raised on a WCF thread, so this takes the same lock as disposal.
            lock (_channelLock)
            {
                // A C# lock lets the same thread enter again, so the lock alone would not stop a
                // nested call from a replacement that faults during CreateChannel.
                if (_reconnecting) return;
                _reconnecting = true;
                try
                {
                    ((ICommunicationObject)_channel).Abort();
                    // The old channel is aborted on the line above because a faulted channel
                    // cannot close. If Connect throws, _channel already holds the new channel.
                    CreateChannel();
                }
                catch (Exception ex)
                {
                    Logger.WriteDebug("Error reconnecting to the blocked device notifications", ex);
                }
                finally
                {
                    _reconnecting = false;
                }
            }
        }
    }
}
