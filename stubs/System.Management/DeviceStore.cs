// Stand-in for WMI (System.Management): part of the device store that both stand-ins read.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    /// <summary>
    /// The devices of the store file named by STUB_USB_DEVICES, one device a line:
    /// instance id|description|setup class|service|compatible ids|connected 1/0|enabled 1/0.
    /// </summary>
    internal static class DeviceStore
    {
        internal sealed class Device
        {
            public string Id;
            public bool Connected;
            public bool Enabled;
        }

        public static string Path
        {
            get { return Environment.GetEnvironmentVariable("STUB_USB_DEVICES"); }
        }

        /// <summary>
        /// The store's text, or an empty string when there is none.
        /// </summary>
        public static string ReadText()
        {
            try
            {
                return string.IsNullOrEmpty(Path) || !File.Exists(Path) ? string.Empty : File.ReadAllText(Path);
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }

        public static List<Device> Read()
        {
            var devices = new List<Device>();
            foreach (string line in ReadText().Split('\n'))
            {
                string trimmed = line.Trim();
                string[] fields = trimmed.Split('|');
                if (trimmed.StartsWith("#") || fields.Length < 7)
                {
                    continue;
                }

                devices.Add(new Device
                {
                    Id = fields[0],
                    Connected = fields[5].Trim() != "0",
                    Enabled = fields[6].Trim() != "0"
                });
            }

            return devices;
        }
    }
}
