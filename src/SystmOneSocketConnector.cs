/*
 * Talks to the clinical system's client integration API: one request per connection, the request
 * XML written and the sending side shut down, then the whole answer read until the host closes.
 * A failure to connect is thrown to the handler, which logs it.
 */
using System.Net.Sockets;
using Integrate.SharedFunctions;
using Integrate.SharedFunctions.ClassExtensions;

namespace IntegrateSystmOneService
{
    public class SystmOneSocketConnector
    {
        private readonly string _hostName;
        private readonly int _port;
        private readonly Log _log;

        public SystmOneSocketConnector(string hostName, int port, Log log)
        {
            _hostName = hostName;
            _port = port;
            _log = log;
        }

        public void SystmOneSendReceive(string request, out string result)
        {
            _log.DebugLogMessage("SystmOneSocketConnector : SystmOneSendReceive", $"Sending to {_hostName}:{_port}: {request}");
            using (var client = new TcpClient(_hostName, _port))
            {
                client.Client.SendMessage(request);
                client.Client.Shutdown(SocketShutdown.Send);
                result = client.Client.ReadMessage(false);
            }
            _log.DebugLogMessage("SystmOneSocketConnector : SystmOneSendReceive", $"Received: {result}");
        }
    }
}
