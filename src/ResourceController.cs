/*
 * The clinical system answers one request at a time, so work for the same host and port is run
 * one piece after another, while work for other hosts goes on beside it.
 */
using System;
using System.Collections.Concurrent;

namespace IntegrateSystmOneService
{
    public class ResourceController
    {
        private readonly ConcurrentDictionary<string, object> _locks = new ConcurrentDictionary<string, object>();

        public T RunExclusively<T>(string hostName, int port, Func<T> work)
        {
            lock (_locks.GetOrAdd($"{hostName}:{port}", _ => new object()))
            {
                return work();
            }
        }
    }
}
