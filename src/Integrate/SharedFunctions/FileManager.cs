/*
 * File checks made on the service's behalf, with what they found written to the debug log.
 */
using System.IO;

namespace Integrate.SharedFunctions
{
    public class FileManager
    {
        private readonly Log _log;

        public FileManager(Log log)
        {
            _log = log;
        }

        public bool DoesFileExist(string path)
        {
            var exists = File.Exists(path);
            _log.DebugLogMessage("FileManager : DoesFileExist", $"{path} exists: {exists}");
            return exists;
        }
    }
}
