/*
 * Runs the service as mono-service does (OnStart, then OnStop) on its real settings file, sends it
 * request lines, reads its log, and starts the clinical system's stand-in as a process of its own.
 * The ports are fixed, so the tests run one after another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IntegrateSystmOneService.Tests
{
    internal sealed class TestService : IntegrateSystmOneService
    {
        public const string SettingsFile = "/etc/mivabex/integrate/settings/SystmOneSettings.json";
        public const string LogFile = "/etc/mivabex/integrate/logs/IntegrateSystmOneService.log";
        public const string GoodSettings = "{\"port\": 7472, \"sites\": [\"main\", \"branch\"], \"debug\": true}";

        /// <summary>Writes the settings file (or removes it, given null) and starts the service.</summary>
        public static TestService Start(string settings = GoodSettings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            if (settings == null) File.Delete(SettingsFile);
            else File.WriteAllText(SettingsFile, settings);

            var service = new TestService();
            service.OnStart(new string[0]);
            return service;
        }

        public new void Stop() => OnStop();

        public static long LogMark() => File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        public static string LogSince(long mark)
        {
            var bytes = File.ReadAllBytes(LogFile);
            return Encoding.UTF8.GetString(bytes, (int)mark, bytes.Length - (int)mark);
        }

        private static readonly JsonSerializer PlainNames = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new DefaultContractResolver() });

        /// <summary>Sends a request of the given type, with this integration's settings entry.</summary>
        public static string Request(string requestType, object arguments = null, bool filterOutVirtualAppointments = false, string type = "SYSTMONE", int port = 7472)
        {
            var request = arguments == null ? new JObject() : JObject.FromObject(arguments, PlainNames);
            request["request_id"] = "req-1";
            request["request_type"] = requestType;
            request["settings"] = JArray.FromObject(new[]
            {
                new { Type = type, tsID = "ts-1", api_key = "key", device_id = "device", filterOutVirtualAppointments }
            }, PlainNames);
            return SendLine(request.ToString(Formatting.None), port);
        }

        /// <summary>Sends one line to the request port, waiting for the server to listen, and returns the reply line.</summary>
        public static string SendLine(string line, int port = 7472)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                    {
                        var bytes = Encoding.UTF8.GetBytes(line + "\n");
                        client.GetStream().Write(bytes, 0, bytes.Length);
                        return new StreamReader(client.GetStream()).ReadToEnd().TrimEnd('\n');
                    }
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    /// <summary>The clinical system's stand-in, from stubs/, started fresh with its sample data.</summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly Process _process;

        public StandIn()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClinicalSystemStandIn.exe");
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Contains("listening", _process.StandardOutput.ReadLine());
        }

        /// <summary>Stops the stand-in and returns what it printed after its first line.</summary>
        public string Output()
        {
            Dispose();
            return _process.StandardOutput.ReadToEnd();
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
        }
    }
}
