/*
 * One signal shared by every thread of the service: Initialize clears it when the service starts,
 * NotifyAllThreads raises it when the service ends, and each thread's loop ends once it is raised.
 */
using System.Threading;

namespace Integrate.SharedFunctions
{
    public sealed class IntegrateServiceMonitor
    {
        public static IntegrateServiceMonitor Instance { get; } = new IntegrateServiceMonitor();

        private readonly ManualResetEvent _stopSignal = new ManualResetEvent(false);

        private IntegrateServiceMonitor()
        {
        }

        public bool StopRequested => _stopSignal.WaitOne(0);

        public void Initialize()
        {
            _stopSignal.Reset();
        }

        public void NotifyAllThreads()
        {
            _stopSignal.Set();
        }
    }
}
