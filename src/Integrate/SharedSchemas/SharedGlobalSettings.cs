/*
 * The running values that a service copies from its settings file on start. One instance is shared
 * by the service's threads, which read it while the service runs.
 */
using System.Collections.Generic;

namespace Integrate.SharedSchemas
{
    public class SharedGlobalSettings
    {
        private List<Site> _sites = new List<Site>();
        private int _port;
        private bool _debug;

        public void SetSites(List<Site> sites) => _sites = sites;
        public List<Site> GetSites() => _sites;
        public void SetPort(int port) => _port = port;
        public int GetPort() => _port;
        public void SetDebug(bool debug) => _debug = debug;
        public bool GetDebug() => _debug;
    }
}
