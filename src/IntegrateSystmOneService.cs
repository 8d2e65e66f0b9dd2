/*
 * Runs as a Windows service that reads a JSON settings file on start, validates it, and copies the
 * sites, port and debug flag into one shared settings object. That object then goes to a UDP
 * announcer and a socket server, and each runs on its own thread so that OnStart can return. If
 * the settings file is missing or incomplete, OnStart writes a template or logs an error, calls
 * OnStop before any thread exists and throws, so the start is reported as failed. Stop and
 * shutdown both go through Terminate, which signals the threads, stops the server and waits for
 * both threads before logging.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.ServiceManagement;
using Newtonsoft.Json;
using System.ServiceProcess;
using System.Net;
using System.Linq;
using Newtonsoft.Json.Serialization;

namespace IntegrateSystmOneService
{
    public partial class IntegrateSystmOneService : ServiceBase
    {
        /// <summary>
        /// This one instance is passed by reference to both the announcer and the socket server, so
        /// the values set in OnStart are the ones they see.
        /// </summary>
        private readonly SystmOneGlobalSettings _globalSettings = new SystmOneGlobalSettings();
        private Log _log;
        /// <summary>
        /// Stays null if OnStart ends early, which is why Terminate uses null-conditional calls.
        /// </summary>
        private Thread _udpAnnouncerThread;
        private Thread _socketServerThread;
        private SystmOneSocketserver _systmOneSocketServer;

        public IntegrateSystmOneService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            #region First run
            MivabexServices service = MivabexServices.SystmOne;
            // Initialised before any thread starts because Terminate signals running threads
            // through this same singleton.
            IntegrateServiceMonitor.Instance.Initialize();
            ConfigureJsonSerialization();
            _log = new Log(service, FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
            _log.LogMessage("OnStart", "Service starting");
            _log.DebugLogMessage("OnStart",$"TLS version: {ServicePointManager.SecurityProtocol}");
            _log.LogMessage("OnStart", @"Reading Settings section");

            string settingsFile = @"C:\Mivabex\Integrate\Settings\IntegrateSystmOneServiceSettings.json";
            // On Mono/Unix the OS string contains "Unix", so a Linux-style path is used in place
            // of the Windows one.
            if (Environment.OSVersion.ToString().Contains("Unix")) settingsFile = "/etc/mivabex/integrate/settings/SystmOneSettings.json";

            FileManager fileManager = new FileManager(_log);
            var settingsWorker = new SharedSettingsWorker(_log);

            if (!fileManager.DoesFileExist(settingsFile))
            {
                // Writes a template with the default port and one "default" site, then stops, so
                // the administrator has to edit it before the service can run.
                settingsWorker.GeneratePmsServiceSettings(settingsFile, MivabexServices.SystmOne, Constants.PortNumber, false, new[] { "default" }, false);
                _log.LogError("IntegrateSystmOneService : OnStart", $"Settings file missing. A blank template has been created at {settingsFile}");
                // OnStop runs here with the server and threads still null; Terminate tolerates
                // that and only logs.
                OnStop();
                throw new InvalidOperationException($"Settings file missing at {settingsFile}");
            }

            var settings = settingsWorker.GetPmsServiceSettings(settingsFile);

            // For example, a file with port 0 or an empty Sites array is rejected, and nothing is
            // started.
            if (settings == null || settings.Port < 1 ||
                settings.Sites.Length == 0)
            {
                _log.LogError("IntegrateSystmOneService : OnStart", $"Settings file at {settingsFile} is missing required settings please update");
                OnStop();
                throw new InvalidOperationException($"Settings file at {settingsFile} is missing required settings");
            }

            _globalSettings.SetSites(Integrate.SharedSchemas.Site.StringListToSiteList(settings.Sites.ToList()));
            _globalSettings.SetPort(settings.Port);
            _globalSettings.SetDebug(settings.Debug);

            // Messages logged before this line use the logger's initial debug setting.
            _log.SetDebug(_globalSettings.GetDebug());
            #endregion

            #region Udp Server
            _log.LogMessage("OnStart", "Starting UDP announcer");
            SharedUdpAnnouncer udpAnnouncer = new SharedUdpAnnouncer(31337,_globalSettings.IntegrationName,_log, _globalSettings);
            _udpAnnouncerThread = new Thread(udpAnnouncer.Start);
            _udpAnnouncerThread.Start();
            #endregion

            #region Socket Server
            _log.LogMessage("OnStart", "Starting SOCKET server");
            _systmOneSocketServer = new SystmOneSocketserver(_log,_globalSettings, new ResourceController());

            // Start runs on this thread rather than in OnStart, because OnStart has to return
            // promptly to the service control manager.
            _socketServerThread = new Thread(_systmOneSocketServer.Start);
            _socketServerThread.Start();
            #endregion
        }
        
        private void ConfigureJsonSerialization()
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver()
                {
                    NamingStrategy = new SnakeCaseNamingStrategy()
                }
            };
            
            // The lambda returns the same settings object each time, so every JsonConvert call
            // without its own settings uses snake_case names for properties that have no explicit
            // JsonProperty name.
            JsonConvert.DefaultSettings = () => settings; 
        }

        protected override void OnStop()
        {
           
            Terminate("Service manually stopped");

        }

        protected override void OnShutdown()
        {
            Terminate("Service stopping per computer shutdown");
        }

        private void Terminate(string message = "Service exiting.")
        {
            // Signals first, because Join below blocks until each thread's Start method returns.
            IntegrateServiceMonitor.Instance.NotifyAllThreads();
            // Stopped before the joins so the server's Start loop can end and its thread can
            // finish.
            _systmOneSocketServer?.Stop();
            _udpAnnouncerThread?.Join();
            _socketServerThread?.Join();
            // Logged last, after both threads have been joined.
            _log.LogMessage("IntegrateSystmOneService : Terminate", message);
        }

    }
}
