/*
 * The request part of a line sent to a service's socket: which handler method to call, with what.
 */
using Integrate.SharedSchemas.Requests;

namespace Integrate.SharedSchemas
{
    public class BaseRunningSettings
    {
        public string RequestId { get; set; }
        public string RequestType { get; set; }
        public string[] Ids { get; set; }
        public string AppointmentId { get; set; }
        public string PatientId { get; set; }
        public string ArrivedStatus { get; set; }
        public DemographicsUpdate Demographics { get; set; }
        public HealthUpdate HealthUpdate { get; set; }
    }
}
