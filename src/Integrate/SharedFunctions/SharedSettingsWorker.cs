/*
 * Writes and reads a service's JSON settings file. Names follow JsonConvert's default settings,
 * which the service sets to snake_case before either call.
 */
using System;
using System.IO;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.ServiceManagement;
using Newtonsoft.Json;

namespace Integrate.SharedFunctions
{
    public class SharedSettingsWorker
    {
        private readonly Log _log;

        public SharedSettingsWorker(Log log)
        {
            _log = log;
        }

        /// <summary>
        /// Writes a settings file with the values given, creating its folder; an existing file is
        /// replaced only when overwrite is set.
        /// </summary>
        public void GeneratePmsServiceSettings(string path, MivabexServices service, int port, bool debug, string[] sites, bool overwrite)
        {
            if (File.Exists(path) && !overwrite) return;

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var settings = new PmsServiceSettings { Service = service.ToString(), Port = port, Debug = debug, Sites = sites };
            File.WriteAllText(path, JsonConvert.SerializeObject(settings, Formatting.Indented));
            _log.LogMessage("SharedSettingsWorker : GeneratePmsServiceSettings", $"Settings written to {path}");
        }

        /// <summary>
        /// Returns the settings in the file, or null when it cannot be read or parsed.
        /// </summary>
        public PmsServiceSettings GetPmsServiceSettings(string path)
        {
            try
            {
                return JsonConvert.DeserializeObject<PmsServiceSettings>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                _log.LogError("SharedSettingsWorker : GetPmsServiceSettings", $"Unable to read settings from {path}: {ex.Message}");
                return null;
            }
        }
    }
}
