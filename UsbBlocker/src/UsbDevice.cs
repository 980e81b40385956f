/*
 * Describes one USB device as a WCF data contract with a name, an instance id and a class id.
 * Equality and hash code use only DeviceInstanceId, compared ordinally and case-sensitively, so
 * sets and list lookups treat records with the same id as one device.
 */
using System.Runtime.Serialization;
using UsbBlocker.HardwareLayer;

namespace UsbBlocker
{
    [DataContract]
    public class UsbDevice
    {
        public UsbDevice()
        {
        }

        public UsbDevice(string deviceName, string deviceInstanceId, UsbInstanceInfoData.DeviceClassId determinedId)
        {
            DeviceName = deviceName;
            DeviceInstanceId = deviceInstanceId;
            DeterminedId = determinedId;
        }

        [DataMember]
        public string DeviceName { get; set; }

        [DataMember]
        public string DeviceInstanceId { get; set; }

        [DataMember]
        public UsbInstanceInfoData.DeviceClassId DeterminedId { get; set; }

        private bool Equals(UsbDevice other)
        {
            return string.Equals(DeviceInstanceId, other.DeviceInstanceId);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so a derived device never equals a base one.
            return obj.GetType() == GetType() && Equals((UsbDevice)obj);
        }

        public override int GetHashCode()
        {
            // Two devices with null ids are equal, and both hash to 0.
            return DeviceInstanceId == null ? 0 : DeviceInstanceId.GetHashCode();
        }
    }
}
