/*
 * The service's start on its settings file, its stop, its discovery answer, and the request
 * socket's error replies.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IntegrateSystmOneService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void FirstRun_WritesTemplate_LogsError_StartsNothing()
        {
            // The mark is the log's byte length now, so LogSince returns only what this test
            // caused to be written.
            var mark = TestService.LogMark();
            // Passing null deletes the settings file before OnStart runs.
            Assert.Throws<InvalidOperationException>(() => TestService.Start(settings: null));

            var template = JObject.Parse(File.ReadAllText(TestService.SettingsFile));
            Assert.Equal(7472, (int)template["port"]);
            Assert.Equal(new[] { "default" }, template["sites"].ToObject<string[]>());
            Assert.False((bool)template["debug"]);
            var log = TestService.LogSince(mark);
            Assert.Contains("ERROR", log);
            Assert.Contains("Settings file missing", log);
            // A missing "Starting" line shows that the failed start started nothing.
            Assert.DoesNotContain("Starting", log);
        }

        /// <summary>
        /// Covers a zero port, an empty site list and truncated JSON, each refused with the same
        /// message.
        /// </summary>
        [Theory]
        [InlineData("{\"port\": 0, \"sites\": [\"main\"]}")]
        [InlineData("{\"port\": 7472, \"sites\": []}")]
        [InlineData("{\"port\": 7472, \"sites\": [\"main\"")]
        public void BadSettings_AreRefused_AndNothingStarts(string settings)
        {
            var mark = TestService.LogMark();
            Assert.Throws<InvalidOperationException>(() => TestService.Start(settings));

            var log = TestService.LogSince(mark);
            Assert.Contains("is missing required settings", log);
            Assert.DoesNotContain("Starting", log);
        }

        [Fact]
        public void Start_ServesOnTheSettingsPort_WithTheSettingsDebugFlag()
        {
            var mark = TestService.LogMark();
            // A port other than the default shows the port is taken from the file; "[]" comes back
            // because no clinical system is running.
            var service = TestService.Start("{\"port\": 7473, \"sites\": [\"main\"], \"debug\": false}");
            Assert.Equal("[]", TestService.Request("GetDoctors", port: 7473));
            service.Stop();
            Assert.DoesNotContain("DEBUG", TestService.LogSince(mark));

            mark = TestService.LogMark();
            // The default settings set debug to true, so DEBUG lines must now appear.
            service = TestService.Start();
            TestService.Request("GetDoctors");
            service.Stop();
            Assert.Contains("DEBUG", TestService.LogSince(mark));
        }

        [Fact]
        public async Task Stop_EndsBothThreads_ReleasesThePorts_AndLogsLast()
        {
            var service = TestService.Start();
            // SendLine retries until the request port listens, so the socket server is running
            // before it is stopped.
            TestService.SendLine("{}");
            var mark = TestService.LogMark();

            var stop = Task.Run(() => service.Stop());
            // If Stop hangs, the ten-second delay finishes first and Assert.Same fails instead of
            // blocking the test run.
            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(10))));

            var lines = TestService.LogSince(mark).TrimEnd().Split('\n');
            // The manual-stop line must be the very last one, written after both threads report
            // that they stopped.
            Assert.Contains("Service manually stopped", lines[lines.Length - 1]);
            Assert.Contains("Socket server stopped", string.Join("\n", lines));
            Assert.Contains("UDP announcer stopped", string.Join("\n", lines));
            // Nothing listens on 7472 once Stop returns, so the connection is refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 7472));
        }

        [Fact]
        public void Discovery_AnswersTheSender_WithNamePortAndSites()
        {
            var service = TestService.Start();
            try
            {
                // Port 0 lets the system pick a free port, and the answer is checked as arriving
                // at this sender.
                using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    // Twenty tries of 500 ms cover the time before the announcer listens and any
                    // lost datagram; if all fail, answer stays null and GetString throws, failing
                    // the test.
                    udp.Client.ReceiveTimeout = 500;
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] answer = null;
                    for (var attempt = 0; answer == null && attempt < 20; attempt++)
                    {
                        udp.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, 31337));
                        try { answer = udp.Receive(ref from); }
                        catch (SocketException) { }
                    }

                    var announcement = JObject.Parse(Encoding.UTF8.GetString(answer));
                    Assert.Equal("SYSTMONE", (string)announcement["integration_name"]);
                    Assert.Equal(7472, (int)announcement["port"]);
                    // The sites come back in the settings file's order, each as an object with a
                    // site_id.
                    Assert.Equal("[{\"site_id\":\"main\"},{\"site_id\":\"branch\"}]", announcement["sites"].ToString(Newtonsoft.Json.Formatting.None));
                }
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void RequestErrors_ReplyStatusFalse_LogAnError_AndTheServiceGoesOn()
        {
            var service = TestService.Start();
            try
            {
                var mark = TestService.LogMark();
                // A settings entry whose Type is not SYSTMONE is refused even for a known request
                // type.
                Assert.Equal("{\"status\":false}", TestService.Request("GetDoctors", type: "OTHER"));
                Assert.Equal("{\"status\":false}", TestService.Request("GetEverything"));
                Assert.Equal("{\"status\":false}", TestService.SendLine("this is not json"));
                var log = TestService.LogSince(mark);
                Assert.Contains("has no settings of type SYSTMONE", log);
                Assert.Contains("Unknown request type GetEverything", log);
                Assert.Contains("JsonReaderException", log);

                // The clinical system is not running: the handler's own empty answer, and the failure logged.
                mark = TestService.LogMark();
                // With no clinical system running, the handler still replies with an empty list
                // and logs the failed connection.
                Assert.Equal("[]", TestService.Request("GetDoctors"));
                Assert.Contains("Connection refused", TestService.LogSince(mark));
            }
            finally
            {
                service.Stop();
            }
        }
    }
}
