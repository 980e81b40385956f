/*
 * Exercises the USB blocking jobs of the in-process service fixture by writing a device store file
 * and reading back each line's enabled flag. A store line is one of the device constants plus a
 * connected and an enabled flag. Most tests first call PlugStorageInUnderStoragePolicy, which
 * resets, applies a storage policy with only the webcam present, then adds the storage device and
 * polls until it is disabled. Outcomes are read from the store, the saved UsbBlockingData, the
 * USBSTOR registry Start value and, in one test, WebSocket events.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using SbaCommon;
using SbaServiceCore;
using SbaServiceCore.WebSocket;
using UsbBlocker;
using UsbBlocker.HardwareLayer;
using WebSocketSharp;
using Xunit;
using static SbaCommon.Consts;

namespace SbaTests
{
    /// <summary>
    /// The USB jobs through UsbBlocking as its host factory builds it, on the SetupAPI and WMI
    /// stand-ins and a device store written here.
    /// </summary>
    [Collection(InProcessServiceCollection.Name)]
    public class UsbBlockingTests
    {
        /// <summary>
        /// The fields of each device constant are separated by pipes and the first field is the
        /// instance id; Storage begins with StorageId, which is how Enabled finds its line.
        /// </summary>
        private const string Storage = @"USB\VID_0781&PID_5567\4C530001|SanDisk Cruzer Blade|USB|USBSTOR|USB\Class_08&SubClass_06&Prot_50,USB\Class_08";
        private const string StorageId = @"USB\VID_0781&PID_5567\4C530001";
        private const string Webcam = @"USB\VID_046D&PID_0825&MI_00\7&1B0C&0&0000|Integrated Webcam|Image|usbvideo|USB\Class_0E&SubClass_03&Prot_00,USB\Class_0E";
        private const string Hub = @"USB\VID_05E3&PID_0610\5&2E4A1B&0&1|Generic USB Hub|USB|USBHUB3|USB\Class_09&SubClass_00,USB\Class_09";
        private const string Composite = @"USB\VID_046D&PID_C52B\6&3A1F&0&2|USB Composite Device|USB|usbccgp|USB\COMPOSITE,USB\Class_00";
        private const string HidInterface = @"USB\VID_046D&PID_C52B&MI_00\7&1D2A&0&0000|USB Input Device|HIDClass|HidUsb|USB\Class_03&SubClass_01&Prot_01,USB\Class_03";
        private const string Keyboard = @"HID\VID_046D&PID_C52B&MI_00\8&1D2A&0&0000|HID Keyboard Device|Keyboard|kbdhid|HID_DEVICE_SYSTEM_KEYBOARD,HID_DEVICE";
        private const string GameController = @"HID\VID_045E&PID_028E\8&2C3B&0&0000|HID-compliant game controller|HIDClass|HidUsb|HID_DEVICE_SYSTEM_GAME,HID_DEVICE";

        /// <summary>
        /// Upper bound for WaitFor polling and for awaiting a WebSocket event.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

        private readonly ServiceFixture _service;
        private readonly string _token;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test logs in and holds its own
        /// token.
        /// </summary>
        public UsbBlockingTests(ServiceFixture service)
        {
            _service = service;
            _token = service.Login();
        }

        private static string Line(string device, bool connected, bool enabled)
        {
            // Appends the two flags as 1 or 0, e.g. Line(Webcam, true, false) ends in |1|0.
            return device + "|" + (connected ? 1 : 0) + "|" + (enabled ? 1 : 0);
        }

        private static void WriteStore(params string[] lines)
        {
            // The whole file is rewritten, so a device not passed here drops out of the store; the
            // trailing newline also ends the last line.
            File.WriteAllText(ServiceFixture.DeviceStorePath, string.Join("\n", lines) + "\n");
        }

        /// <summary>
        /// Returns null when no line starts with the id plus a pipe, otherwise whether the line
        /// ends in |1, the enabled flag Line writes last. The pipe keeps an id from matching a
        /// longer id that starts with it.
        /// </summary>
        private static bool? Enabled(string deviceId)
        {
            string line = File.ReadAllLines(ServiceFixture.DeviceStorePath).FirstOrDefault(l => l.StartsWith(deviceId + "|"));
            return line == null ? (bool?)null : line.EndsWith("|1");
        }

        /// <summary>
        /// Checks the condition before the deadline on every pass, polling every 100 ms, and
        /// returns false only once Patience has run out.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow + Patience;
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }

                Thread.Sleep(100);
            }

            return true;
        }

        private static int UsbStorStart()
        {
            // The unboxing cast throws if the key or the Start value is missing.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServiceFixture.UsbStorKey))
            {
                return (int)key.GetValue("Start");
            }
        }

        /// <summary>
        /// Starts from the default policy with the given devices, then blocks storage with nothing
        /// plugged in, plugs the storage device in and waits until it is blocked.
        /// </summary>
        private void PlugStorageInUnderStoragePolicy()
        {
            // Only the webcam is in the store when the policy is applied, so the storage device
            // shows up afterwards as a newly plugged device.
            WriteStore(Line(Webcam, true, true));
            Assert.Equal((int)ErrorCodes.Success, _service.Usb.Reset(_token));
            Assert.Equal((int)ErrorCodes.Success, _service.Usb.SetPolicy(_token, new UsbPolicy { Storage = true }));
            // The pause lets the policy take effect before the store changes; WaitFor then polls
            // until the storage line's enabled flag turns false.
            Thread.Sleep(500);

            WriteStore(Line(Webcam, true, true), Line(Storage, true, true));
            Assert.True(WaitFor(() => Enabled(StorageId) == false));
        }

        private static UsbBlockingData SavedData()
        {
            // Reads the UsbBlockingData element from the shared service data file, giving what was
            // saved rather than what is held in memory.
            return Serializer.DeserializeXmlElement<UsbBlockingData>(ServiceDataFile.Instance.Load("UsbBlockingData"));
        }

        [Fact]
        public void StoragePluggedInUnderStoragePolicyIsDisabledAndReportedOnTheWebSocket()
        {
            // The server is started and the client connected before the device is plugged in, so
            // the UsbBlocked event can be received.
            EventWebSocket.StartWebSocketServer();
            var received = new BlockingCollection<EventWebSocketData>();
            using (var client = new WebSocket(WcfConsts.WebSocketEndPoint + "/SbaServiceEvent"))
            {
                client.OnMessage += (sender, e) => received.Add(ServiceFixture.ReadEvent(e.Data));
                client.Connect();

                PlugStorageInUnderStoragePolicy();

                EventWebSocketData blocked;
                // The first event taken must be UsbBlocked and name the storage device, while the
                // webcam, present before the policy, stays enabled.
                Assert.True(received.TryTake(out blocked, Patience));
                Assert.Equal("UsbBlocked", blocked.Type);
                Assert.Contains("SanDisk Cruzer Blade", blocked.Payload);
                Assert.Equal(true, Enabled(@"USB\VID_046D&PID_0825&MI_00\7&1B0C&0&0000"));
            }
        }

        /// <summary>
        /// The plugin is not started here: Mono's runtime can abort at exit while a named-pipe
        /// listener has been opened in this process.
        /// </summary>
        [Fact]
        public void AStoppedPluginUnconfiguresAndBlocksAgain()
        {
            Assert.Equal((int)ErrorCodes.Success, _service.Usb.SetPolicy(_token, new UsbPolicy { Storage = true }));
            // Stop and Unconfigure run on fresh plugin objects; Unconfigure must clear the policy
            // to None, after which the storage flow still blocks as before.
            new UsbBlockServicePlugin().Stop();

            new UsbBlockServicePlugin().Unconfigure(_token);
            Assert.True(_service.Usb.GetPolicy().None);

            PlugStorageInUnderStoragePolicy();
        }

        [Fact]
        public void AllowOnceEnablesTheDeviceUntilItIsUnplugged()
        {
            PlugStorageInUnderStoragePolicy();

            // AllowUsbOnce enables the blocked device right away.
            Assert.Equal((int)ErrorCodes.Success, _service.Usb.AllowUsbOnce(_token, StorageId));
            Assert.Equal(true, Enabled(StorageId));

            // The storage line's connected flag drops to 0, and after a 1.5 second gap the device
            // returns and must be blocked again. An id that has no store line gives InvalidInput.
            WriteStore(Line(Webcam, true, true), Line(Storage, false, true));
            Thread.Sleep(1500);
            WriteStore(Line(Webcam, true, true), Line(Storage, true, true));
            Assert.True(WaitFor(() => Enabled(StorageId) == false));

            Assert.Equal((int)ErrorCodes.InvalidInput, _service.Usb.AllowUsbOnce(_token, @"USB\NOT\PLUGGED"));
        }

        [Fact]
        public void AllowAlwaysIsSavedAndKeptByARestartedBlocker()
        {
            PlugStorageInUnderStoragePolicy();

            Assert.Equal((int)ErrorCodes.Success, _service.Usb.AllowUsbAlways(_token, StorageId));
            Assert.Equal(true, Enabled(StorageId));

            // A new UsbProcessing on the same data file acts as a restarted blocker; the data it
            // loads must still hold the storage policy and the allow-always entry.
            var restarted = new UsbProcessing(ServiceDataFile.Instance, new DeviceHandler(), new ServiceStateHandler(), EventWebSocket.Instance);
            UsbBlockingData data = restarted.GetUsbBlockingData();
            Assert.True(data.Policy.Storage);
            Assert.Contains(data.AllowAlwaysWhiteList, device => device.DeviceInstanceId == StorageId);
        }

        [Fact]
        public void SetPolicyKeepsConnectedDevicesAllowedAndStopsTheStorageService()
        {
            WriteStore(Line(Storage, true, true), Line(Webcam, true, true));
            Assert.Equal((int)ErrorCodes.Success, _service.Usb.Reset(_token));
            // Polling for Start 3 confirms the reset state before the policy changes it.
            Assert.True(WaitFor(() => UsbStorStart() == 3));

            Assert.Equal((int)ErrorCodes.Success, _service.Usb.SetPolicy(_token, new UsbPolicy { Storage = true, AudioVideo = true }));

            Assert.True(_service.Usb.GetPolicy().Storage);
            // The policy must move Start to 4. The one second pause leaves time for any late
            // disable, yet the storage device, connected when the policy was set, must stay
            // enabled.
            Assert.True(WaitFor(() => UsbStorStart() == 4));
            Thread.Sleep(1000);
            Assert.Equal(true, Enabled(StorageId));
            // Two entries, one for each device connected when the policy was set.
            Assert.Equal(2, SavedData().ConnectedWhiteList.Count);
        }

        [Fact]
        public void ResetClearsBothAllowListsAndThePolicy()
        {
            PlugStorageInUnderStoragePolicy();
            Assert.Equal((int)ErrorCodes.Success, _service.Usb.AllowUsbAlways(_token, StorageId));

            // Both allow lists are non-empty before Reset. The checks then read the saved data, so
            // Reset must clear the stored copy as well, and Start must return to 3.
            Assert.Equal((int)ErrorCodes.Success, _service.Usb.Reset(_token));

            UsbBlockingData saved = SavedData();
            Assert.True(saved.Policy.None);
            Assert.Empty(saved.AllowAlwaysWhiteList);
            Assert.Empty(saved.ConnectedWhiteList);
            Assert.True(_service.Usb.GetPolicy().None);
            Assert.True(WaitFor(() => UsbStorStart() == 3));
        }

        [Fact]
        public void GetDevicesLeavesOutHubsCompositeAndNonGameHidDevices()
        {
            // Seven devices are connected, but only the game controller, webcam and storage device
            // are expected; the names are sorted so store order does not matter.
            WriteStore(Line(Hub, true, true), Line(Composite, true, true), Line(HidInterface, true, true),
                Line(Keyboard, true, true), Line(GameController, true, true), Line(Storage, true, true),
                Line(Webcam, true, true));

            string[] names = _service.Usb.GetDevices().Select(device => device.DeviceName).OrderBy(name => name).ToArray();

            Assert.Equal(new[] { "HID-compliant game controller", "Integrated Webcam", "SanDisk Cruzer Blade" }, names);
        }

        [Fact]
        public void DriverSearchIsReadAndSwitchedOffInTheRegistry()
        {
            const string driverSearching = @"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching";
            // The test creates the key itself with SearchOrderConfig 1, which must read as
            // enabled; disabling must write 2.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(driverSearching))
            {
                key.SetValue("SearchOrderConfig", 1);
            }

            try
            {
                Assert.True(_service.Usb.IsSearchForDriversUpdatesEnabled());

                Assert.Equal((int)ErrorCodes.Success, _service.Usb.DisableSearchForDriversUpdates(_token));

                Assert.False(_service.Usb.IsSearchForDriversUpdatesEnabled());
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(driverSearching))
                {
                    Assert.Equal(2, key.GetValue("SearchOrderConfig"));
                }
            }
            finally
            {
                // Passing false makes DeleteSubKeyTree not throw if the key is already gone; with
                // the key deleted, the search must report as disabled.
                Registry.LocalMachine.DeleteSubKeyTree(driverSearching, false);
            }

            Assert.False(_service.Usb.IsSearchForDriversUpdatesEnabled());
        }

        [Fact]
        public void CallsWithABadTokenChangeNothing()
        {
            // Each call with a bad token must return LoginInvalid and leave the policy, the device
            // flag and the saved allow list as they were.
            PlugStorageInUnderStoragePolicy();

            Assert.Equal((int)ErrorCodes.LoginInvalid, _service.Usb.SetPolicy("bad-token", new UsbPolicy()));
            Assert.Equal((int)ErrorCodes.LoginInvalid, _service.Usb.AllowUsbAlways("bad-token", StorageId));

            Assert.True(_service.Usb.GetPolicy().Storage);
            Assert.Equal(false, Enabled(StorageId));
            Assert.Empty(SavedData().AllowAlwaysWhiteList);
            _service.Login();
        }
    }
}
