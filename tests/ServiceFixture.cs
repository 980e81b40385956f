using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using SbaCommon;
using SbaCommon.Localization;
using SbaServiceCore.AdminSettings;
using Microsoft.Win32;
using SbaServiceCore.WebSocket;
using UsbBlocker;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("SbaTests.CollectionOrderer", "SbaTests")]

namespace SbaTests
{
    /// <summary>
    /// Runs the collections by name, so the tests that start the service's own process run
    /// before the in-process service singletons take its ports.
    /// </summary>
    public class CollectionOrderer : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(collection => collection.DisplayName, StringComparer.Ordinal);
        }
    }

    [CollectionDefinition(Name)]
    public class InProcessServiceCollection : ICollectionFixture<ServiceFixture>
    {
        public const string Name = "2 In-process service";
    }

    /// <summary>
    /// The service's singletons as the service builds them, over an empty data file, with the
    /// admin password set up once, an empty device store for the USB stand-ins and the USBSTOR
    /// service key. All of it is removed and the websocket stopped at the end.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string UsbStorKey = @"SYSTEM\CurrentControlSet\Services\USBSTOR";

        public static readonly string DeviceStorePath = Path.Combine(Path.GetTempPath(), "sba-devices-" + Guid.NewGuid().ToString("N") + ".txt");

        public static readonly string DataFilePath = Path.Combine(Consts.SbaProgramDataFolder,
            LocalizedUtils.GetMessage(NonLocalizedMessagesId.ServiceDataFileName));

        public static readonly string PasswordHash = Hash("Correct horse 1!");

        public readonly IAdminUserSettings Admin;
        public readonly AdminCallResponse SetUpResponse;

        public ServiceFixture()
        {
            if (File.Exists(DataFilePath))
            {
                File.Delete(DataFilePath);
            }
            File.WriteAllText(DeviceStorePath, string.Empty);
            Environment.SetEnvironmentVariable("STUB_USB_DEVICES", DeviceStorePath);
            using (RegistryKey usbStor = Registry.LocalMachine.CreateSubKey(UsbStorKey))
            {
                usbStor.SetValue("Start", 3);
            }

            Admin = (IAdminUserSettings)AdminUserSettings.CreateServiceHost(false).SingletonInstance;
            SetUpResponse = Admin.SetAdminPassword(PasswordHash, Answers("blue", "paris", "rex"));
        }

        /// <summary>
        /// The instance the USB host factory serves now; a stopped plugin releases it.
        /// </summary>
        public IUsbBlocking Usb
        {
            get { return (IUsbBlocking)UsbBlocking.CreateServiceHost(false).SingletonInstance; }
        }

        public static string Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        public static SecurityQuestionAnswer[] Answers(string first, string second, string third)
        {
            return new[]
            {
                new SecurityQuestionAnswer(1, first == null ? string.Empty : Hash(first)),
                new SecurityQuestionAnswer(5, second == null ? string.Empty : Hash(second)),
                new SecurityQuestionAnswer(9, third == null ? string.Empty : Hash(third))
            };
        }

        /// <summary>
        /// Logs in with the password, which also clears the count of wrong attempts.
        /// </summary>
        public string Login()
        {
            AdminCallResponse response = Admin.Login(PasswordHash);
            Assert.Equal((int)Consts.ErrorCodes.Success, response.StatusCode);
            return response.LoginToken;
        }

        public static EventWebSocketData ReadEvent(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (EventWebSocketData)new DataContractJsonSerializer(typeof(EventWebSocketData)).ReadObject(stream);
            }
        }

        public void Dispose()
        {
            EventWebSocket.StopWebSocketServer();
            Registry.LocalMachine.DeleteSubKeyTree(UsbStorKey, false);
            File.Delete(DeviceStorePath);
            if (File.Exists(DataFilePath))
            {
                File.Delete(DataFilePath);
            }
        }
    }
}
