/*
 * Unit tests for UsbPolicy and UsbInstanceInfoData that need no running service; devices are built
 * directly from a setup class, service name, class code and device name. The first test checks
 * which device kinds each policy category blocks, that an empty policy blocks nothing, and that
 * the copy constructor yields an equal policy. The second checks the DeterminedId chosen for
 * various inputs, showing that setup class and service are matched before the class code.
 */
using System;
using UsbBlocker;
using UsbBlocker.HardwareLayer;
using Xunit;
using static UsbBlocker.HardwareLayer.UsbInstanceInfoData;

namespace SbaTests
{
    public class UsbPolicyTests
    {
        /// <summary>
        /// The info record is built with a zero handle and null, and every device gets the same
        /// instance id and a final false argument; only the parameters vary between cases.
        /// </summary>
        private static UsbInstanceInfoData Device(string setupClass, string service, int classCode, string name = "Device")
        {
            var device = new UsbInstanceInfoData(IntPtr.Zero, null, 0);
            device.SetPropertyInfo(@"USB\VID_1234&PID_5678\1", name, classCode, setupClass, service, false);
            return device;
        }

        [Fact]
        public void EachCategoryBlocksItsClassesAndUnknownDevicesOnlyUnderSomePolicy()
        {
            var storage = new UsbPolicy { Storage = true };
            Assert.True(storage.BlockDeviceBasedOnPolicy(Device("USB", "", 8)));
            Assert.True(storage.BlockDeviceBasedOnPolicy(Device("SmartCardReader", "", 0)));
            Assert.False(storage.BlockDeviceBasedOnPolicy(Device("USB", "", 1)));
            // Class code 0x42 is blocked here but not under the empty policy below, so an
            // unmatched code is blocked only when some category is set.
            Assert.True(storage.BlockDeviceBasedOnPolicy(Device("USB", "", 0x42)));

            var office = new UsbPolicy { Office = true };
            Assert.True(office.BlockDeviceBasedOnPolicy(Device("Printer", "", 0)));
            // The Net setup class is tested together with a device name, here Wireless adapter,
            // under Office.
            Assert.True(office.BlockDeviceBasedOnPolicy(Device("Net", "", 0, "Wireless adapter")));
            Assert.False(office.BlockDeviceBasedOnPolicy(Device("USB", "", 5)));

            Assert.True(new UsbPolicy { Entertainment = true }.BlockDeviceBasedOnPolicy(Device("USB", "", 6)));
            Assert.True(new UsbPolicy { AudioVideo = true }.BlockDeviceBasedOnPolicy(Device("Media", "", 0)));
            Assert.True(new UsbPolicy { Other = true }.BlockDeviceBasedOnPolicy(Device("Biometric", "", 0)));

            var none = new UsbPolicy();
            Assert.True(none.None);
            Assert.False(none.BlockDeviceBasedOnPolicy(Device("USB", "", 0x42)));
            Assert.False(none.BlockDeviceBasedOnPolicy(Device("USB", "", 8)));
            // The copy constructor must give a policy equal to its source.
            Assert.Equal(storage, new UsbPolicy(storage));
        }

        [Fact]
        public void DetermineIdChecksSetupClassAndServiceBeforeTheClassCode()
        {
            // Both devices have class code 6, yet the service name sends them to different ids,
            // printer for usbscan and video for usbvideo.
            Assert.Equal(DeviceClassId.PrinterClsid, Device("Image", "usbscan", 6).Device.DeterminedId);
            Assert.Equal(DeviceClassId.VideoClsid, Device("image", "usbvideo", 6).Device.DeterminedId);
            // usbccgp yields the hub id even though the class code is 8.
            Assert.Equal(DeviceClassId.UsbhubClsid, Device("USB", "usbccgp", 8).Device.DeterminedId);
            Assert.Equal(DeviceClassId.Comm1Clsid, Device("Net", "", 0, "Ethernet").Device.DeterminedId);
            Assert.Equal(DeviceClassId.DiskClsid, Device("Volume", "", 0).Device.DeterminedId);
            Assert.Equal(DeviceClassId.MiscClsid, Device("USB", "wceusbsh", 0).Device.DeterminedId);
            Assert.Equal(DeviceClassId.IrdaClsid, Device("USB", "usbcir", 0).Device.DeterminedId);
            // With neither setup class nor service matched, the class code decides, e.g. 10, 15
            // and 0xe0 map to distinct ids, while 9 falls to NotDefined.
            Assert.Equal(DeviceClassId.Comm1Clsid, Device("USB", "", 10).Device.DeterminedId);
            Assert.Equal(DeviceClassId.HealthClsid, Device("USB", "", 15).Device.DeterminedId);
            Assert.Equal(DeviceClassId.WirelessClsid, Device("USB", "", 0xe0).Device.DeterminedId);
            Assert.Equal(DeviceClassId.NotDefinedClsid, Device("USB", "", 9).Device.DeterminedId);
        }
    }
}
