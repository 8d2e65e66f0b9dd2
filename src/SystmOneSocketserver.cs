/*
 * Serves the local client on the settings' TCP port: each connection sends one JSON request line
 * (a Schemas.RunningSettings) and gets one reply line, then closes. Each connection runs on its own
 * thread; the ResourceController keeps requests for the same clinical system one after another.
 * The request's settings entry whose Type is this integration's name gives the connector, the XML
 * formatter and the handler, and request_type names the handler method to call.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Integrate.SharedFunctions;
using Integrate.SharedFunctions.ClassExtensions;
using Newtonsoft.Json;

namespace IntegrateSystmOneService
{
    public class SystmOneSocketserver
    {
        private readonly Log _log;
        private readonly SystmOneGlobalSettings _globalSettings;
        private readonly ResourceController _resourceController;
        private readonly TcpListener _listener;

        public SystmOneSocketserver(Log log, SystmOneGlobalSettings globalSettings, ResourceController resourceController)
        {
            _log = log;
            _globalSettings = globalSettings;
            _resourceController = resourceController;
            // The port is read once, here, so SetPort must come before construction; changing it
            // later does not move the listener.
            _listener = new TcpListener(IPAddress.Any, globalSettings.GetPort());
        }

        public void Start()
        {
            try
            {
                _listener.Start();
                _log.LogMessage("SystmOneSocketserver : Start", $"Listening for requests on TCP port {_globalSettings.GetPort()}");
                // The stop signal is checked only between accepts. A blocked AcceptSocket returns
                // only when Stop() ends it with an exception, which the catch below receives.
                while (!IntegrateServiceMonitor.Instance.StopRequested)
                {
                    var socket = _listener.AcceptSocket();
                    // Each connection gets its own thread, with no pool or limit. Background
                    // threads do not keep the process alive once the service ends.
                    new Thread(() => Serve(socket)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex)
            {
                // Once the stop signal is raised, the exception from Stop() is expected, so only
                // failures while running are logged.
                if (!IntegrateServiceMonitor.Instance.StopRequested)
                {
                    _log.LogError("SystmOneSocketserver : Start", $"Socket server failed: {ex}");
                }
            }
            finally
            {
                // This runs on every exit, even when Stop() has already stopped the listener.
                _listener.Stop();
            }

            _log.LogMessage("SystmOneSocketserver : Start", "Socket server stopped");
        }

        /// <summary>
        /// Ends a blocked accept, so that Start's loop can see the stop signal.
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
        }

        private void Serve(Socket socket)
        {
            using (socket)
            {
                try
                {
                    string reply;
                    // The inner catch turns any read, parse or handling failure into a false
                    // status, so the client still gets a reply. The outer catch covers a reply
                    // that cannot be sent, such as when the client has gone.
                    try
                    {
                        // Only the text up to the first line break is used; anything after it on
                        // the connection is dropped.
                        reply = HandleRequest(socket.ReadMessage(true));
                    }
                    catch (Exception ex)
                    {
                        _log.LogError("SystmOneSocketserver : Serve", $"Request failed: {ex}");
                        reply = Status(false);
                    }

                    // The trailing line break ends the reply line, matching the way requests are
                    // read.
                    socket.SendMessage(reply + "\n");
                }
                catch (Exception ex)
                {
                    _log.LogError("SystmOneSocketserver : Serve", $"Unable to answer the client: {ex.Message}");
                }
            }
        }

        private string HandleRequest(string line)
        {
            // An empty line deserializes to null, and the null-conditional chain then gives the
            // missing-settings reply. Malformed JSON throws to Serve instead.
            var request = JsonConvert.DeserializeObject<Schemas.RunningSettings>(line);
            // The comparison is exact and case-sensitive. When several entries match, the first
            // one is used.
            var integration = request?.Settings?.FirstOrDefault(s => s.Type == _globalSettings.IntegrationName);
            if (integration == null)
            {
                _log.LogError("SystmOneSocketserver : HandleRequest", $"Request has no settings of type {_globalSettings.IntegrationName}");
                return Status(false);
            }

            _log.LogMessage("SystmOneSocketserver : HandleRequest", request.RequestId, integration.TsId, $"Request {request.RequestType} received");
            var connector = new SystmOneSocketConnector(integration.HostName, integration.Port, _log);
            // A new connector, formatter and handler are built for each request; only the log and
            // the resource controller are shared between requests.
            var formatter = new SystmOneRequestXmlFormatter(integration.ApiKey, integration.DeviceId, integration.DeviceVersion, request.RequestId);
            var handler = new SystmOneRequestHandler(connector, _log, request.RequestId, integration, formatter);

            // Only Dispatch runs under the host:port lock; parsing and logging happen before it,
            // outside the lock. For example, two requests for hostA on port 40700 run in turn,
            // while one for hostB runs beside them.
            return _resourceController.RunExclusively(integration.HostName, integration.Port, () => Dispatch(handler, request));
        }

        private string Dispatch(SystmOneRequestHandler handler, Schemas.RunningSettings request)
        {
            // The labels come from nameof, so request_type must equal the handler method's name
            // exactly, for example "GetDoctors". Renaming a method changes the string the server
            // accepts.
            switch (request.RequestType)
            {
                case nameof(SystmOneRequestHandler.GetDoctors):
                    return handler.GetDoctors();
                case nameof(SystmOneRequestHandler.GetDoctorsFromIdList):
                    return handler.GetDoctorsFromIdList(request.Ids);
                case nameof(SystmOneRequestHandler.GetPatients):
                    return handler.GetPatients();
                case nameof(SystmOneRequestHandler.GetPatientsFromIdList):
                    return handler.GetPatientsFromIdList(request.Ids);
                case nameof(SystmOneRequestHandler.GetLocations):
                    return handler.GetLocations();
                case nameof(SystmOneRequestHandler.GetLocationsFromIdList):
                    return handler.GetLocationsFromIdList(request.Ids);
                case nameof(SystmOneRequestHandler.GetAppointmentTypes):
                    return handler.GetAppointmentTypes();
                case nameof(SystmOneRequestHandler.GetAllAppointments):
                    return handler.GetAllAppointments();
                case nameof(SystmOneRequestHandler.GetCancelledAppointments):
                    return handler.GetCancelledAppointments();
                case nameof(SystmOneRequestHandler.ArrivePatient):
                    // ArrivePatient is the one request whose reply carries an outcome code beside
                    // its status.
                    handler.ArrivePatient(request.AppointmentId, request.PatientId, request.ArrivedStatus, out var status, out var outcomeCode);
                    return JsonConvert.SerializeObject(new { Status = status, OutcomeCode = outcomeCode });
                case nameof(SystmOneRequestHandler.CancelAppointment):
                    return Status(handler.CancelAppointment(request.AppointmentId));
                case nameof(SystmOneRequestHandler.UpdatePatientDemographics):
                    return Status(handler.UpdatePatientDemographics(request.PatientId, request.Demographics));
                case nameof(SystmOneRequestHandler.UpdatePatientHealthRecords):
                    return Status(handler.UpdatePatientHealthRecords(request.PatientId, request.HealthUpdate));
                default:
                    // An unknown request type is logged and answered with a false status; no
                    // exception is thrown.
                    _log.LogError("SystmOneSocketserver : Dispatch", $"Unknown request type {request.RequestType} in request {request.RequestId}");
                    return Status(false);
            }
        }

        /// <summary>
        /// The reply holds a single Status field, whose name follows JsonConvert's default
        /// settings.
        /// </summary>
        private static string Status(bool status) => JsonConvert.SerializeObject(new { Status = status });
    }
}
