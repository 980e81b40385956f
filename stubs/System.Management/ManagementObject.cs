// Stand-in for WMI (System.Management): a Win32_PnPEntity of the device store.
using System.Linq;

namespace System.Management
{
    /// <summary>
    /// A device named by its WMI path; DeviceID is its instance id and Status "OK" while it is
    /// enabled, "Error" while it is disabled.
    /// </summary>
    public class ManagementObject : IDisposable
    {
        private const string DeviceIdKey = "DeviceID=\"";

        private readonly string _deviceId;

        public ManagementObject(string path)
        {
            int start = path.IndexOf(DeviceIdKey, StringComparison.Ordinal) + DeviceIdKey.Length;
            _deviceId = path.Substring(start, path.LastIndexOf('"') - start).Replace("\\\\", "\\");
        }

        internal static string PathOf(string deviceId)
        {
            return "\\\\" + Environment.MachineName + "\\root\\cimv2:Win32_PnPEntity." + DeviceIdKey +
                   deviceId.Replace("\\", "\\\\") + "\"";
        }

        public object GetPropertyValue(string propertyName)
        {
            DeviceStore.Device device = DeviceStore.Read().FirstOrDefault(
                stored => string.Equals(stored.Id, _deviceId, StringComparison.OrdinalIgnoreCase));
            if (device == null)
            {
                throw new InvalidOperationException("Not found: " + _deviceId);
            }

            switch (propertyName)
            {
                case "DeviceID":
                    return device.Id;
                case "Status":
                    return device.Enabled ? "OK" : "Error";
                default:
                    throw new NotSupportedException(propertyName);
            }
        }

        public void Dispose()
        {
        }
    }
}
