/*
 * Lets clients on the network find the service: every datagram received on the announcer's UDP
 * port is answered, to its sender, with one JSON datagram naming the integration, its TCP port and
 * its sites. Nothing is sent unasked. The receive timeout lets the loop see the stop signal soon
 * after NotifyAllThreads.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Integrate.SharedSchemas;
using Newtonsoft.Json;

namespace Integrate.SharedFunctions
{
    public class SharedUdpAnnouncer
    {
        private readonly int _port;
        private readonly string _integrationName;
        private readonly Log _log;
        private readonly SharedGlobalSettings _globalSettings;

        public SharedUdpAnnouncer(int port, string integrationName, Log log, SharedGlobalSettings globalSettings)
        {
            _port = port;
            _integrationName = integrationName;
            _log = log;
            _globalSettings = globalSettings;
        }

        public void Start()
        {
            try
            {
                using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, _port)))
                {
                    udp.Client.ReceiveTimeout = 500;
                    _log.LogMessage("SharedUdpAnnouncer : Start", $"Listening for discovery on UDP port {_port}");
                    while (!IntegrateServiceMonitor.Instance.StopRequested)
                    {
                        var sender = new IPEndPoint(IPAddress.Any, 0);
                        try
                        {
                            udp.Receive(ref sender);
                        }
                        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                        {
                            continue;
                        }

                        var announcement = JsonConvert.SerializeObject(new
                        {
                            IntegrationName = _integrationName,
                            Port = _globalSettings.GetPort(),
                            Sites = _globalSettings.GetSites()
                        });
                        var bytes = Encoding.UTF8.GetBytes(announcement);
                        udp.Send(bytes, bytes.Length, sender);
                        _log.DebugLogMessage("SharedUdpAnnouncer : Start", $"Answered {sender} with {announcement}");
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError("SharedUdpAnnouncer : Start", $"UDP announcer failed: {ex}");
            }

            _log.LogMessage("SharedUdpAnnouncer : Start", "UDP announcer stopped");
        }
    }
}
