/*
 * Holds a USB policy as five category flags, carried as a data contract, and decides whether a
 * device should be blocked. BlockDeviceBasedOnPolicy reads the device's determined class id and
 * checks it against the flag that covers that class. The copy constructor, value equality over all
 * five flags and a matching hash let policies be copied and compared by content rather than by
 * reference.
 */
using System.Runtime.Serialization;
using UsbBlocker.HardwareLayer;

namespace UsbBlocker
{
    [DataContract]
    public class UsbPolicy
    {
        public UsbPolicy()
        {
        }

        /// <summary>
        /// Copies each flag one by one; passing null throws a NullReferenceException on the first
        /// property read.
        /// </summary>
        public UsbPolicy(UsbPolicy policy)
        {
            AudioVideo = policy.AudioVideo;
            Entertainment = policy.Entertainment;
            Storage = policy.Storage;
            Office = policy.Office;
            Other = policy.Other;
        }

        [DataMember]
        public bool AudioVideo { get; set; }

        [DataMember]
        public bool Entertainment { get; set; }

        [DataMember]
        public bool Storage { get; set; }

        [DataMember]
        public bool Office { get; set; }

        [DataMember]
        public bool Other { get; set; }

        /// <summary>
        /// True when no category is selected, which is also when Unknown devices are allowed.
        /// </summary>
        public bool None
        {
            get { return !AudioVideo && !Entertainment && !Storage && !Office && !Other; }
        }

        /// <summary>
        /// Each flag covers several classes, e.g. Storage blocks disks and smartcards, Office
        /// blocks Comm1, printers, wireless and IrDA.
        /// </summary>
        public bool BlockDeviceBasedOnPolicy(UsbInstanceInfoData device)
        {
            // The decision rests on the class id alone; a null device or a null Device on it
            // throws here.
            UsbInstanceInfoData.DeviceClassId deviceClassId = device.Device.DeterminedId;

            if (deviceClassId == UsbInstanceInfoData.DeviceClassId.DiskClsid && Storage)
                return true;

            // AudioVideo covers both the audio and video classes, Entertainment covers game and
            // image, and Other covers content security, health and misc.
            if (deviceClassId == UsbInstanceInfoData.DeviceClassId.AudioClsid && AudioVideo)
                return true;

            if (deviceClassId == UsbInstanceInfoData.DeviceClassId.Comm1Clsid && Office)
                return true;

            if (deviceClassId == UsbInstanceInfoData.DeviceClassId.GameClsid && Entertainment)
                return true;

            if (deviceClassId == UsbInstanceInfoData.DeviceClassId.ImageClsid && Entertainment)
                return true;

            // For example, a policy with only Office set returns true here for a printer, false
            // for a game controller, and true for an unknown-class device through the NotDefined
            // check below.
            if (deviceClassId == UsbInstanceInfoData.DeviceClassId.PrinterClsid && Office)
                return true;

            if (deviceClassId == UsbInstanceInfoData.DeviceClassId.SmartcardClsid && Storage)
                return true;

            if (deviceClassId == UsbInstanceInfoData.DeviceClassId.ContentSecurityClsid && Other)
                return true;

            if (deviceClassId == UsbInstanceInfoData.DeviceClassId.VideoClsid && AudioVideo)
                return true;

            if (deviceClassId == UsbInstanceInfoData.DeviceClassId.HealthClsid && Other)
                return true;

            if (deviceClassId == UsbInstanceInfoData.DeviceClassId.WirelessClsid && Office)
                return true;

            if (deviceClassId == UsbInstanceInfoData.DeviceClassId.MiscClsid && Other)
                return true;

            if (deviceClassId == UsbInstanceInfoData.DeviceClassId.IrdaClsid && Office)
                return true;

            // Unknown-class devices are blocked as soon as any one category is blocked.
            if (deviceClassId == UsbInstanceInfoData.DeviceClassId.NotDefinedClsid && !None)
                return true;

            // Classes not listed above are never blocked by policy.
            return false;
        }

        private bool Equals(UsbPolicy other)
        {
            // All five flags must match, so policies that block the same categories compare equal
            // whatever instances they are.
            return AudioVideo.Equals(other.AudioVideo) && Entertainment.Equals(other.Entertainment)
                   && Storage.Equals(other.Storage) && Office.Equals(other.Office) && Other.Equals(other.Other);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // A subclass instance is never equal to a UsbPolicy, even with the same flags.
            return obj.GetType() == GetType() && Equals((UsbPolicy)obj);
        }

        public override int GetHashCode()
        {
            // Overflow in the multiply-xor is intended and must wrap rather than throw.
            unchecked
            {
                // Bool hash codes are 1 for true and 0 for false, so all flags false gives 0, only
                // Other gives 1, and only Office gives 1 * 397 = 397.
                int hashCode = AudioVideo.GetHashCode();
                hashCode = (hashCode*397) ^ Entertainment.GetHashCode();
                hashCode = (hashCode*397) ^ Storage.GetHashCode();
                hashCode = (hashCode*397) ^ Office.GetHashCode();
                hashCode = (hashCode*397) ^ Other.GetHashCode();
                return hashCode;
            }
        }
    }
}
