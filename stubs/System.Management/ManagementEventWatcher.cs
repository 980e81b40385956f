// Stand-in for WMI (System.Management): device change events from the device store.
using System.Threading;

namespace System.Management
{
    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Raises EventArrived whenever the device store changes, the way Windows raises a
    /// Win32_DeviceChangeEvent when a device is plugged in, removed or changes state.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        private const int PollMilliseconds = 200;

        private readonly object _watchLock = new object();
        private Timer _timer;
        private string _lastText;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(string query)
        {
        }

        public void Start()
        {
            lock (_watchLock)
            {
                _lastText = DeviceStore.ReadText();
                _timer = _timer ?? new Timer(Poll, null, PollMilliseconds, PollMilliseconds);
            }
        }

        public void Stop()
        {
            lock (_watchLock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Poll(object state)
        {
            string text = DeviceStore.ReadText();
            lock (_watchLock)
            {
                if (_timer == null || text == _lastText)
                {
                    return;
                }

                _lastText = text;
            }

            EventArrived?.Invoke(this, new EventArrivedEventArgs());
        }
    }
}
