/*
 * Runs the built service executable under Mono as a child process and checks it end to end from
 * the outside. Output lines go into a blocking collection. WaitForLine reads them into seen, so
 * the later Contains checks inspect what was read up to the awaited line. While the service runs,
 * the test exchanges a message over the event WebSocket and sends a CORS preflight to the locale
 * endpoint. It then writes a blank line to standard input to stop the service, and a finally block
 * kills a still-running process and deletes the service data file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using SbaCommon;
using SbaCommon.Localization;
using SbaServiceCore.WebSocket;
using WebSocketSharp;
using Xunit;

namespace SbaTests
{
    /// <summary>
    /// Every test class tagged with this name joins one xUnit collection, so the tests in it run
    /// one after another rather than in parallel.
    /// </summary>
    [CollectionDefinition(Name)]
    public class ProcessCollection
    {
        public const string Name = "1 Processes";
    }

    [Collection(ProcessCollection.Name)]
    public class ServiceProcessTests
    {
        [Fact]
        public void TheBuiltServiceStartsItsHostsWebSocketAndPluginsThenStopsOnInput()
        {
            var lines = new BlockingCollection<string>();
            // seen collects the lines WaitForLine has taken, and its joined text is the failure
            // message of each wait.
            var seen = new List<string>();
            string executable = Path.Combine(Repository.Output("SbaServiceCore"), "SbaServiceCore.exe");
            // The -lang de-DE argument is what the culture assertion below looks for, so the two
            // must change together.
            Process service = Repository.StartMono(executable, "-lang de-DE", lines);
            try
            {
                // Startup may take up to 60 seconds; the Contains checks that follow only see
                // lines already gathered into seen by this wait.
                Assert.True(Repository.WaitForLine(lines, LocalizedUtils.GetMessage(LocalizedMessagesId.SbaService_Started),
                    seen, TimeSpan.FromSeconds(60)), string.Join("\n", seen));
                Assert.Contains(seen, line => line.Contains("Setting UI Culture to de-DE"));
                Assert.Contains(seen, line => line.Contains("Opened SBA service component: " + LocaleWebSetterConsts.WcfEndPoint));
                Assert.Contains(seen, line => line.Contains("Loaded SBA Service plug-in: UsbBlocker"));
                Assert.Contains(seen, line => line.Contains("Opening Usbblocker component"));

                var received = new BlockingCollection<string>();
                // The client connects to the event endpoint and sends plain text; the reply,
                // parsed by ServiceFixture.ReadEvent, must be an Echo event carrying the same
                // text.
                using (var client = new WebSocket(WcfConsts.WebSocketEndPoint + "/SbaServiceEvent"))
                {
                    client.OnMessage += (sender, e) => received.Add(e.Data);
                    client.Connect();
                    client.Send("hello service");
                    string message;
                    // The 10 second limit keeps a missing reply from hanging the test, because a
                    // false TryTake fails the assertion.
                    Assert.True(received.TryTake(out message, TimeSpan.FromSeconds(10)));
                    EventWebSocketData echo = ServiceFixture.ReadEvent(message);
                    Assert.Equal("Echo", echo.Type);
                    Assert.Equal("hello service", echo.Payload);
                }

                var preflight = (HttpWebRequest)WebRequest.Create(LocaleWebSetterConsts.WcfEndPoint + "/SetServiceLocale");
                preflight.Method = "OPTIONS";
                // GetResponse throws on an error status, so a missing OPTIONS handler fails here
                // before the header checks run.
                using (var response = (HttpWebResponse)preflight.GetResponse())
                {
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    Assert.Equal("*", response.Headers["Access-Control-Allow-Origin"]);
                    Assert.Contains("POST", response.Headers["Access-Control-Allow-Methods"]);
                    Assert.Contains("Content-Type", response.Headers["Access-Control-Allow-Headers"]);
                }

                // A blank line on standard input is the stop request; the stopped message must
                // appear within 30 seconds and the process must exit within 30000 ms.
                service.StandardInput.WriteLine();
                Assert.True(Repository.WaitForLine(lines, LocalizedUtils.GetMessage(LocalizedMessagesId.SbaService_Stopped),
                    seen, TimeSpan.FromSeconds(30)), string.Join("\n", seen));
                Assert.Contains(seen, line => line.Contains("Stopping UsbBlocker."));
                Assert.True(service.WaitForExit(30000));
            }
            finally
            {
                // Kill is guarded so a process that already exited on its own is not killed again.
                if (!service.HasExited)
                {
                    service.Kill();
                }

                // Removing the data file keeps state saved during this run out of later tests.
                if (File.Exists(ServiceFixture.DataFilePath))
                {
                    File.Delete(ServiceFixture.DataFilePath);
                }
            }
        }
    }
}
