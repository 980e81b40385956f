// Stand-in for WMI (System.Management): the one query UsbBlocker's DeviceHandler runs.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            // Only Dependent is set, so reading Antecedent, which WMI fills with the controller's
            // path, throws KeyNotFoundException in this stub.
            get { return _properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Answers "select * from Win32_USBControllerDevice": one association for each connected
    /// device in the store, its "Dependent" naming the device's Win32_PnPEntity.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private const string UsbControllerDeviceClass = "Win32_USBControllerDevice";

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Any query that does not name Win32_USBControllerDevice throws NotSupportedException
            // in this stub, whereas WMI runs any valid WQL query.
            if (_query.IndexOf(UsbControllerDeviceClass, StringComparison.OrdinalIgnoreCase) < 0)
            {
                throw new NotSupportedException("Only " + UsbControllerDeviceClass + " can be queried here.");
            }

            return new ManagementObjectCollection(DeviceStore.Read()
                .Where(device => device.Connected)
                .Select(device => new ManagementBaseObject(new Dictionary<string, object>
                {
                    { "Dependent", ManagementObject.PathOf(device.Id) }
                }))
                .ToList());
        }

        public void Dispose()
        {
        }
    }
}
