/*
 * Entry point that hands one service instance to the service control manager, which then calls its
 * start and stop handlers.
 */
using System.ServiceProcess;

namespace IntegrateSystmOneService
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[]
            {
                new IntegrateSystmOneService()
            });
        }
    }
}
