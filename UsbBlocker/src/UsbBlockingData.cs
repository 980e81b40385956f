/*
 * Holds the USB blocking state in XML-serializable form: a policy, two device white lists and a
 * set of blocked device ids. The constructor gives every member an empty value so a new object has
 * no nulls.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace UsbBlocker
{
    public class UsbBlockingData
    {
        public UsbBlockingData()
        {
            Policy = new UsbPolicy();
            // The set relies on UsbDevice equality, which compares only DeviceInstanceId. Adding a
            // second device with the same id leaves the set unchanged.
            AllowAlwaysWhiteList = new HashSet<UsbDevice>();
            ConnectedWhiteList = new List<UsbDevice>();
            BlockedDevices = new HashSet<string>();
        }

        [XmlElement("Policy")]
        public UsbPolicy Policy { get; set; }

        [XmlElement("AllowAlwaysWhiteList")]
        public HashSet<UsbDevice> AllowAlwaysWhiteList { get; set; }

        [XmlElement("ConnectedWhiteList")]
        public List<UsbDevice> ConnectedWhiteList { get; set; }

        [XmlElement("BlockedDevices")]
        public HashSet<string> BlockedDevices { get; set; }

        /// <summary>
        /// Returns a copy whose collections can change without touching the source. Both still
        /// share the same UsbDevice objects.
        /// </summary>
        public static UsbBlockingData Copy(UsbBlockingData usbBlockingData)
        {
            var retData = new UsbBlockingData
            {
                Policy = new UsbPolicy(usbBlockingData.Policy), 
                AllowAlwaysWhiteList = new HashSet<UsbDevice>(usbBlockingData.AllowAlwaysWhiteList),
                ConnectedWhiteList = new List<UsbDevice>(usbBlockingData.ConnectedWhiteList),
                BlockedDevices = new HashSet<string>(usbBlockingData.BlockedDevices)
            };

            return retData;
        }
    }
}
