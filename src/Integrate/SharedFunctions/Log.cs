/*
 * Writes each line, with its time and level, to the service's log file. The logs folder sits beside
 * the settings folder, in the Windows or the Unix form that OnStart also chooses. Debug lines are
 * written only once SetDebug(true) has been called.
 */
using System;
using System.IO;
using Integrate.SharedSchemas;

namespace Integrate.SharedFunctions
{
    public class Log
    {
        /// <summary>
        /// Only one writer at a time can append through this instance, so lines from the service's
        /// threads do not mix within the file; another Log instance writing the same file would not
        /// share this lock.
        /// </summary>
        private readonly object _writeLock = new object();
        private readonly string _version;
        private readonly string _filePath;
        private bool _debug;

        public Log(MivabexServices service, string version)
        {
            _version = version;
            var folder = @"C:\Mivabex\Integrate\Logs";
            // The Unix folder is used only when the OS description contains "Unix"; otherwise the
            // Windows folder set above is kept.
            if (Environment.OSVersion.ToString().Contains("Unix")) folder = "/etc/mivabex/integrate/logs";
            // CreateDirectory does nothing when the folder already exists; a folder that cannot be
            // created makes the constructor throw.
            Directory.CreateDirectory(folder);
            // The service name goes into the file name: MivabexServices.SystmOne gives
            // IntegrateSystmOneService.log.
            _filePath = Path.Combine(folder, $"Integrate{service}Service.log");
        }

        public void SetDebug(bool debug)
        {
            _debug = debug;
        }

        public void LogMessage(string where, string message) => Write("INFO", where, message);

        public void LogMessage(string where, string requestId, string integrationId, string message) =>
            Write("INFO", where, WithIds(requestId, integrationId, message));

        public void DebugLogMessage(string where, string message)
        {
            if (_debug) Write("DEBUG", where, message);
        }

        /// <summary>
        /// This goes through the two-argument DebugLogMessage, so the debug check is made there and
        /// is never skipped.
        /// </summary>
        public void DebugLogMessage(string where, string requestId, string integrationId, string message) =>
            DebugLogMessage(where, WithIds(requestId, integrationId, message));

        public void LogError(string where, string message) => Write("ERROR", where, message);

        public void LogError(string where, string requestId, string integrationId, string message) =>
            Write("ERROR", where, WithIds(requestId, integrationId, message));

        /// <summary>
        /// With request "r1", integration "t2" and message "done", the text is "[request r1,
        /// integration t2] done".
        /// </summary>
        private static string WithIds(string requestId, string integrationId, string message) =>
            $"[request {requestId}, integration {integrationId}] {message}";

        private void Write(string level, string where, string message)
        {
            // A line reads, for example, "2024-01-05 09:30:12.345 INFO v1.2 Where: text", followed
            // by the platform's line break.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} v{_version} {where}: {message}{Environment.NewLine}";
            lock (_writeLock)
            {
                // AppendAllText opens, appends and closes the file on every line and creates it
                // when it is missing; an I/O failure is thrown to the caller.
                File.AppendAllText(_filePath, line);
            }
        }
    }
}
